using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>BaseData/AssetinventoryController (api/Assetinventory).</summary>
    public class BaseDataAssetinventoryControllerTest
    {
        private const string User = "J9AIUSER";

        [Fact]
        public void Unread_inventories_are_taken_by_the_page_window_on_their_name()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_IAS_ASSETSINVENTORY WHERE FBILLNO LIKE 'J9AI%'");
            TestDb.Run("INSERT INTO T_IAS_ASSETSINVENTORY (FINTERID,FBILLNO,FNAME,FSTATUS) VALUES ('J9AIID1','J9AI1','4',0),('J9AIID2','J9AI2','9',0),('J9AIID3','J9AI3','15',0)");
            var client = ProgramHost.Client(User);
            // page 1 of 5 covers names 0..5, page 2 of 5 covers 6..10
            var first = Jobs9Http.Get(client, "Assetinventory/GetAllAssetinventoryUnRead?pageNum=1&pageCount=5");
            Assert.True((bool)first["success"]);
            Assert.Equal(new[] { "J9AI1" }, first["data"].Select(a => (string)a["fbillno"]).Where(b => b.StartsWith("J9AI")));
            var second = Jobs9Http.Get(client, "Assetinventory/GetAllAssetinventoryUnRead?pageNum=2&pageCount=5")["data"];
            Assert.Equal(new[] { "J9AI2" }, second.Select(a => (string)a["fbillno"]).Where(b => b.StartsWith("J9AI")));
        }
    }
}

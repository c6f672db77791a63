/*
 * Checks that unread asset-count bills are paged by row. Three status-0 bills are seeded so that,
 * sorted by name in descending order, zzz3, zzz2 and zzz1 come before other rows. A page of 2 then
 * splits them 2 + 1.
 */
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>BaseData/AssetinventoryController (api/Assetinventory).</summary>
    public class BaseDataAssetinventoryControllerTest
    {
        private const string User = "J9AIUSER";

        [Fact]
        public void Unread_inventories_are_paged_by_row_in_name_order()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_IAS_ASSETSINVENTORY WHERE FBILLNO LIKE 'J9AI%'");
            TestDb.Run("INSERT INTO T_IAS_ASSETSINVENTORY (FINTERID,FBILLNO,FNAME,FSTATUS) VALUES ('J9AIID1','J9AI1','zzz3',0),('J9AIID2','J9AI2','zzz2',0),('J9AIID3','J9AI3','zzz1',0)");
            var client = ProgramHost.Client(User);
            // pages of 2 rows in descending name order: the three names sort first
            var first = HostHttp.Get(client, "Assetinventory/GetAllAssetinventoryUnRead?pageNum=1&pageCount=2");
            Assert.True((bool)first["success"]);
            // Page 1 holds J9AI1 (zzz3) and J9AI2 (zzz2).
            Assert.Equal(new[] { "J9AI1", "J9AI2" }, first["data"].Select(a => (string)a["fbillno"]));
            var second = HostHttp.Get(client, "Assetinventory/GetAllAssetinventoryUnRead?pageNum=2&pageCount=2")["data"];
            // Page 2 starts at the third row, J9AI3 (zzz1).
            Assert.Equal("J9AI3", (string)second[0]["fbillno"]);
        }
    }
}

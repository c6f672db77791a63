/*
 * Exercises the asset-count endpoints over HTTP against a shared test database, using a client
 * signed in as the seeded user. The constructor reseeds every row whose key starts with J9AS
 * before each test, because xUnit builds a new instance for each test: two count bills, two assets
 * and one difference row for the second bill only. Each test posts or gets through HostHttp, then
 * checks both the JSON answer and the rows left in the three entry tables. Together the tests show
 * that storing and submitting either write every line or leave the tables as they were.
 */
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>Assets/AssetInventoryController (api/AssetInventory).</summary>
    public class AssetInventoryControllerTest
    {
        private const string User = "J9ASUSER";

        /// <summary>
        /// Each delete runs before its insert, so a rerun does not collide with rows left by an
        /// earlier run; the LIKE patterns limit the cleanup to this class's prefix.
        /// </summary>
        public AssetInventoryControllerTest()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_IAS_ASSETSINVENTORY WHERE FBILLNO LIKE 'J9AS%'");
            TestDb.Run("INSERT INTO T_IAS_ASSETSINVENTORY (FINTERID,FBILLNO,FNAME) VALUES ('J9ASINV1','J9ASB1','count one'),('J9ASINV2','J9ASB2','count two')");
            TestDb.Run("DELETE FROM T_IAS_ASSETS WHERE FINTERID LIKE 'J9AS%'");
            TestDb.Run("INSERT INTO T_IAS_ASSETS (FINTERID,FNUMBER,FNAME,FMODEL,FNUM) VALUES ('J9ASA1','J9ASN1','laptop','X1',1),('J9ASA2','J9ASN2','desk','D2',2)");
            // All three entry tables are cleared for both bills, so lines stored or submitted by
            // an earlier test cannot show up in this test's counts.
            foreach (var t in new[] { "T_IAS_ASSETSINVENTORYENTRY1", "T_IAS_ASSETSINVENTORYENTRY2", "T_IAS_ASSETSINVENTORYENTRY3" })
            {
                TestDb.Run("DELETE FROM " + t + " WHERE FINTERID LIKE 'J9ASINV%'");
            }
            // Only J9ASINV2 gets an ENTRY1 row, and the refusal test expects that row to make
            // reading bill J9ASB2 fail with the "difference table already produced" message.
            TestDb.Run("INSERT INTO T_IAS_ASSETSINVENTORYENTRY1 (FINTERID,FDETAILID) VALUES ('J9ASINV2','diff')");
        }

        [Fact]
        public void A_count_is_stored_then_submitted_and_read_back()
        {
            var client = ProgramHost.Client(User);
            // basicType 1 stores the count temporarily; its two lines of 3 and 4 are expected back
            // as the deposit of the bill.
            var stored = HostHttp.Post(client, "AssetInventory/TemporaryStorage", new
            {
                basicType = 1, FINTERID = "J9ASINV1", FBILLNO = "J9ASB1",
                SData = new[] { new { FASSETID = "J9ASA1", FNUM = 3 }, new { FASSETID = "J9ASA2", FNUM = 4 } }
            });
            Assert.Equal("暂存成功!!", (string)stored["data"]);
            var task = HostHttp.Get(client, "AssetInventory/GetAssetInventory?FBILLNO=J9ASB1")["data"][0];
            Assert.Equal("J9ASINV1", (string)task["finterid"]);
            // The quantities are sorted before comparing, because the test does not fix the order
            // of the deposit rows.
            Assert.Equal(new[] { 3m, 4m }, task["deposit"].Select(d => (decimal)d["fqty"]).OrderBy(q => q));

            // basicType 2 submits the same lines. They are expected in ENTRY2 numbered 1 and 2,
            // with no temporary ENTRY3 rows left for the bill.
            var submitted = HostHttp.Post(client, "AssetInventory/TemporaryStorage", new
            {
                basicType = 2, FINTERID = "J9ASINV1", FBILLNO = "J9ASB1",
                SData = new[] { new { FASSETID = "J9ASA1", FNUM = 3, FNOTE = "a" }, new { FASSETID = "J9ASA2", FNUM = 4, FNOTE = "b" } }
            });
            Assert.Equal("提交成功!!", (string)submitted["data"]);
            var entries = TestDb.Run("SELECT FENTRYID FROM T_IAS_ASSETSINVENTORYENTRY2 WHERE FINTERID='J9ASINV1' ORDER BY FENTRYID");
            Assert.Equal(new[] { 1, 2 }, entries.Rows.Cast<System.Data.DataRow>().Select(r => System.Convert.ToInt32(r[0])));
            Assert.Equal(0, TestDb.Run("SELECT * FROM T_IAS_ASSETSINVENTORYENTRY3 WHERE FINTERID='J9ASINV1'").Rows.Count);

            // GetAssets is looked up by asset number even though the parameter is named FBILLNO:
            // J9ASN2 is expected to return the desk.
            var asset = HostHttp.Get(client, "AssetInventory/GetAssets?FBILLNO=J9ASN2")["data"][0];
            Assert.Equal("desk", (string)asset["fname"]);
        }

        [Fact]
        public void Unknown_or_already_compared_counts_are_refused()
        {
            var client = ProgramHost.Client(User);
            Assert.Equal("该资产盘点方案不存在!!", (string)HostHttp.Get(client, "AssetInventory/GetAssetInventory?FBILLNO=J9ASNONE")["message"]);
            Assert.Equal("该盘点方案已产生资产差异表!!", (string)HostHttp.Get(client, "AssetInventory/GetAssetInventory?FBILLNO=J9ASB2")["message"]);
            Assert.Equal("该资产信息不存在!!", (string)HostHttp.Get(client, "AssetInventory/GetAssets?FBILLNO=J9ASNONE")["message"]);
            // A bill number that matches no bill is refused, and the check below expects no ENTRY3
            // row to have been written for J9ASINV1.
            var refused = HostHttp.Post(client, "AssetInventory/TemporaryStorage", new { basicType = 1, FINTERID = "J9ASINV1", FBILLNO = "J9ASNONE", SData = new[] { new { FASSETID = "J9ASA1", FNUM = 1 } } });
            Assert.False((bool)refused["success"]);
            Assert.Equal(0, TestDb.Run("SELECT * FROM T_IAS_ASSETSINVENTORYENTRY3 WHERE FINTERID='J9ASINV1'").Rows.Count);
        }

        [Fact]
        public void A_save_that_fails_on_a_row_leaves_the_count_as_it_was()
        {
            var client = ProgramHost.Client(User);
            // A temporary row named 'kept' stands in ENTRY3 before the failing saves, so the test
            // can see whether it survives them.
            TestDb.Run("INSERT INTO T_IAS_ASSETSINVENTORYENTRY3 (FINTERID,FDETAILID,FASSETID,FQTY) VALUES ('J9ASINV1','kept','J9ASA1',3)");
            // The second row has no FASSETID, so both the store and the submit fail partway
            // through. The test expects each to roll back fully: 'kept' remains the only ENTRY3
            // row and ENTRY2 stays empty.
            var rows = new object[] { new { FASSETID = "J9ASA1", FNUM = 5, FNOTE = "" }, new { FNUM = 6 } };
            Assert.False((bool)HostHttp.Post(client, "AssetInventory/TemporaryStorage", new { basicType = 1, FINTERID = "J9ASINV1", FBILLNO = "J9ASB1", SData = rows })["success"]);
            Assert.False((bool)HostHttp.Post(client, "AssetInventory/TemporaryStorage", new { basicType = 2, FINTERID = "J9ASINV1", FBILLNO = "J9ASB1", SData = rows })["success"]);
            Assert.Equal("kept", TestDb.Run("SELECT FDETAILID FROM T_IAS_ASSETSINVENTORYENTRY3 WHERE FINTERID='J9ASINV1'").Rows.Cast<System.Data.DataRow>().Single()[0]);
            Assert.Equal(0, TestDb.Run("SELECT * FROM T_IAS_ASSETSINVENTORYENTRY2 WHERE FINTERID='J9ASINV1'").Rows.Count);
        }
    }
}

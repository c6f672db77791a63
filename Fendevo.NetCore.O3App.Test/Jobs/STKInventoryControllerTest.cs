/*
 * Checks STKInventory/QueryInventory against a material, a store, a unit, three inventory rows and
 * one barcode, all seeded per test under a GUID prefix. scanType 2 and 0 return stock summed per
 * lot with different filters. scanType 1 looks up a barcode, and bad input is checked by its reply
 * message.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class STKInventoryControllerTest
    {
        private static string Rows()
        {
            var p = "J13INV" + Guid.NewGuid().ToString("N").Substring(0, 8);
            TestDb.User(p);
            TestDb.Run("INSERT INTO T_BD_MATERIAL (FINTERID,FNUMBER,FNAME,FSPECIFICATION) VALUES (@p0,@p0,@p1,'M8')", p + "M", p + " bolt");
            TestDb.Run("INSERT INTO T_BD_STOCK (FINTERID,FNUMBER,FNAME,FISOPENLOCATION,FSTOCKSTATUSTYPE,FCOMPANYID) VALUES (@p0,@p0,'J13 store',0,'0','')", p + "S");
            TestDb.Run("INSERT INTO T_BD_UNIT (FINTERID,FNUMBER,FNAME) VALUES (@p0,@p0,'pcs')", p + "U");
            // Lot L1 has two rows, 5 and 2.5, and L2 one row of 1, so the per-lot sums are 7.5 and
            // 1.
            TestDb.Run("INSERT INTO T_STK_INVENTORY (FMATERIALID,FSTOCKID,FLOT,FBASEUNITID,FBASEUNITQTY) VALUES (@p0,@p1,'L1',@p2,5),(@p0,@p1,'L1',@p2,2.5),(@p0,@p1,'L2',@p2,1)", p + "M", p + "S", p + "U");
            // The barcode points at lot L1 in the same store, which the scan test expects back.
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FSTOCKID,FLOT) VALUES (@p0,@p1,@p2,'L1')", p + "B", p + "M", p + "S");
            return p;
        }

        [Fact]
        public void The_item_query_sums_the_stock_per_lot_and_filters_by_stock_and_lot()
        {
            var p = Rows();
            var client = ProgramHost.Client(p);
            // scanType 2 filters by item number alone, and the rows come nested under data.data.
            var all = HostHttp.Post(client, "STKInventory/QueryInventory", new { scanType = "2", count = 10, itemNumber = p + "M", itemName = "", stockData = "", lot = "" })["data"]["data"];
            // The result is sorted by lot before comparing, so the reply's own order is not
            // asserted.
            Assert.Equal(new[] { ("L1", 7.5m), ("L2", 1m) }, all.Select(r => ((string)r["flot"], (decimal)r["fqty"])).OrderBy(r => r.Item1));
            // scanType 0 filters by name, store and lot together. With lot L2, only the single row
            // of 1 remains.
            var one = HostHttp.Post(client, "STKInventory/QueryInventory", new { scanType = "0", count = 10, itemNumber = "", itemName = p + " bolt", stockData = p + "S", lot = "L2", orgid = "" })["data"]["data"];
            Assert.Equal(1m, (decimal)one.Single()["fqty"]);
        }

        [Fact]
        public void A_barcode_scan_gives_material_lot_and_location_and_bad_input_is_refused()
        {
            var p = Rows();
            var client = ProgramHost.Client(p);
            var scan = HostHttp.Post(client, "STKInventory/QueryInventory", new { scanType = "1", barCodeNum = p + "B" })["data"];
            Assert.Equal((p + "M", "L1", p + "S"), ((string)scan["itemnumber"], (string)scan["flot"], (string)scan["flocation"]));
            // An unknown barcode, an empty one, an unknown scanType and a type 2 call missing its
            // other fields each produce their own message.
            Assert.Contains("信息未找到", (string)HostHttp.Post(client, "STKInventory/QueryInventory", new { scanType = "1", barCodeNum = p + "X" })["message"]);
            Assert.Contains("值不能为空", (string)HostHttp.Post(client, "STKInventory/QueryInventory", new { scanType = "1", barCodeNum = "" })["message"]);
            Assert.Contains("值设定有误", (string)HostHttp.Post(client, "STKInventory/QueryInventory", new { scanType = "x" })["message"]);
            Assert.Contains("未定义的参数", (string)HostHttp.Post(client, "STKInventory/QueryInventory", new { scanType = "2", count = 1 })["message"]);
        }
    }
}

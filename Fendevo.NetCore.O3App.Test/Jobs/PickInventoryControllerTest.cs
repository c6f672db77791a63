/*
 * Drives the pick-inventory endpoints, each test as its own prefixed user p. Task seeds a pick
 * task with one entry line and one stock row for 3 units. The tests claim tasks, scan and query
 * barcodes, report shortages, remove pick rows and build pick details from a delivery notice.
 * Every key is derived from p, so tests share no rows. Assertions read both the JSON answers and
 * the tables the endpoints wrote.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class PickInventoryControllerTest
    {
        /// <summary>Pick task p+T (number p+TN) for 3 of material p+M in stock row p+I, picked by the user's keeper when given.</summary>
        private static string Task(string p, int status, string picker)
        {
            BarcodeRows.Operators(p);
            BarcodeRows.Barcode(p, p + "B", 3);
            // The header's FPICKAMOUNT and both lines below carry 3, the total that a scan's Qty
            // is checked against.
            TestDb.Run("INSERT INTO T_STK_PICKTAST (FINTERID,FBILLNO,FBILLTYPE,FTASKSTATUS,FPICKER,FPICKAMOUNT,FISPOINTON,FCOMPANYID) VALUES (@p0,@p1,0,@p2,@p3,3,0,@p4)", p + "T", p + "TN", status, picker, p);
            TestDb.Run("INSERT INTO T_STK_PICKTASTENTRY (FINTERID,FENTRYID,FDETAILID,FMATERIALID,FUNITID,FQTY,FBASEUNITID,FBASEUNITQTY) VALUES (@p0,1,@p1,@p2,@p3,3,@p3,3)", p + "T", p + "TE", p + "M", p + "U");
            TestDb.Run("INSERT INTO T_STK_PICKTASTENTRY1 (FINTERID,FENTRYID,FDETAILID,FBODYID,FMATERIALID,FQTY,FUNITID,FBASEUNITQTY,FBASEUNITID,FSTOCKID) VALUES (@p0,1,@p1,@p2,@p3,3,@p4,3,@p4,@p5)", p + "T", p + "I", p + "TE", p + "M", p + "U", p + "S");
            return p;
        }

        [Fact]
        public void Scanning_the_whole_stock_row_ends_the_task_and_the_barcode_cannot_be_picked_twice()
        {
            var p = Task(BarcodeRows.Prefix("PickInventory"), 1, null);
            // Status 1 with picker p+WHY is the same picker that TakePickTask assigns in a later
            // test, so GetPickTaskList with type=0 returns exactly this task.
            TestDb.Run("UPDATE T_STK_PICKTAST SET FPICKER=@p0 WHERE FINTERID=@p1", p + "WHY", p + "T");
            var client = ProgramHost.Client(p);
            Assert.Equal(p + "TN", (string)HostHttp.Get(client, "PickInventory/GetPickTaskList?companyId=" + p + "&type=0")["data"].Single()["taskhead"]["fbillno"]);
            // With FDELETED=1 both the query and the scan are refused; the flag is cleared again
            // before the real scans.
            TestDb.Run("UPDATE T_BD_BARCODERS SET FDELETED=1 WHERE FBARCODE=@p0", p + "B");
            Assert.Contains("已禁用", (string)HostHttp.Get(client, "PickInventory/PickTaskQueryBarcode?companyId=" + p + "&barcode=" + p + "B")["message"]);
            Assert.Contains("已禁用", (string)HostHttp.Post(client, "PickInventory/PickTaskScanBarcode", new { CompanyId = p, Barcode = p + "B", InventoryRowDetailId = p + "I", Qty = 3 })["message"]);
            TestDb.Run("UPDATE T_BD_BARCODERS SET FDELETED=0 WHERE FBARCODE=@p0", p + "B");
            // Qty 4 is more than the 3 on the stock row, so the scan is refused and nothing is
            // picked.
            Assert.Contains("大于总数量", (string)HostHttp.Post(client, "PickInventory/PickTaskScanBarcode", new { CompanyId = p, Barcode = p + "B", InventoryRowDetailId = p + "I", Qty = 4 })["message"]);
            // Scanning all 3 fills the only stock row, which moves the task from status 1 to 2 and
            // records 3 as picked. Querying the same barcode afterwards is refused because it is
            // already picked.
            Assert.Equal("扫码成功！", (string)HostHttp.Post(client, "PickInventory/PickTaskScanBarcode", new { CompanyId = p, Barcode = p + "B", InventoryRowDetailId = p + "I", Qty = 3, ContainerId = "" })["data"]);
            Assert.Equal(2, Convert.ToInt32(TestDb.Run("SELECT FTASKSTATUS FROM T_STK_PICKTAST WHERE FINTERID=@p0", p + "T").Rows[0][0]));
            Assert.Equal(3m, (decimal)HostHttp.Get(client, "PickInventory/PickTaskGetInventoryInfo?taskSubRowDetailId=" + p + "TE")["data"].Single()["fpickedqty"]);
            Assert.Contains("已被拣", (string)HostHttp.Get(client, "PickInventory/PickTaskQueryBarcode?companyId=" + p + "&barcode=" + p + "B")["message"]);
        }

        [Fact]
        public void Only_a_new_task_is_taken_and_it_goes_to_the_users_keeper()
        {
            var p = Task(BarcodeRows.Prefix("PickInventory"), 0, null);
            var client = ProgramHost.Client(p);
            // Only a status-0 task can be claimed. Claiming sets status 6 and picker p+WHY, and a
            // second claim of the same bill is refused.
            Assert.Equal("认领拣货任务成功！", (string)HostHttp.Get(client, "PickInventory/TakePickTask?companyId=" + p + "&billNo=" + p + "TN")["data"]);
            var row = TestDb.Run("SELECT FTASKSTATUS,FPICKER FROM T_STK_PICKTAST WHERE FINTERID=@p0", p + "T").Rows[0];
            Assert.Equal((6, p + "WHY"), (Convert.ToInt32(row[0]), (string)row[1]));
            Assert.Contains("已下发", (string)HostHttp.Get(client, "PickInventory/TakePickTask?companyId=" + p + "&billNo=" + p + "TN")["message"]);
        }

        [Fact]
        public void A_removed_pick_row_is_kept_apart_and_the_rows_after_it_move_up()
        {
            var p = BarcodeRows.Prefix("PickInventory");
            // Three unscanned pick rows with entry ids 1 to 3 and barcodes B1 to B3.
            for (var i = 1; i <= 3; i++)
            {
                TestDb.Run("INSERT INTO T_STK_PICKINVENTORYENTRY (FINTERID,FENTRYID,FDETAILID,FBARCODE,FSRCENTRYID,FSRCDETAILID,FISSCANNED,FDELETED,FCOMPANYID) VALUES (@p0,@p1,@p2,@p3,1,'SRC',0,0,@p4)", p + "P", i, p + "PE" + i, p + "B" + i, p);
            }
            var client = ProgramHost.Client(p);
            // IsRemove=false marks B3 scanned. IsRemove=true then moves B1 into
            // T_STK_PICKINVENTORYENTRY1 and renumbers the rest: B2 becomes entry 1, and B3 becomes
            // entry 2 with its scanned flag kept.
            HostHttp.Post(client, "PickInventory/BarcodeOperate", new { IsRemove = false, InterId = p + "P", Barcode = p + "B3" });
            HostHttp.Post(client, "PickInventory/BarcodeOperate", new { IsRemove = true, InterId = p + "P", Barcode = p + "B1" });
            var rows = TestDb.Run("SELECT FBARCODE,FENTRYID,FISSCANNED FROM T_STK_PICKINVENTORYENTRY WHERE FINTERID=@p0 ORDER BY FENTRYID", p + "P").Rows.Cast<System.Data.DataRow>();
            Assert.Equal(new[] { (p + "B2", 1, false), (p + "B3", 2, true) }, rows.Select(r => ((string)r[0], Convert.ToInt32(r[1]), Convert.ToBoolean(r[2]))));
            Assert.Equal(p + "B1", (string)TestDb.Run("SELECT FBARCODE FROM T_STK_PICKINVENTORYENTRY1 WHERE FINTERID=@p0", p + "P").Rows[0][0]);
            // B1 is no longer among the pick rows, so removing it a second time is refused.
            Assert.Contains("未找到当前拣货信息", (string)HostHttp.Post(client, "PickInventory/BarcodeOperate", new { IsRemove = true, InterId = p + "P", Barcode = p + "B1" })["message"]);
        }

        [Fact]
        public void The_detail_fills_the_delivery_line_with_barcodes_in_stock_order_and_splits_the_last()
        {
            var p = BarcodeRows.Prefix("PickInventory");
            BarcodeRows.Barcode(p, p + "B1", 3);
            BarcodeRows.Barcode(p, p + "B2", 3);
            // B2 is moved to stock p+S2, so in stock order B1 comes before B2 against the 5-unit
            // delivery line. B1 gives all 3; B2 gives the remaining 2 and is flagged for splitting
            // with 3 - 2 = 1 left.
            TestDb.Run("UPDATE T_BD_BARCODERS SET FSTOCKID=@p0 WHERE FBARCODE=@p1", p + "S2", p + "B2");
            TestDb.Run("INSERT INTO T_SAL_DELIVERYNOTICE (FINTERID,FBILLNO,FSTATUS,FDELETED,FCOMPANYID) VALUES (@p0,@p1,40,0,@p2)", p + "DN", p + "DNN", p);
            TestDb.Run("INSERT INTO T_SAL_DELIVERYNOTICEENTRY (FINTERID,FENTRYID,FDETAILID,FMATERIALID,FUNITID,FQTY,FBASEUNITID,FBASEUNITQTY) VALUES (@p0,1,@p1,@p2,@p3,5,@p3,5)", p + "DN", p + "DE", p + "M", p + "U");
            var client = ProgramHost.Client(p);
            var data = HostHttp.Post(client, "PickInventory/GetPickInventoryDetail", new { SourceFormId = "SAL_DeliveryNotice", SourceBillNo = p + "DNN", OrgId = p })["data"];
            Assert.Equal(new[] { (p + "B1", 3m, false, 0m), (p + "B2", 2m, true, 1m) }, data["frozenbarcodelist"].Select(r => ((string)r["barcode"], (decimal)r["needqty"], (bool)r["isneedsplit"], (decimal)r["remainqty"])));
            // The pick rows written for delivery line p+DE follow the same barcode order.
            var rows = TestDb.Run("SELECT FBARCODE FROM T_STK_PICKINVENTORYENTRY WHERE FINTERID=@p0 AND FSRCDETAILID=@p1 ORDER BY FENTRYID", (string)data["interid"], p + "DE").Rows.Cast<System.Data.DataRow>();
            Assert.Equal(new[] { p + "B1", p + "B2" }, rows.Select(r => (string)r[0]));
            // An unknown source bill number gets a refusal instead of a detail.
            Assert.Contains("未查询到源单信息", (string)HostHttp.Post(client, "PickInventory/GetPickInventoryDetail", new { SourceFormId = "SAL_DeliveryNotice", SourceBillNo = p + "X", OrgId = p })["message"]);
        }

        [Fact]
        public void A_barcode_and_a_reason_with_an_apostrophe_are_picked_and_reported()
        {
            var p = Task(BarcodeRows.Prefix("PickInventory"), 1, null);
            // The apostrophes in this barcode and in the reason below must come back exactly as
            // sent. The barcode is escaped with Uri.EscapeDataString only because it goes into the
            // query string.
            var barcode = p + "O'B";
            BarcodeRows.Barcode(p, barcode, 3);
            var client = ProgramHost.Client(p);
            Assert.Equal(barcode, (string)HostHttp.Get(client, "PickInventory/PickTaskQueryBarcode?companyId=" + p + "&barcode=" + Uri.EscapeDataString(barcode))["data"]["fbarcode"]);
            Assert.Equal("扫码成功！", (string)HostHttp.Post(client, "PickInventory/PickTaskScanBarcode", new { CompanyId = p, Barcode = barcode, InventoryRowDetailId = p + "I", Qty = 3, ContainerId = "" })["data"]);
            // A successful scan writes a T_STK_PICKTASTENTRY2 row for the barcode, linked to stock
            // row p+I.
            Assert.Equal(p + "I", (string)TestDb.Run("SELECT FBODYID FROM T_STK_PICKTASTENTRY2 WHERE FBARCODE=@p0", barcode).Rows[0][0]);
            Assert.Equal("异常上报成功！", (string)HostHttp.Post(client, "PickInventory/PickTaskErrorReport", new { CompanyId = p, TaskId = p + "T", TaskDetailId = p + "TE", OOSQty = 1.5m, Reason = "box can't be found" })["data"]);
            var row = TestDb.Run("SELECT FREASON,FOOSQTY FROM T_STK_PICKERROR WHERE FTASKID=@p0", p + "T").Rows[0];
            // OOSQty 1.5 is read back as a decimal, so a fraction must be stored unchanged.
            Assert.Equal(("box can't be found", 1.5m), ((string)row[0], Convert.ToDecimal(row[1])));
        }

        [Fact]
        public void The_detail_of_a_bill_number_with_an_apostrophe_passes_over_a_reserved_barcode_that_left_stock()
        {
            var p = BarcodeRows.Prefix("PickInventory");
            BarcodeRows.Barcode(p, p + "B1", 3);
            BarcodeRows.Barcode(p, p + "B2", 3);
            TestDb.Run("INSERT INTO T_SAL_DELIVERYNOTICE (FINTERID,FBILLNO,FSTATUS,FDELETED,FCOMPANYID) VALUES (@p0,@p1,40,0,@p2)", p + "DN", p + "D'N", p);
            TestDb.Run("INSERT INTO T_SAL_DELIVERYNOTICEENTRY (FINTERID,FENTRYID,FDETAILID,FMATERIALID,FUNITID,FQTY,FBASEUNITID,FBASEUNITQTY) VALUES (@p0,1,@p1,@p2,@p3,5,@p3,5)", p + "DN", p + "DE", p + "M", p + "U");
            var client = ProgramHost.Client(p);
            var body = new { SourceFormId = "SAL_DeliveryNotice", SourceBillNo = p + "D'N", OrgId = p };
            // The first build reserves B1 (3) and B2 (2) for the 5 units. B1 is then set to stock
            // status 2, and a new 3-unit B3 is added.
            HostHttp.Post(client, "PickInventory/GetPickInventoryDetail", body);
            TestDb.Run("UPDATE T_BD_BARCODERS SET FSTOCKSTATUS=2 WHERE FBARCODE=@p0", p + "B1");
            BarcodeRows.Barcode(p, p + "B3", 3);
            // The rebuild passes over B1, so B2 now gives its full 3 and B3 gives the remaining 2.
            var data = HostHttp.Post(client, "PickInventory/GetPickInventoryDetail", body)["data"];
            Assert.Equal(new[] { (p + "B2", 3m), (p + "B3", 2m) }, data["frozenbarcodelist"].Select(r => ((string)r["barcode"], (decimal)r["needqty"])));
            // The bill number with its apostrophe is stored on the pick header as sent.
            Assert.Equal(p + "D'N", (string)TestDb.Run("SELECT FSRCBILLNO FROM T_STK_PICKINVENTORY WHERE FINTERID=@p0", (string)data["interid"]).Rows[0][0]);
        }
    }
}

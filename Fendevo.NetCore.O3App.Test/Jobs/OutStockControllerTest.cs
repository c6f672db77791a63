/*
 * Tests the sales issue, sales return, suit issue and suit return endpoints, and the scan-by-scan
 * sales check, of the OutStock controller. Each fact works under its own WmsRows prefix, which the
 * T_SAL_* queries use as company id. The check fact seeds an approved issue bill, then inspects
 * the bill and the barcode, holds the scans, and submits only a matching quantity.
 */
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class OutStockControllerTest
    {
        [Fact]
        public void A_sales_issue_ships_the_barcode_and_a_sales_return_brings_it_back()
        {
            var p = WmsRows.Prefix("OutStock");
            WmsRows.Flow(p, "SAL_OUTSTOCK");
            WmsRows.Flow(p, "SAL_RETURNSTOCK");
            // Adds the issue, return and suit return flows, so all three submits can run on one
            // barcode.
            WmsRows.Flow(p, "SAL_RETURNSTOCK_SUIT");
            WmsRows.Barcode(p, 1, 5);

            var issue = WmsRows.Post(p, "OutStock/SaleOutStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)));
            Assert.Contains("销售出库成功", (string)issue["data"]);
            // The issue empties S1, leaves the barcode at state 3, and writes a bill for customer
            // p+"C".
            Assert.Equal((0m, 3), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            var bill = TestDb.Run("SELECT FCUSTID FROM T_SAL_OUTSTOCK WHERE FCOMPANYID=@p0", p);
            Assert.Equal(p + "C", (string)bill.Rows[0][0]);

            Assert.Contains("销售退货成功", (string)WmsRows.Post(p, "OutStock/SaleInStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            // After the return, the barcode is back in stock, so a suit return is refused with the
            // not-yet-issued message.
            Assert.Contains("尚未销售出库", (string)WmsRows.Post(p, "OutStock/SaleInStockSuitSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
        }

        [Fact]
        public void A_suit_issue_beyond_the_stock_is_refused_and_nothing_is_written()
        {
            var p = WmsRows.Prefix("OutStock");
            WmsRows.Flow(p, "SAL_OUTSTOCK_SUIT");
            // S1 holds 4 here, and the suit issue is refused with the below-stock message.
            WmsRows.Barcode(p, 1, 4);
            Assert.Contains("小于库存", (string)WmsRows.Post(p, "OutStock/SaleOutStockSuitSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
            Assert.Equal((4m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            // The refusal leaves stock and state unchanged, and no issue bill is written for this
            // company.
            Assert.Equal(0, TestDb.Run("SELECT * FROM T_SAL_OUTSTOCK WHERE FCOMPANYID=@p0", p).Rows.Count);
        }

        [Fact]
        public void A_sales_issue_is_checked_scan_by_scan_held_and_submitted_only_when_the_quantities_agree()
        {
            var p = WmsRows.Prefix("OutStock");
            // An issue bill at status 40 with one line of 5 of material p+"M", the bill that the
            // check steps below work on.
            TestDb.Run("INSERT INTO T_SAL_OUTSTOCK (UID,FINTERID,FBILLNO,FSTATUS,FCOMPANYID) VALUES (@p0,@p0,@p0,40,@p1)", p + "O", p);
            TestDb.Run("INSERT INTO T_SAL_OUTSTOCKENTRY (UID,FINTERID,FENTRYID,FMATERIALID,FREALQTY,FBASEUNITQTY) VALUES (@p0,@p0,1,@p1,5,5)", p + "O", p + "M");
            WmsRows.Barcode(p, 1, 5);

            var bill = WmsRows.Post(p, "OutStock/SaleCheckScanSourceBill", new { FBILLNO = p + "O", orgID = p })["data"];
            Assert.Equal(5m, (decimal)bill["entry"].Single()["fbaseunitqty"]);
            Assert.Equal(p + "M", (string)WmsRows.Post(p, "OutStock/SaleCheckScanCode", new { FBILLNO = p + "O", orgID = p, barCode = p + "B" })["data"]["fmaterialid"]);
            // p+"X" has no barcode row, so the scan is refused with the not-found message.
            Assert.Contains("信息未找到", (string)WmsRows.Post(p, "OutStock/SaleCheckScanCode", new { FBILLNO = p + "O", orgID = p, barCode = p + "X" })["message"]);

            var request = new { FBILLNO = p + "O", orgID = p, barcodeList = new[] { WmsRows.Scan(p) } };
            // Holding the scans stores them on the bill, and the next bill lookup lists p+"B"
            // under barcode.
            WmsRows.Post(p, "OutStock/SaleCheckTemporaryStorage", request);
            Assert.Equal(p + "B", (string)WmsRows.Post(p, "OutStock/SaleCheckScanSourceBill", new { FBILLNO = p + "O", orgID = p })["data"]["barcode"].Single()["fbarcode"]);

            // A scan of 3 against the bill's 5 is refused with the mismatch message. The full scan
            // of 5 then passes.
            var shortScan = new { FBILLNO = p + "O", orgID = p, barcodeList = new[] { WmsRows.Scan(p, qty: 3) } };
            Assert.Contains("不符", (string)WmsRows.Post(p, "OutStock/SaleCheckSubmit", shortScan)["message"]);
            Assert.Contains("复核成功", (string)WmsRows.Post(p, "OutStock/SaleCheckSubmit", request)["data"]);
            // A passed check sets the bill to status 50 and leaves the barcode at state 3, and
            // later lookups of the bill answer with the already-checked message.
            Assert.Equal(50, System.Convert.ToInt32(TestDb.Run("SELECT FSTATUS FROM T_SAL_OUTSTOCK WHERE FINTERID=@p0", p + "O").Rows[0][0]));
            Assert.Equal(3, WmsRows.State(p));
            Assert.Contains("已复核", (string)WmsRows.Post(p, "OutStock/SaleCheckScanSourceBill", new { FBILLNO = p + "O", orgID = p })["message"]);
        }
    }
}

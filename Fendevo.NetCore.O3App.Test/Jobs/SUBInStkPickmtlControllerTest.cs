/*
 * Runs subcontract receipts and returns through the SUBInStkPickmtl endpoints with WmsRows data,
 * checking stock in S1 and the barcode state. Unlike the purchase return, the subcontract return
 * leaves the barcode in state 7 rather than 0.
 */
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class SUBInStkPickmtlControllerTest
    {
        [Fact]
        public void A_subcontract_receipt_and_its_return_move_the_barcode_in_and_out()
        {
            var p = WmsRows.Prefix("SUBInStkPickmtl");
            WmsRows.Flow(p, "SUB_INSTKPICKMTL");
            WmsRows.Flow(p, "SUB_OUTSTKPICKMTL");
            WmsRows.Barcode(p, 0, 0);

            // The receipt adds 5 to S1 and sets the state to 1.
            Assert.Contains("委外入库成功", (string)WmsRows.Post(p, "SUBInStkPickmtl/SUBInStkPickmtl", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            Assert.Contains("委外退货成功", (string)WmsRows.Post(p, "SUBInStkPickmtl/SUBOutStkPickmtl", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            // The return empties S1 and sets the state to 7.
            Assert.Equal((0m, 7), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void An_empty_submit_and_a_return_of_a_barcode_not_in_stock_are_refused()
        {
            var p = WmsRows.Prefix("SUBInStkPickmtl");
            WmsRows.Flow(p, "SUB_OUTSTKPICKMTL");
            WmsRows.Barcode(p, 0, 0);
            // Request with no scan carries no barcodes and is refused with 提交信息为空.
            Assert.Equal("提交信息为空", (string)WmsRows.Post(p, "SUBInStkPickmtl/SUBInStkPickmtl", WmsRows.Request(p))["message"]);
            // The barcode was never received, so its return is refused with 尚未入库.
            Assert.Contains("尚未入库", (string)WmsRows.Post(p, "SUBInStkPickmtl/SUBOutStkPickmtl", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
        }

        [Fact]
        public void A_barcode_sent_without_a_source_form_or_bill_number_is_received_and_returned_on_the_bill()
        {
            var p = WmsRows.Prefix("SUBInStkPickmtl");
            WmsRows.Flow(p, "SUB_INSTKPICKMTL");
            WmsRows.Flow(p, "SUB_OUTSTKPICKMTL");
            WmsRows.Barcode(p, 0, 0);
            var scan = WmsRows.Scan(p);
            // The chained assignment clears both source fields in one statement.
            scan["FSRCFORMID"] = scan["FSRCBILLNO"] = null;

            Assert.Contains("委外入库成功", (string)WmsRows.Post(p, "SUBInStkPickmtl/SUBInStkPickmtl", WmsRows.Request(p, scan))["data"]);
            // After the receipt the state is 1, and exactly one ENTRY1 row carries the barcode
            // even without a source bill.
            Assert.Equal((1, 1L), (WmsRows.State(p), (long)TestDb.Run("SELECT COUNT(*) FROM T_SUB_INSTKPICKMTLENTRY1 WHERE FBARCODE=@p0", p + "B").Rows[0][0]));
            Assert.Contains("委外退货成功", (string)WmsRows.Post(p, "SUBInStkPickmtl/SUBOutStkPickmtl", WmsRows.Request(p, scan))["data"]);
            Assert.Equal(7, WmsRows.State(p));
        }
    }
}

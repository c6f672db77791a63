/*
 * Tests the OEM processing material receipt and return through WmsRows. Each fact uses its own
 * prefix, which the bill queries use as company id, and checks stock of S1 and barcode state after
 * each post.
 */
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class OEMInStockControllerTest
    {
        [Fact]
        public void A_processing_material_receipt_and_its_return_move_the_barcode_in_and_out()
        {
            var p = WmsRows.Prefix("OEMInStock");
            WmsRows.Flow(p, "STK_OEMInStock");
            // The return flow is needed as well, because the same fact returns the received
            // barcode.
            WmsRows.Flow(p, "STK_OEMOutStock");
            WmsRows.Barcode(p, 0, 0);

            Assert.Contains("受托加工材料入库成功", (string)WmsRows.Post(p, "OEMInStock/InStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            Assert.Contains("受托加工材料出库成功", (string)WmsRows.Post(p, "OEMInStock/RetStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            // The return brings S1 and the barcode state back to 0, where the receipt started.
            Assert.Equal((0m, 0), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void A_barcode_already_in_stock_is_not_received_again()
        {
            var p = WmsRows.Prefix("OEMInStock");
            WmsRows.Flow(p, "STK_OEMInStock");
            // The barcode already sits in stock with 5, so the receipt is refused with the
            // already-received message and S1 keeps its 5.
            WmsRows.Barcode(p, 1, 5);
            Assert.Contains("已入库", (string)WmsRows.Post(p, "OEMInStock/InStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
            Assert.Equal(5m, WmsRows.Stock(p, "S1"));
        }

        [Fact]
        public void Barcodes_sent_with_a_null_source_form_are_received_and_returned_with_their_lines()
        {
            var p = WmsRows.Prefix("OEMInStock");
            WmsRows.Flow(p, "STK_OEMInStock");
            WmsRows.Flow(p, "STK_OEMOutStock");
            WmsRows.Barcode(p, 0, 0);
            var scan = WmsRows.Scan(p);
            // Nulling the source form and bill sends JSON nulls. The test expects one receipt line
            // and one return line anyway.
            scan["FSRCFORMID"] = null;
            scan["FSRCBILLNO"] = null;

            var answer = WmsRows.Post(p, "OEMInStock/InStockSubmit", WmsRows.Request(p, scan));
            Assert.Contains("受托加工材料入库成功", (string)answer["data"]);
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_STK_OEMINSTOCKENTRY E JOIN T_STK_OEMINSTOCK H ON H.FINTERID=E.FINTERID WHERE H.FCOMPANYID=@p0", p).Rows.Count);
            var back = WmsRows.Post(p, "OEMInStock/RetStockSubmit", WmsRows.Request(p, scan));
            Assert.Contains("受托加工材料出库成功", (string)back["data"]);
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_STK_OEMOUTSTOCKENTRY E JOIN T_STK_OEMOUTSTOCK H ON H.FINTERID=E.FINTERID WHERE H.FCOMPANYID=@p0", p).Rows.Count);
        }
    }
}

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
            WmsRows.Flow(p, "STK_OEMOutStock");
            WmsRows.Barcode(p, 0, 0);

            Assert.Contains("受托加工材料入库成功", (string)WmsRows.Post(p, "OEMInStock/InStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            Assert.Contains("受托加工材料出库成功", (string)WmsRows.Post(p, "OEMInStock/RetStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((0m, 0), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void A_barcode_already_in_stock_is_not_received_again()
        {
            var p = WmsRows.Prefix("OEMInStock");
            WmsRows.Flow(p, "STK_OEMInStock");
            WmsRows.Barcode(p, 1, 5);
            Assert.Contains("已入库", (string)WmsRows.Post(p, "OEMInStock/InStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
            Assert.Equal(5m, WmsRows.Stock(p, "S1"));
        }
    }
}

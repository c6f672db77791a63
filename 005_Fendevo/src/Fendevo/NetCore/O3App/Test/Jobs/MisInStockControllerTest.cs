using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class MisInStockControllerTest
    {
        [Fact]
        public void A_miscellaneous_receipt_and_a_miscellaneous_issue_move_the_barcode_in_and_out()
        {
            var p = WmsRows.Prefix("MisInStock");
            WmsRows.Flow(p, "STK_MISCELLANEOUS");
            WmsRows.Flow(p, "STK_MISDELIVERY");
            WmsRows.Barcode(p, 0, 0);

            var answer = WmsRows.Post(p, "MisInStock/MisInStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)));
            Assert.Contains("其他入库成功", (string)answer["data"]);
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));

            var issue = WmsRows.Post(p, "MisInStock/MisRetStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)));
            Assert.Contains("其他出库成功", (string)issue["data"]["data"]);
            Assert.Equal((0m, 4), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void An_unknown_barcode_is_refused()
        {
            var p = WmsRows.Prefix("MisInStock");
            WmsRows.Flow(p, "STK_MISCELLANEOUS");
            Assert.Contains("信息未找到", (string)WmsRows.Post(p, "MisInStock/MisInStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
        }
    }
}

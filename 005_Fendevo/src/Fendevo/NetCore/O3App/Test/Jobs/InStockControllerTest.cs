using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class InStockControllerTest
    {
        [Fact]
        public void A_production_receipt_puts_the_barcode_into_stock_and_its_return_takes_it_out()
        {
            var p = WmsRows.Prefix("InStock");
            WmsRows.Flow(p, "PRD_InStock");
            WmsRows.Flow(p, "PRD_ReStock");
            WmsRows.Barcode(p, 0, 0);

            var answer = WmsRows.Post(p, "InStock/InStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)));
            Assert.True((bool)answer["success"], (string)answer["message"]);
            Assert.Contains("生产入库成功", (string)answer["data"]);
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_PRD_INSTOCK WHERE FBILLNO=@p0 AND FCOMPANYID=@p1", ((string)answer["data"]).Split('【', '】')[1], p).Rows.Count);

            var again = WmsRows.Post(p, "InStock/InStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)));
            Assert.Contains("已入库", (string)again["message"]);

            var back = WmsRows.Post(p, "InStock/RetStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)));
            Assert.Contains("生产退库成功", (string)back["data"]);
            Assert.Equal((0m, 0), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void A_return_of_more_than_is_in_stock_and_a_changed_quantity_are_refused()
        {
            var p = WmsRows.Prefix("InStock");
            WmsRows.Flow(p, "PRD_ReStock");
            WmsRows.Barcode(p, 1, 3);
            Assert.Contains("小于库存", (string)WmsRows.Post(p, "InStock/RetStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
            Assert.Contains("数量已经改变", (string)WmsRows.Post(p, "InStock/RetStockSubmit", WmsRows.Request(p, WmsRows.Scan(p, qty: 4)))["message"]);
            Assert.Equal(3m, WmsRows.Stock(p, "S1"));
            Assert.Equal("提交信息为空", (string)WmsRows.Post(p, "InStock/InStockSubmit", WmsRows.Request(p))["message"]);
        }
    }
}

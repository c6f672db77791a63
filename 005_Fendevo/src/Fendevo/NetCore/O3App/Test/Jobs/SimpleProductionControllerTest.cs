using System;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class SimpleProductionControllerTest
    {
        [Fact]
        public void A_simple_production_receipt_and_issue_move_the_barcode_in_and_out()
        {
            var p = WmsRows.Prefix("SimpleProduction");
            WmsRows.Flow(p, "SP_INSTOCK");
            WmsRows.Flow(p, "SP_OUTSTOCK");
            WmsRows.Barcode(p, 0, 0);

            Assert.Contains("简单生产入库成功", (string)WmsRows.Post(p, "SimpleProduction/SimpleInStock", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            Assert.Contains("简单生产退库成功", (string)WmsRows.Post(p, "SimpleProduction/SimpleOutStock", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((0m, 0), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void A_simple_issue_takes_the_stock_and_its_return_brings_it_back()
        {
            var p = WmsRows.Prefix("SimpleProduction");
            WmsRows.Flow(p, "SP_PICKMTRL");
            WmsRows.Flow(p, "SP_RETURNMTRL");
            WmsRows.Barcode(p, 1, 5);

            var pick = WmsRows.Post(p, "SimpleProduction/SimplePickMtrl", WmsRows.Request(p, WmsRows.Scan(p)));
            Assert.Contains("简单生产领料成功", (string)pick["data"]["data"]);
            Assert.Equal((0m, 2), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            var entry = TestDb.Run("SELECT E.FENTRYID, E.FSTOCKID, E.FACTUALQTY FROM T_SP_PICKMTRLENTRY E JOIN T_SP_PICKMTRL H ON H.FINTERID=E.FINTERID WHERE E.FMATERIALID=@p0", p + "M");
            Assert.Equal((1, 1, p + "S1", 5m), (entry.Rows.Count, Convert.ToInt32(entry.Rows[0][0]), (string)entry.Rows[0][1], Convert.ToDecimal(entry.Rows[0][2])));

            Assert.Contains("简单生产退料成功", (string)WmsRows.Post(p, "SimpleProduction/SimpleReturnMtrl", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void An_empty_receipt_and_an_issue_beyond_the_stock_are_refused()
        {
            var p = WmsRows.Prefix("SimpleProduction");
            WmsRows.Flow(p, "SP_OUTSTOCK");
            WmsRows.Barcode(p, 1, 2);
            Assert.Equal("提交信息为空", (string)WmsRows.Post(p, "SimpleProduction/SimpleInStock", WmsRows.Request(p))["message"]);
            Assert.Contains("小于库存", (string)WmsRows.Post(p, "SimpleProduction/SimpleOutStock", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
            Assert.Equal(2m, WmsRows.Stock(p, "S1"));
        }
    }
}

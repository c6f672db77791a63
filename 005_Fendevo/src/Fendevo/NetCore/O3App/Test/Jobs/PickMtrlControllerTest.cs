using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class PickMtrlControllerTest
    {
        [Fact]
        public void A_production_issue_takes_the_stock_and_a_return_of_an_issued_barcode_brings_it_back()
        {
            var p = WmsRows.Prefix("PickMtrl");
            WmsRows.Flow(p, "PRD_PICKMTRL");
            WmsRows.Flow(p, "PRD_RETURNMTRL");
            WmsRows.Barcode(p, 1, 5);

            Assert.Contains("生产领料成功", (string)WmsRows.Post(p, "PickMtrl/PickMtrlSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((0m, 2), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_PRD_PICKMTRLENTRY WHERE FMATERIALID=@p0", p + "M").Rows.Count);

            Assert.Contains("生产退料成功", (string)WmsRows.Post(p, "PickMtrl/ReturnMtrlSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_PRD_RETURNMTRLENTRY WHERE FMATERIALID=@p0", p + "M").Rows.Count);
        }

        [Fact]
        public void A_feed_takes_the_stock_and_a_return_of_a_barcode_still_in_stock_is_refused()
        {
            var p = WmsRows.Prefix("PickMtrl");
            WmsRows.Flow(p, "PRD_FEEDMTRL");
            WmsRows.Flow(p, "PRD_RETURNMTRL");
            WmsRows.Barcode(p, 1, 5);

            Assert.Contains("尚未生产领料出库", (string)WmsRows.Post(p, "PickMtrl/ReturnMtrlSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
            Assert.Contains("生产补料成功", (string)WmsRows.Post(p, "PickMtrl/FeedMtrlSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((0m, 2), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_PRD_FEEDMTRLENTRY WHERE FMATERIALID=@p0", p + "M").Rows.Count);
        }

        [Fact]
        public void A_lot_with_a_quote_is_issued_returned_and_fed_as_typed()
        {
            var p = WmsRows.Prefix("PickMtrl");
            WmsRows.Flow(p, "PRD_PICKMTRL");
            WmsRows.Flow(p, "PRD_RETURNMTRL");
            WmsRows.Flow(p, "PRD_FEEDMTRL");
            WmsRows.Barcode(p, 1, 5);
            var scan = WmsRows.Scan(p);
            scan["FLOT"] = "L'1";

            Assert.Contains("生产领料成功", (string)WmsRows.Post(p, "PickMtrl/PickMtrlSubmit", WmsRows.Request(p, scan))["data"]);
            Assert.Contains("生产退料成功", (string)WmsRows.Post(p, "PickMtrl/ReturnMtrlSubmit", WmsRows.Request(p, scan))["data"]);
            Assert.Contains("生产补料成功", (string)WmsRows.Post(p, "PickMtrl/FeedMtrlSubmit", WmsRows.Request(p, scan))["data"]);
            Assert.Equal("L'1", TestDb.Run("SELECT FLOT FROM T_PRD_RETURNMTRLENTRY WHERE FMATERIALID=@p0", p + "M").Rows[0][0]);
            Assert.Equal("L'1", TestDb.Run("SELECT FLOT FROM T_PRD_FEEDMTRLENTRY WHERE FMATERIALID=@p0", p + "M").Rows[0][0]);
        }
    }
}

using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class SUBPICKMTRLControllerTest
    {
        [Fact]
        public void A_subcontract_issue_and_its_return_move_the_barcode_out_and_in()
        {
            var p = WmsRows.Prefix("SUBPICKMTRL");
            WmsRows.Flow(p, "SUB_PICKMTRL");
            WmsRows.Flow(p, "SUB_RETURNMTRL");
            WmsRows.Barcode(p, 1, 5);

            Assert.Contains("委外领料成功", (string)WmsRows.Post(p, "SUBPICKMTRL/SUBPICKMTRL", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((0m, 6), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            Assert.Contains("委外退料成功", (string)WmsRows.Post(p, "SUBPICKMTRL/SUBRETURNMTRL", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void A_return_of_a_barcode_that_was_not_issued_is_refused()
        {
            var p = WmsRows.Prefix("SUBPICKMTRL");
            WmsRows.Flow(p, "SUB_RETURNMTRL");
            WmsRows.Barcode(p, 1, 5);
            Assert.Contains("尚未委外领料出库", (string)WmsRows.Post(p, "SUBPICKMTRL/SUBRETURNMTRL", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
        }

        [Fact]
        public void A_barcode_sent_without_a_source_bill_number_is_issued_and_returned_on_the_slip()
        {
            var p = WmsRows.Prefix("SUBPICKMTRL");
            WmsRows.Flow(p, "SUB_PICKMTRL");
            WmsRows.Flow(p, "SUB_RETURNMTRL");
            WmsRows.Barcode(p, 1, 5);
            var scan = WmsRows.Scan(p);
            scan["FSRCBILLNO"] = null;

            Assert.Contains("委外领料成功", (string)WmsRows.Post(p, "SUBPICKMTRL/SUBPICKMTRL", WmsRows.Request(p, scan))["data"]);
            Assert.Equal(6, WmsRows.State(p));
            Assert.Contains("委外退料成功", (string)WmsRows.Post(p, "SUBPICKMTRL/SUBRETURNMTRL", WmsRows.Request(p, scan))["data"]);
            Assert.Equal(1, WmsRows.State(p));
        }
    }
}

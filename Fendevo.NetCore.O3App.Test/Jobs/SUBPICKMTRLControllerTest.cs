/*
 * Drives the subcontract issue and return endpoints from end to end. Each test builds its row ids
 * from a prefix `p` that `WmsRows.Prefix` returns. It seeds flow, barcode and source rows through
 * `WmsRows` and `TestDb`, then posts scans built by `WmsRows.Scan` and wrapped by
 * `WmsRows.Request`. It then checks the reply text together with the stock, the barcode state or
 * the written return lines.
 */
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

            // The issue must run first: the return at the end of this test expects the stock and
            // state that the issue left behind.
            Assert.Contains("委外领料成功", (string)WmsRows.Post(p, "SUBPICKMTRL/SUBPICKMTRL", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            // After the issue, the stock at location `p+"S1"` is 0 and the barcode state reads 6.
            Assert.Equal((0m, 6), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            Assert.Contains("委外退料成功", (string)WmsRows.Post(p, "SUBPICKMTRL/SUBRETURNMTRL", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            // The return restores stock 5 and state 1, the same two values passed to
            // `WmsRows.Barcode` when the barcode was seeded.
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void A_return_of_a_barcode_that_was_not_issued_is_refused()
        {
            var p = WmsRows.Prefix("SUBPICKMTRL");
            // Only the return flow is seeded and nothing is issued, so the reply carries the
            // refusal text in `message`.
            WmsRows.Flow(p, "SUB_RETURNMTRL");
            WmsRows.Barcode(p, 1, 5);
            Assert.Contains("尚未委外领料出库", (string)WmsRows.Post(p, "SUBPICKMTRL/SUBRETURNMTRL", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
        }

        [Fact]
        public void A_barcode_sent_without_a_source_form_or_bill_number_is_issued_and_returned_on_the_slip()
        {
            var p = WmsRows.Prefix("SUBPICKMTRL");
            WmsRows.Flow(p, "SUB_PICKMTRL");
            WmsRows.Flow(p, "SUB_RETURNMTRL");
            WmsRows.Barcode(p, 1, 5);
            var scan = WmsRows.Scan(p);
            // Clearing both source fields sends the scan down the no-source path. The same scan
            // object is reused for the return, so the issue and the return both run without a
            // source bill.
            scan["FSRCFORMID"] = scan["FSRCBILLNO"] = null;

            Assert.Contains("委外领料成功", (string)WmsRows.Post(p, "SUBPICKMTRL/SUBPICKMTRL", WmsRows.Request(p, scan))["data"]);
            // The state after the issue is 6, the same value as in the issue-and-return test with
            // a source.
            Assert.Equal(6, WmsRows.State(p));
            Assert.Contains("委外退料成功", (string)WmsRows.Post(p, "SUBPICKMTRL/SUBRETURNMTRL", WmsRows.Request(p, scan))["data"]);
            Assert.Equal(1, WmsRows.State(p));
        }

        [Fact]
        public void A_return_without_quantity_control_passes_over_a_used_up_work_order_line()
        {
            var p = WmsRows.Prefix("SUBPICKMTRL");
            // The barcode is seeded with 6 and 0, the state and stock that the issue left in the
            // first test. This means the barcode is already out, and the return can proceed
            // without an issue first.
            WmsRows.Barcode(p, 6, 0);
            // The flow row has `FISCONTROLQTY` set to 0. The `NOT EXISTS` guard writes this flow
            // and its entry only once, so the tests can share the same database.
            TestDb.Run("INSERT INTO T_BOS_SELBILL (UID,FINTERID,FNAME,FNUMBER,FSOURCETRANTYPE,FDESTTRANTYPE,FSTATUS,FISUSE,FDELETED,FDEFAULT,FCANSYNERP,FISCONTROLQTY,FCOMPANYID) SELECT @p0,@p0,'J12 return',@p0,'SUB_SUBREQORDER','SUB_RETURNMTRL',40,1,0,1,0,0,'' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILL WHERE FINTERID=@p0)", "J12FLOWSUB_RETURNMTRLREQ");
            TestDb.Run("INSERT INTO T_BOS_SELBILLENTRY (UID,FINTERID,FSOURCEID,FDESTID,FDEFAULT) SELECT @p0,@p0,'J12BTREQ','J12BTSUB_RETURNMTRL',1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILLENTRY WHERE FINTERID=@p0)", "J12FLOWSUB_RETURNMTRLREQ");
            TestDb.Run("INSERT INTO T_SUB_REQORDER (FINTERID,FBILLNO,FBILLTYPEID,FCOMPANYID,FDELETED,FSTATUS) VALUES (@p0,@p0,'J12BTREQ',@p1,0,40)", p + "R", p);
            TestDb.Run("INSERT INTO T_SUB_REQORDERENTRY (FINTERID,FDETAILID,FENTRYID,FMATERIALID) VALUES (@p0,@p1,1,@p2)", p + "R", p + "RE", p + "M");
            TestDb.Run("INSERT INTO T_SUB_PPBOM (FINTERID,FBILLNO,FSUBREQENTRYID) VALUES (@p0,@p0,@p1)", p + "BOM", p + "RE");
            TestDb.Run("INSERT INTO T_SUB_PPBOMENTRY (FINTERID,FDETAILID,FENTRYID,FMATERIALID,FUNITID,FPICKEDQTY,FBASEPICKEDQTY) VALUES (@p0,@p1,1,@p3,@p4,5,5),(@p0,@p2,2,@p3,@p4,10,10)", p + "BOM", p + "BE1", p + "BE2", p + "M", p + "U");
            TestDb.Run("INSERT INTO T_SUB_RETURNMTRLENTRY (FINTERID,FSRCBILLNO,FMATERIALID,FACTUALQTY,FBASEUNITQTY) VALUES (@p0,@p1,@p2,5,5)", p + "OLD", p + "R", p + "M");
            var scan = WmsRows.Scan(p);
            scan["FSRCFORMID"] = "SUB_SUBREQORDER";
            scan["FSRCBILLNO"] = p + "R";

            Assert.Contains("委外退料成功", (string)WmsRows.Post(p, "SUBPICKMTRL/SUBRETURNMTRL", WmsRows.Request(p, scan))["data"]);
            // The earlier return row sets only `FSRCBILLNO`, not `FMOBILLNO`, so this filter keeps
            // just the line written by this return.
            var lines = TestDb.Run("SELECT FPPBOMENTRYSEQ, FBASEUNITQTY FROM T_SUB_RETURNMTRLENTRY WHERE FMOBILLNO=@p0", p + "R").Rows;
            // One line is written, with BOM sequence 2 and a base quantity of 5.
            Assert.Equal((1, 2, 5m), (lines.Count, System.Convert.ToInt32(lines[0][0]), (decimal)lines[0][1]));
        }
    }
}

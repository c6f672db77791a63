/*
 * Tests the call-material flow: issuing scanned barcodes against call-bill lines, sending and
 * delivering bills, and querying barcodes that can be called. Bills seeds one open bill p+"C" with
 * a single line hanging 10 and one closed bill p+"K", and returns the prefix the tests reuse. The
 * tests show that each submission is all or nothing: issuing lowers a line's hanging quantity and
 * records each barcode in T_PRD_CALLENTRY1, and any refused line or repeated barcode leaves
 * everything untouched.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class CallMaterialControllerTest
    {
        /// <summary>Call bill p+C (number p+CN) in response state 2 with one line of 10 hanging, and a second bill p+K closed (state 5).</summary>
        private static string Bills()
        {
            var p = BarcodeRows.Prefix("CallMaterial");
            BarcodeRows.Operators(p);
            // Bill C is at response 2 and not issued; bill K is at response 5 and issued.
            TestDb.Run("INSERT INTO T_PRD_CALL (FINTERID,FBILLNO,FBILLTYPEID,FCOMPANYID,FRESPONSE,FISISSUE) VALUES (@p0,@p1,'2',@p2,2,0),(@p3,@p4,'2',@p2,5,1)", p + "C", p + "CN", p, p + "K", p + "KN");
            // The line starts with 10 hanging and nothing picked.
            TestDb.Run("INSERT INTO T_PRD_CALLENTRY (FINTERID,FDETAILID,FENTRYID,FMATERIALID,FQTY,FBASEUNITQTY,FHANGQTY,FHANGBASEQTY,FPICKEDQTY,FPICKEDBASEQTY) VALUES (@p0,@p1,1,@p2,10,10,10,10,0,0)", p + "C", p + "CD", p + "M");
            return p;
        }

        [Fact]
        public void Issued_barcodes_are_recorded_against_the_line_and_lower_its_hanging_quantity()
        {
            var p = Bills();
            BarcodeRows.Barcode(p, p + "B", 3);
            var client = ProgramHost.Client(p);
            var line = new { CallBillDetailId = p + "CD", CallBillEntrySeq = 1, Barcodes = new[] { new { FBARCODE = p + "B", FMATERIALID = p + "M", FQTY = 3, FBASEQTY = 3 } } };
            // The payload is an array of bills, each with entries, each with barcodes. On success
            // the answer names the issue bill number.
            Assert.Contains("发料单号" + p + "CN", (string)HostHttp.Post(client, "CallMaterial/CallMaterialSubmit", new[] { new { CallBillId = p + "C", CallBillNo = p + "CN", Entries = new[] { line } } })["data"]);
            var entry = TestDb.Run("SELECT FHANGBASEQTY,FPICKEDBASEQTY FROM T_PRD_CALLENTRY WHERE FDETAILID=@p0", p + "CD").Rows[0];
            // Issuing 3 leaves 10 − 3 = 7 hanging and 3 picked.
            Assert.Equal((7m, 3m), (Convert.ToDecimal(entry[0]), Convert.ToDecimal(entry[1])));
            Assert.Equal(p + "B", (string)TestDb.Run("SELECT FBARCODE FROM T_PRD_CALLENTRY1 WHERE FBODYID=@p0", p + "CD").Rows[0][0]);
            // Submitting B a second time is refused, because it was already scanned for issue.
            Assert.Contains("已被扫描发料", (string)HostHttp.Post(client, "CallMaterial/CallMaterialSubmit", new[] { new { CallBillId = p + "C", CallBillNo = p + "CN", Entries = new[] { line } } })["message"]);
            // Issuing 8 against the 7 still hanging is refused as over-issue.
            var tooMuch = new { CallBillDetailId = p + "CD", CallBillEntrySeq = 1, Barcodes = new[] { new { FBARCODE = p + "B9", FMATERIALID = p + "M", FQTY = 8, FBASEQTY = 8 } } };
            Assert.Contains("发料超额", (string)HostHttp.Post(client, "CallMaterial/CallMaterialSubmit", new[] { new { CallBillId = p + "C", CallBillNo = p + "CN", Entries = new[] { tooMuch } } })["message"]);

            // With a second line issued before, the submission that completes the last open line marks the bill issued.
            TestDb.Run("INSERT INTO T_PRD_CALLENTRY (FINTERID,FDETAILID,FENTRYID,FMATERIALID,FQTY,FBASEUNITQTY,FHANGQTY,FHANGBASEQTY,FPICKEDQTY,FPICKEDBASEQTY) VALUES (@p0,@p1,2,@p2,2,2,0,0,2,2)", p + "C", p + "CD2", p + "M");
            BarcodeRows.Barcode(p, p + "B2", 7);
            var rest = new { CallBillDetailId = p + "CD", CallBillEntrySeq = 1, Barcodes = new[] { new { FBARCODE = p + "B2", FMATERIALID = p + "M", FQTY = 7, FBASEQTY = 7 } } };
            HostHttp.Post(client, "CallMaterial/CallMaterialSubmit", new[] { new { CallBillId = p + "C", CallBillNo = p + "CN", Entries = new[] { rest } } });
            Assert.Equal(1, Convert.ToInt32(TestDb.Run("SELECT FISISSUE FROM T_PRD_CALL WHERE FINTERID=@p0", p + "C").Rows[0][0]));
        }

        [Fact]
        public void A_submission_with_a_refused_line_or_a_repeated_barcode_writes_nothing()
        {
            var p = Bills();
            // A second line is added with 2 hanging.
            TestDb.Run("INSERT INTO T_PRD_CALLENTRY (FINTERID,FDETAILID,FENTRYID,FMATERIALID,FQTY,FBASEUNITQTY,FHANGQTY,FHANGBASEQTY,FPICKEDQTY,FPICKEDBASEQTY) VALUES (@p0,@p1,2,@p2,2,2,2,2,0,0)", p + "C", p + "CD2", p + "M");
            BarcodeRows.Barcode(p, p + "B", 3);
            BarcodeRows.Barcode(p, p + "B2", 5);
            var client = ProgramHost.Client(p);
            object Line(string detail, int seq, string barcode, int qty) => new { CallBillDetailId = p + detail, CallBillEntrySeq = seq, Barcodes = new[] { new { FBARCODE = p + barcode, FMATERIALID = p + "M", FQTY = qty, FBASEQTY = qty } } };
            string Submit(params object[] lines) => (string)HostHttp.Post(client, "CallMaterial/CallMaterialSubmit", new[] { new { CallBillId = p + "C", CallBillNo = p + "CN", Entries = lines } })["message"];

            Assert.Contains("发料超额", Submit(Line("CD", 1, "B", 3), Line("CD2", 2, "B2", 5)));
            // The same barcode B appears on two lines, which is refused as already scanned.
            Assert.Contains("已被扫描发料", Submit(Line("CD", 1, "B", 3), Line("CD2", 2, "B", 1)));
            Assert.Equal(0, TestDb.Run("SELECT * FROM T_PRD_CALLENTRY1 WHERE FINTERID=@p0", p + "C").Rows.Count);
            Assert.Equal(10m, Convert.ToDecimal(TestDb.Run("SELECT FHANGBASEQTY FROM T_PRD_CALLENTRY WHERE FDETAILID=@p0", p + "CD").Rows[0][0]));
        }

        [Fact]
        public void A_bill_is_sent_by_the_users_carrier_and_delivered_only_once_closed()
        {
            var p = Bills();
            var client = ProgramHost.Client(p);
            // Listing unsent bills of type 0 for the company is expected to return C first.
            Assert.Equal(p + "CN", (string)HostHttp.Post(client, "CallMaterial/GetCallBillInfo", new { CompanyId = p, type = 0, IsSend = false })["data"][0]["fbillno"]);
            // StartSend is expected to move C to response 3 and store the user's carrier.
            HostHttp.Get(client, "CallMaterial/StartSend?billNo=" + p + "CN");
            var bill = TestDb.Run("SELECT FRESPONSE,FCARRIER FROM T_PRD_CALL WHERE FINTERID=@p0", p + "C").Rows[0];
            Assert.Equal((3, p + "WHY"), (Convert.ToInt32(bill[0]), (string)bill[1]));
            // C is not closed, so the batch is refused as a whole; K alone, at response 5, is
            // delivered and moves to response 4.
            Assert.Contains("未关闭", (string)HostHttp.Post(client, "CallMaterial/SendTo", new[] { p + "CN", p + "KN" })["message"]);
            Assert.Equal("送达成功！", (string)HostHttp.Post(client, "CallMaterial/SendTo", new[] { p + "KN" })["data"]);
            Assert.Equal(4, Convert.ToInt32(TestDb.Run("SELECT FRESPONSE FROM T_PRD_CALL WHERE FINTERID=@p0", p + "K").Rows[0][0]));
        }

        [Fact]
        public void Only_a_loose_in_stock_barcode_can_be_called()
        {
            var p = Bills();
            BarcodeRows.Barcode(p, p + "B", 3);
            var client = ProgramHost.Client(p);
            Assert.Equal(p + "M", (string)HostHttp.Get(client, "CallMaterial/CallMaterialQueryBarcode?barcode=" + p + "B")["data"]["fmaterialid"]);
            // Once the barcode is inside a box, it must be unboxed before it can be called.
            TestDb.Run("UPDATE T_BD_BARCODERS SET FINBOX=1 WHERE FBARCODE=@p0", p + "B");
            Assert.Contains("请先拆箱", (string)HostHttp.Get(client, "CallMaterial/CallMaterialQueryBarcode?barcode=" + p + "B")["message"]);
            Assert.Contains("未查询到任何条码", (string)HostHttp.Get(client, "CallMaterial/CallMaterialQueryBarcode?barcode=" + p + "X")["message"]);
        }

        [Fact]
        public void A_called_box_records_each_child_from_its_box_detail_under_the_box_code()
        {
            var p = Bills();
            BarcodeRows.Barcode(p, p + "B1", 1);
            BarcodeRows.Barcode(p, p + "B2", 2);
            // Box X exists only as a T_BD_BARCODERS4 row whose XML lists B1 with quantity 1 and B2
            // with quantity 2.
            TestDb.Run("INSERT INTO T_BD_BARCODERS4 (FBARCODE,FBOXINFO) VALUES (@p0,@p1)", p + "X", "<BARCODE><DATA FBARCODE=\"" + p + "B1\" FQTY=\"1\" /><DATA FBARCODE=\"" + p + "B2\" FQTY=\"2\" /></BARCODE>");
            // FISBOX true makes the submission expand the box into the children listed in its
            // detail.
            var line = new { CallBillDetailId = p + "CD", CallBillEntrySeq = 1, Barcodes = new[] { new { FBARCODE = p + "X", FMATERIALID = p + "M", FQTY = 3, FBASEQTY = 3, FISBOX = true } } };
            HostHttp.Post(ProgramHost.Client(p), "CallMaterial/CallMaterialSubmit", new[] { new { CallBillId = p + "C", CallBillNo = p + "CN", Entries = new[] { line } } });
            var rows = TestDb.Run("SELECT FBARCODE,FBOXBARCODE,FQTY FROM T_PRD_CALLENTRY1 WHERE FBODYID=@p0 ORDER BY FENTRYID", p + "CD").Rows.Cast<System.Data.DataRow>();
            // Rows are ordered by FENTRYID. Each child is recorded with its own quantity and with
            // X as its box code.
            Assert.Equal(new[] { (p + "B1", p + "X", 1m), (p + "B2", p + "X", 2m) }, rows.Select(r => ((string)r[0], (string)r[1], Convert.ToDecimal(r[2]))));
        }
    }
}

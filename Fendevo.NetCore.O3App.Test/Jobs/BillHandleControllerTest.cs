/*
 * Tests reading, scanning and submitting the check of an STK_ stock bill. WmsRows.Flow,
 * WmsRows.Barcode and WmsRows.Scan seed the flow, the barcode and the scanned record. Bill adds
 * the template metadata and a one-line bill of quantity 5 for a form. A successful CheckSubmit is
 * expected to set the bill status to 50, add the quantity to stock and change the barcode state.
 * For a delivery that has a source line, it also raises the source line's joined quantities.
 */
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class BillHandleControllerTest
    {
        /// <summary>A miscellaneous receipt p+MIS (or another STK_ bill), its line from source line p+SRC of the given type (template rows for its tables), waiting for its barcodes to be checked.</summary>
        private static string Bill(string p, string form = "MISCELLANEOUS", string src = "")
        {
            // Template rows are keyed by form number rather than by prefix, so the old template
            // for the form is deleted to leave exactly one.
            TestDb.Run("DELETE FROM SYS_BILLTEMPLATE WHERE UPPER(FNUMBER)=@p0", "STK_" + form);
            TestDb.Run("INSERT INTO SYS_BILLTEMPLATE (FINTERID,FNUMBER,FNAME) VALUES (@p0,@p1,'其他入库单')", p + "T", "STK_" + form);
            // Two template entries map the header type and the barcode bottom-level type to table
            // description rows, which name the bill table and its ENTRY1 barcode table.
            TestDb.Run("INSERT INTO SYS_BILLTEMPLATEENTRY (FINTERID,FSTYPE,FNAME,FTABLEID) VALUES (@p0,'3','表头',@p1),(@p0,'4','条码底阶',@p2)", p + "T", p + "T1", p + "T2");
            TestDb.Run("INSERT INTO SYS_TABLEDESCRIPTION (FINTERID,FNUMBER,FNAME) VALUES (@p0,@p2,'其他入库单'),(@p1,@p3,'其他入库条码')", p + "T1", p + "T2", "T_STK_" + form, "T_STK_" + form + "ENTRY1");
            // The bill starts at FSTATUS 0; the success test expects 50 after the check.
            TestDb.Run("INSERT INTO T_STK_" + form + " (UID,FINTERID,FBILLNO,FSTATUS,FTYPEID,FDELETED,FCOMPANYID,FSRCFORMID) VALUES (@p0,@p0,@p0,0,1,0,@p1,'')", p + "MIS", p);
            // The one line holds 5 (base 5) in stock p+"S1", with the organisation p as both
            // keeper and owner. Its source form is src and its source detail is p+"SRC".
            TestDb.Run("INSERT INTO T_STK_" + form + "ENTRY (UID,FINTERID,FENTRYID,FDETAILID,FMATERIALID,FQTY,FBASEUNITQTY,FUNITID,FSTOCKID,FSTOCKLOCID,FLOT,FAUXPROPID,FKEEPERTYPEID,FKEEPERID,FOWNERTYPEID,FOWNERID,FSTOCKSTATUSID,FSRCFORMID,FSRCDETAILID) VALUES (@p0,@p0,1,@p0,@p1,5,5,@p2,@p3,'','','','ORG_Organizations',@p4,'ORG_Organizations',@p4,'KCZT01_SYS',@p5,@p6)", p + "MIS", p + "M", p + "U", p + "S1", p, src, p + "SRC");
            return p + "MIS";
        }

        [Fact]
        public void A_bill_is_read_its_barcode_checked_and_the_check_submitted_into_stock()
        {
            var p = WmsRows.Prefix("BillHandle");
            WmsRows.Flow(p, "STK_MISCELLANEOUS");
            WmsRows.Barcode(p, 0, 0);
            var billNo = Bill(p);

            Assert.Contains(WmsRows.Get(p, "BillHandle/QuerySelBill")["data"], t => (string)t["ftrantype"] == "STK_MISCELLANEOUS");
            Assert.Equal(5m, (decimal)WmsRows.Post(p, "BillHandle/QueryBillInfo", new { tranType = "STK_MISCELLANEOUS", billNO = billNo, orgID = p })["data"].First()["fqty"]);
            Assert.Equal(p + "M", (string)WmsRows.Post(p, "BillHandle/QueryBarCode", new { barCode = p + "B", isExit = false, tranType = "STK_MISCELLANEOUS", billNo, orgID = p })["data"]["fmaterialid"]);

            // The submit sends a single scanned record built by WmsRows.Scan for the seeded
            // barcode.
            var answer = WmsRows.Post(p, "BillHandle/CheckSubmit", new { orgID = p, tranType = "STK_MISCELLANEOUS", fbillNo = billNo, barcodeList = new[] { WmsRows.Scan(p) } });
            Assert.Contains("复核成功", (string)answer["data"]);
            Assert.Equal(50, System.Convert.ToInt32(TestDb.Run("SELECT FSTATUS FROM T_STK_MISCELLANEOUS WHERE FINTERID=@p0", billNo).Rows[0][0]));
            // After the check, stock S1 holds 5 and the barcode state is 1.
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void A_check_whose_barcodes_do_not_add_up_to_the_bill_or_are_of_another_material_and_an_unknown_bill_are_refused()
        {
            var p = WmsRows.Prefix("BillHandle");
            WmsRows.Flow(p, "STK_MISCELLANEOUS");
            // A barcode of 3 against a bill line of 5 makes the totals disagree.
            WmsRows.Barcode(p, 0, 0, qty: 3);
            var billNo = Bill(p);
            var answer = WmsRows.Post(p, "BillHandle/CheckSubmit", new { orgID = p, tranType = "STK_MISCELLANEOUS", fbillNo = billNo, barcodeList = new[] { WmsRows.Scan(p, qty: 3) } });
            Assert.Contains("不相符", (string)answer["message"]);
            // The barcode is restored to 5, so the next attempt differs from the bill only in its
            // material.
            TestDb.Run("UPDATE T_BD_BARCODERS SET FQTY=5,FBASEQTY=5 WHERE FBARCODE=@p0", p + "B");
            var other = WmsRows.Scan(p);
            other["FMATERIALID"] = p + "X";
            Assert.Contains("不相符", (string)WmsRows.Post(p, "BillHandle/CheckSubmit", new { orgID = p, tranType = "STK_MISCELLANEOUS", fbillNo = billNo, barcodeList = new[] { other } })["message"]);
            // Neither refused check changed the barcode state.
            Assert.Equal(0, WmsRows.State(p));
            Assert.Contains("未查到单据编号", (string)WmsRows.Post(p, "BillHandle/QueryBillInfo", new { tranType = "STK_MISCELLANEOUS", billNO = p + "NONE", orgID = p })["message"]);
        }

        [Fact]
        public void A_checked_delivery_adds_its_quantity_to_its_source_line()
        {
            var p = WmsRows.Prefix("BillHandle");
            WmsRows.Flow(p, "STK_MISDELIVERY");
            WmsRows.Barcode(p, 1, 5);
            // Passing STK_MISDELIVERY as the source form points the line at source line p+"SRC",
            // which the check writes back to.
            var billNo = Bill(p, "MISDELIVERY", "STK_MISDELIVERY");
            // The source line has already joined 1, so checking 5 more brings it to 1 + 5 = 6.
            TestDb.Run("INSERT INTO T_STK_MISDELIVERYENTRY (UID,FINTERID,FDETAILID,FJOINQTY,FBASEJOINQTY) VALUES (@p0,@p0,@p0,1,1)", p + "SRC");
            Assert.Contains("复核成功", (string)WmsRows.Post(p, "BillHandle/CheckSubmit", new { orgID = p, tranType = "STK_MISDELIVERY", fbillNo = billNo, barcodeList = new[] { WmsRows.Scan(p) } })["data"]);
            var src = TestDb.Run("SELECT FJOINQTY,FBASEJOINQTY FROM T_STK_MISDELIVERYENTRY WHERE FDETAILID=@p0", p + "SRC").Rows[0];
            Assert.Equal((6m, 6m), (System.Convert.ToDecimal(src[0]), System.Convert.ToDecimal(src[1])));
        }

        [Fact]
        public void A_box_gives_each_barcode_in_it_its_own_specification_stock_status_and_expiry_date()
        {
            var p = WmsRows.Prefix("BillHandle");
            WmsRows.Flow(p, "STK_MISDELIVERY");
            WmsRows.Barcode(p, 1, 5);
            WmsRows.DatedBox(p);

            // An empty billNo looks the box up without a bill. The single inner entry is expected
            // to carry the specification, stock status and expiry date that DatedBox seeded for
            // it, rather than the box's own values.
            var inner = WmsRows.Post(p, "BillHandle/QueryBarCode", new { barCode = p + "BOX", isExit = false, tranType = "STK_MISDELIVERY", billNo = "", orgID = p })["data"]["fboxinfo"].Single();
            Assert.Equal(("SPEC2", "KCZT01_SYS", "2031-01-11"), ((string)inner["fspecification"], (string)inner["fstockstatusid"], (string)inner["fusefuldate"]));
        }
    }
}

/*
 * Tests the stock-count endpoints. QuerySourceInvPrg reads a count scheme, and SubmitBill records
 * counted barcodes against it. Scheme() inserts a scheme head with a given status and one entry of
 * 5 of material p+"M" in store S1. The tests seed rows with it and then post counts. Status 20 is
 * readable; status 0 is refused. Box barcodes are expanded into the barcodes listed in their box
 * data, and adjustments are written in the material's stock unit.
 */
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class STKStockSchemeControllerTest
    {
        /// <summary>
        /// The head uses p+"S1" as both its from and to store, and its FALLOWADDMATERIAL is 0. The
        /// single entry holds 5 in status KCZT01_SYS, kept and owned by organisation p.
        /// </summary>
        private static void Scheme(string p, int status)
        {
            TestDb.Run("INSERT INTO T_STK_STOCKSCHEME (UID,FINTERID,FBILLNO,FSTATUS,FNAME,FSTOCKID,FSTOCKIDTO,FCOMPANYID,FALLOWADDMATERIAL) VALUES (@p0,@p0,@p0,@p1,'J12 count',@p2,@p2,@p3,0)", p + "PD", status, p + "S1", p);
            TestDb.Run("INSERT INTO T_STK_STOCKSCHEMEENTRY (UID,FINTERID,FMATERIALID,FSTOCKID,FSTOCKLOCID,FKEEPERTYPEID,FKEEPERID,FOWNERTYPEID,FOWNERID,FAUXPROPID,FSTOCKSTATUSID,FBASEUNITID,FBASEUNITQTY,FSTOCKUNITID,FQTY,FLOT) VALUES (@p0,@p0,@p1,@p2,'','ORG_Organizations',@p3,'ORG_Organizations',@p3,'','KCZT01_SYS',@p4,5,@p4,5,'')", p + "PD", p + "M", p + "S1", p, p + "U");
        }

        [Fact]
        public void A_count_scheme_is_read_and_counted_barcodes_are_recorded_also_from_a_box()
        {
            var p = WmsRows.Prefix("STKStockScheme");
            WmsRows.Barcode(p, 1, 5);
            Scheme(p, 20);

            // Reading the scheme returns its entry, so the material seeded by Scheme() must come
            // back.
            var scheme = WmsRows.Get(p, "STKStockScheme/QuerySourceInvPrg?sourceBillNO=" + p + "PD&orgID=" + p)["data"];
            Assert.Equal(p + "M", (string)scheme["onbillentryinfo"].Single()["fmaterialid"]);

            // Barcode B is counted at 4, against the 5 in the scheme.
            var count = new { sourceBillNO = p + "PD", orgid = p, submitData = new[] { new { FBARCODE = p + "B", FQTY = 4, FADJUSTQTY = 4, FSCSTOCKID = p + "S1", FSCSTOCKPLACEID = "" } } };
            Assert.Equal("盘点成功", (string)WmsRows.Post(p, "STKStockScheme/SubmitBill", count)["data"]);
            // The counted quantity 4 is recorded in T_STK_STOCKSCHEMEENTRY3.
            Assert.Equal(4m, (decimal)TestDb.Run("SELECT FQTY FROM T_STK_STOCKSCHEMEENTRY3 WHERE FINTERID=@p0", p + "PD").Rows[0][0]);

            // B is marked as inside a box, so the next count scans the box instead of B.
            TestDb.Run("UPDATE T_BD_BARCODERS SET FINBOX=1 WHERE FBARCODE=@p0", p + "B");
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FQTY,FBASEQTY,FSTOCKSTATUS,FUNITID,FBASEUNITID,FCOMPANYID,FSTOCKID) VALUES (@p0,@p1,0,3,0,1,5,5,1,@p2,@p2,@p3,@p4)", p + "BOX", p + "M", p + "U", p, p + "S1");
            // The box data is XML listing B with quantity 5. SubmitBill has to read it to find the
            // box's barcodes.
            TestDb.Run("INSERT INTO T_BD_BARCODERS4 (UID,FBARCODE,FBOXINFO) VALUES (@p0,@p0,@p1)", p + "BOX", "<BARCODE><DATA FBARCODE=\"" + p + "B\" FQTY=\"5\"/></BARCODE>");
            var box = new { sourceBillNO = p + "PD", orgid = p, submitData = new[] { new { FBARCODE = p + "BOX", FQTY = 5, FADJUSTQTY = 5, FSCSTOCKID = p + "S1", FSCSTOCKPLACEID = "" } } };
            Assert.Equal("盘点成功", (string)WmsRows.Post(p, "STKStockScheme/SubmitBill", box)["data"]);
            // Scanning the box is recorded as its member B with 5, not as the box barcode itself.
            Assert.Equal((p + "B", 5m), ((string)TestDb.Run("SELECT FBARCODE FROM T_STK_STOCKSCHEMEENTRY3 WHERE FINTERID=@p0", p + "PD").Rows[0][0],
                (decimal)TestDb.Run("SELECT FQTY FROM T_STK_STOCKSCHEMEENTRY3 WHERE FINTERID=@p0", p + "PD").Rows[0][0]));
        }

        [Fact]
        public void A_scheme_not_submitted_or_a_submit_without_rows_is_refused()
        {
            var p = WmsRows.Prefix("STKStockScheme");
            WmsRows.Barcode(p, 1, 5);
            Scheme(p, 0);
            // The scheme has status 0, so reading it is refused as not submitted.
            Assert.Contains("未提交", (string)WmsRows.Get(p, "STKStockScheme/QuerySourceInvPrg?sourceBillNO=" + p + "PD&orgID=" + p)["message"]);
            // An empty sourceBillNO gives a reply with statuscode 400.
            Assert.Equal(400, (int)WmsRows.Get(p, "STKStockScheme/QuerySourceInvPrg?sourceBillNO=&orgID=" + p)["statuscode"]);
            // A submit without submitData also gives 400.
            Assert.Equal(400, (int)WmsRows.Post(p, "STKStockScheme/SubmitBill", new { sourceBillNO = p + "PD", orgid = p })["statuscode"]);
        }

        [Fact]
        public void The_adjustment_of_a_box_is_counted_once_for_all_its_barcodes()
        {
            var p = WmsRows.Prefix("STKStockScheme");
            WmsRows.Barcode(p, 1, 5);
            Scheme(p, 20);
            // B2 is a second barcode inside the box, and the box barcode holds 10 in total.
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FQTY,FBASEQTY,FSTOCKSTATUS,FUNITID,FBASEUNITID,FCOMPANYID,FSTOCKID) VALUES (@p0,@p1,0,2,1,0,5,5,1,@p2,@p2,@p3,@p4),(@p5,@p1,0,3,0,1,10,10,1,@p2,@p2,@p3,@p4)", p + "B2", p + "M", p + "U", p, p + "S1", p + "BOX");
            // The box data lists B and B2 at 5 each.
            TestDb.Run("INSERT INTO T_BD_BARCODERS4 (UID,FBARCODE,FBOXINFO) VALUES (@p0,@p0,@p1)", p + "BOX", "<BARCODE><DATA FBARCODE=\"" + p + "B\" FQTY=\"5\"/><DATA FBARCODE=\"" + p + "B2\" FQTY=\"5\"/></BARCODE>");
            // The box is counted at 10 with an adjustment of 3.
            var box = new { sourceBillNO = p + "PD", orgid = p, submitData = new[] { new { FBARCODE = p + "BOX", FQTY = 10, FADJUSTQTY = 3, FSCSTOCKID = p + "S1", FSCSTOCKPLACEID = "" } } };
            Assert.Equal("盘点成功", (string)WmsRows.Post(p, "STKStockScheme/SubmitBill", box)["data"]);
            // The adjustments in T_STK_STOCKSCHEMEENTRY1 add up to 3. The adjustment is written
            // once for the box, not 3 for each of its two barcodes, which would give 6.
            Assert.Equal(3m, (decimal)TestDb.Run("SELECT SUM(FADJUSTQTY) FROM T_STK_STOCKSCHEMEENTRY1 WHERE FINTERID=@p0", p + "PD").Rows[0][0]);
        }

        [Fact]
        public void A_loss_is_written_in_the_stock_unit_as_a_gain_is()
        {
            var p = WmsRows.Prefix("STKStockScheme");
            WmsRows.Barcode(p, 1, 5);
            Scheme(p, 20);
            // The stock unit becomes p+"K", while the barcode is in p+"U".
            TestDb.Run("UPDATE T_BD_MATERIAL SET FSTOREUNITID=@p1 WHERE FINTERID=@p0", p + "M", p + "K");
            // The rate of K is 5/1, so 5 U equal 1 K.
            TestDb.Run("INSERT INTO T_BD_UNITCONVERTRATE (UID,FUNITID,FCURRENTUNITID,FMATERIALID,FCONVERTNUMERATOR,FCONVERTDENOMINATOR) VALUES (@p0,@p0,@p0,'',1,1),(@p1,@p1,@p1,'',5,1)", p + "U", p + "K");
            // Counting 0 with an adjustment of -5 U records a loss.
            var loss = new { sourceBillNO = p + "PD", orgid = p, submitData = new[] { new { FBARCODE = p + "B", FQTY = 0, FADJUSTQTY = -5, FSCSTOCKID = p + "S1", FSCSTOCKPLACEID = "" } } };
            Assert.Equal("盘点成功", (string)WmsRows.Post(p, "STKStockScheme/SubmitBill", loss)["data"]);
            // Converted to the stock unit, -5 U / 5 gives -1 K, which is what is stored.
            Assert.Equal(-1m, (decimal)TestDb.Run("SELECT FADJUSTQTY FROM T_STK_STOCKSCHEMEENTRY1 WHERE FINTERID=@p0", p + "PD").Rows[0][0]);
        }
    }
}

using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class BillHandleControllerTest
    {
        /// <summary>A miscellaneous receipt p+MIS (template rows for its tables) waiting for its barcodes to be checked.</summary>
        private static string Bill(string p)
        {
            TestDb.Run("DELETE FROM SYS_BILLTEMPLATE WHERE UPPER(FNUMBER)='STK_MISCELLANEOUS'");
            TestDb.Run("INSERT INTO SYS_BILLTEMPLATE (FINTERID,FNUMBER,FNAME) VALUES (@p0,'STK_MISCELLANEOUS','其他入库单')", p + "T");
            TestDb.Run("INSERT INTO SYS_BILLTEMPLATEENTRY (FINTERID,FSTYPE,FNAME,FTABLEID) VALUES (@p0,'3','表头',@p1),(@p0,'4','条码底阶',@p2)", p + "T", p + "T1", p + "T2");
            TestDb.Run("INSERT INTO SYS_TABLEDESCRIPTION (FINTERID,FNUMBER,FNAME) VALUES (@p0,'T_STK_MISCELLANEOUS','其他入库单'),(@p1,'T_STK_MISCELLANEOUSENTRY1','其他入库条码')", p + "T1", p + "T2");
            TestDb.Run("INSERT INTO T_STK_MISCELLANEOUS (UID,FINTERID,FBILLNO,FSTATUS,FTYPEID,FDELETED,FCOMPANYID,FSRCFORMID) VALUES (@p0,@p0,@p0,0,1,0,@p1,'')", p + "MIS", p);
            TestDb.Run("INSERT INTO T_STK_MISCELLANEOUSENTRY (UID,FINTERID,FENTRYID,FDETAILID,FMATERIALID,FQTY,FBASEUNITQTY,FUNITID,FSTOCKID,FSTOCKLOCID,FLOT,FAUXPROPID,FKEEPERTYPEID,FKEEPERID,FOWNERTYPEID,FOWNERID,FSTOCKSTATUSID) VALUES (@p0,@p0,1,@p0,@p1,5,5,@p2,@p3,'','','','ORG_Organizations',@p4,'ORG_Organizations',@p4,'KCZT01_SYS')", p + "MIS", p + "M", p + "U", p + "S1", p);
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

            var answer = WmsRows.Post(p, "BillHandle/CheckSubmit", new { orgID = p, tranType = "STK_MISCELLANEOUS", fbillNo = billNo, barcodeList = new[] { WmsRows.Scan(p) } });
            Assert.Contains("复核成功", (string)answer["data"]);
            Assert.Equal(50, System.Convert.ToInt32(TestDb.Run("SELECT FSTATUS FROM T_STK_MISCELLANEOUS WHERE FINTERID=@p0", billNo).Rows[0][0]));
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void A_check_whose_barcodes_do_not_add_up_to_the_bill_and_an_unknown_bill_are_refused()
        {
            var p = WmsRows.Prefix("BillHandle");
            WmsRows.Flow(p, "STK_MISCELLANEOUS");
            WmsRows.Barcode(p, 0, 0, qty: 3);
            var billNo = Bill(p);
            var answer = WmsRows.Post(p, "BillHandle/CheckSubmit", new { orgID = p, tranType = "STK_MISCELLANEOUS", fbillNo = billNo, barcodeList = new[] { WmsRows.Scan(p, qty: 3) } });
            Assert.Contains("不相符", (string)answer["message"]);
            Assert.Equal(0, WmsRows.State(p));
            Assert.Contains("未查到单据编号", (string)WmsRows.Post(p, "BillHandle/QueryBillInfo", new { tranType = "STK_MISCELLANEOUS", billNO = p + "NONE", orgID = p })["message"]);
        }
    }
}

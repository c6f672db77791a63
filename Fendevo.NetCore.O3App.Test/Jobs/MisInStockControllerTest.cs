/*
 * Tests the miscellaneous receipt and issue endpoints of the MisInStock controller through
 * WmsRows, using a per-test prefix that doubles as company id. The facts check stock of S1 and
 * barcode state after each post, the refusal of an unknown barcode, and how an issue splits a
 * sourced barcode from an unsourced one. The issue answer nests its text one level deeper, under
 * data.data.
 */
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class MisInStockControllerTest
    {
        [Fact]
        public void A_miscellaneous_receipt_and_a_miscellaneous_issue_move_the_barcode_in_and_out()
        {
            var p = WmsRows.Prefix("MisInStock");
            // Both flows are set up, because the barcode is received and then issued in the same
            // fact.
            WmsRows.Flow(p, "STK_MISCELLANEOUS");
            WmsRows.Flow(p, "STK_MISDELIVERY");
            WmsRows.Barcode(p, 0, 0);

            var answer = WmsRows.Post(p, "MisInStock/MisInStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)));
            Assert.Contains("其他入库成功", (string)answer["data"]);
            // After the receipt, S1 holds the scanned 5 and the barcode state is 1.
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));

            var issue = WmsRows.Post(p, "MisInStock/MisRetStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)));
            Assert.Contains("其他出库成功", (string)issue["data"]["data"]);
            // The issue empties S1 and leaves the barcode at state 4, not back at 0 as a return
            // does.
            Assert.Equal((0m, 4), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void An_unknown_barcode_is_refused()
        {
            var p = WmsRows.Prefix("MisInStock");
            WmsRows.Flow(p, "STK_MISCELLANEOUS");
            // No Barcode row exists for this prefix, so the scan fails with the not-found message.
            Assert.Contains("信息未找到", (string)WmsRows.Post(p, "MisInStock/MisInStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
        }

        [Fact]
        public void An_issue_of_a_barcode_with_a_source_and_one_without_keeps_the_source_on_its_own_bill()
        {
            var p = WmsRows.Prefix("MisInStock");
            WmsRows.Flow(p, "STK_MISDELIVERY");
            // S1 starts at 10, which covers the two barcodes of 5 that are issued below.
            WmsRows.Barcode(p, 1, 10);
            // Copies barcode p+"B" into p+"B2" with quantity 5 and state 1, keeping its material,
            // unit, stock and owner columns but with an empty location.
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FQTY,FBASEQTY,FBARCODESTATUS,FSTOCKSTATUS,FUNITID,FBASEUNITID,FCOMPANYID,FSTOCKID,FSTOCKLOCID,FSTOCKSTATUSID,FOWNERTYPEID,FOWNERID,FKEEPERTYPEID,FKEEPERID) SELECT @p0,FMATERIALID,0,2,0,0,5,5,1,1,FUNITID,FBASEUNITID,FCOMPANYID,FSTOCKID,'',FSTOCKSTATUSID,FOWNERTYPEID,FOWNERID,FKEEPERTYPEID,FKEEPERID FROM T_BD_BARCODERS WHERE FBARCODE=@p1", p + "B2", p + "B");
            // Adds a shared flow from STK_OUTSTOCKAPPLY to STK_MISDELIVERY with quantity control
            // on. The NOT EXISTS guards keep reruns from duplicating it.
            TestDb.Run("INSERT INTO T_BOS_SELBILL (UID,FINTERID,FNAME,FNUMBER,FSOURCETRANTYPE,FDESTTRANTYPE,FSTATUS,FISUSE,FDELETED,FDEFAULT,FCANSYNERP,FCHECKERPSTOCK,FCOMPANYID,FISCONTROLQTY) SELECT @p0,@p0,'STK_MISDELIVERY',@p0,'STK_OUTSTOCKAPPLY','STK_MISDELIVERY',40,1,0,0,1,1,'',1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILL WHERE FINTERID=@p0)", "J12FLOWAPPLYMISDELIVERY");
            TestDb.Run("INSERT INTO T_BOS_SELBILLENTRY (UID,FINTERID,FSOURCEID,FDESTID,FDEFAULT) SELECT @p0,@p0,'J12BTSTK_OUTSTOCKAPPLY','J12BTSTK_MISDELIVERY',1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILLENTRY WHERE FINTERID=@p0)", "J12FLOWAPPLYMISDELIVERY");
            // An approved apply bill for the prefix company with one line of 5 on S1. Its detail
            // p+"AE" is the source the sourced scan should land on.
            TestDb.Run("INSERT INTO T_STK_OUTSTOCKAPPLY (FINTERID,FBILLNO,FBILLTYPEID,FCOMPANYID,FDEPTID,FCUSTID,FSTATUS,FDELETED) VALUES (@p0,@p0,'J12BTSTK_OUTSTOCKAPPLY',@p1,@p2,@p3,40,0)", p + "A", p, p + "D", p + "C");
            TestDb.Run("INSERT INTO T_STK_OUTSTOCKAPPLYENTRY (FINTERID,FENTRYID,FDETAILID,FMATERIALID,FUNITID,FQTY,FBASEUNITQTY,FCHECKOTHER,FSTOCKID,FLOT,FAUXPROPID) VALUES (@p0,1,@p1,@p2,@p3,5,5,'0',@p4,'','')", p + "A", p + "AE", p + "M", p + "U", p + "S1");
            var sourced = WmsRows.Scan(p);
            sourced["FBARCODE"] = p + "B2";
            sourced["FSRCFORMID"] = "STK_OUTSTOCKAPPLY";
            sourced["FSRCBILLNO"] = p + "A";

            // One request carries both the plain scan of p+"B" and the sourced scan of p+"B2".
            var issue = WmsRows.Post(p, "MisInStock/MisRetStockSubmit", WmsRows.Request(p, WmsRows.Scan(p), sourced));
            Assert.Contains("其他出库成功", (string)issue["data"]["data"]);
            var lines = TestDb.Run("SELECT E.FSRCDETAILID FROM T_STK_MISDELIVERYENTRY E JOIN T_STK_MISDELIVERY H ON H.FINTERID=E.FINTERID WHERE H.FCOMPANYID=@p0 ORDER BY E.FSRCDETAILID", p);
            // Null source ids are mapped to "" and sorted first. The issue yields one line with no
            // source and one line tied to p+"AE", and 10 minus 5 minus 5 leaves S1 at 0.
            Assert.Equal(new[] { "", p + "AE" }, lines.Rows.Cast<System.Data.DataRow>().Select(r => r[0] as string ?? ""));
            Assert.Equal(0m, WmsRows.Stock(p, "S1"));
        }
    }
}

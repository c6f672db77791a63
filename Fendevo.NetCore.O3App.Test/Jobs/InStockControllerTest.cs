/*
 * Exercises the production receipt and production return routes end to end. Each test builds rows
 * under the prefix WmsRows.Prefix returns, posts scans through WmsRows.Post, then checks both the
 * route's answer and the rows left in the database. The first test chains receipt, repeated
 * receipt and return on one barcode, so its steps depend on that order. The other tests check
 * refusals, and how a return or a receipt against a production report picks and updates the report
 * line. Flow rows shared by every run are inserted only when their fixed FINTERID is absent.
 */
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class InStockControllerTest
    {
        [Fact]
        public void A_production_receipt_puts_the_barcode_into_stock_and_its_return_takes_it_out()
        {
            var p = WmsRows.Prefix("InStock");
            // The test posts both a receipt and a return, so it sets up a flow for each of the two
            // bill types first.
            WmsRows.Flow(p, "PRD_InStock");
            WmsRows.Flow(p, "PRD_ReStock");
            WmsRows.Barcode(p, 0, 0);

            var answer = WmsRows.Post(p, "InStock/InStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)));
            Assert.True((bool)answer["success"], (string)answer["message"]);
            Assert.Contains("生产入库成功", (string)answer["data"]);
            // The tuple checks stock in S1 and the barcode state in one assertion: after the
            // receipt the test expects 5 and 1, and after the return below both drop back to 0 and
            // 0.
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            // The answer text carries the new bill number between 【 and 】. For a text such as
            // "x【B1】", Split yields "x", "B1" and "", and index 1 is the bill number, which must
            // match exactly one receipt header of this organisation.
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_PRD_INSTOCK WHERE FBILLNO=@p0 AND FCOMPANYID=@p1", ((string)answer["data"]).Split('【', '】')[1], p).Rows.Count);

            // Repeating the identical scan after it has gone into stock must be refused, with a
            // message containing 已入库.
            var again = WmsRows.Post(p, "InStock/InStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)));
            Assert.Contains("已入库", (string)again["message"]);

            // The return reuses the same scan and must undo the receipt.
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
            // With the default scan the return is refused with a message containing 小于库存; the next
            // line sends qty 4 instead and is refused because the quantity changed.
            Assert.Contains("小于库存", (string)WmsRows.Post(p, "InStock/RetStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
            Assert.Contains("数量已经改变", (string)WmsRows.Post(p, "InStock/RetStockSubmit", WmsRows.Request(p, WmsRows.Scan(p, qty: 4)))["message"]);
            // Neither refusal may move stock, so S1 still reads 3.
            Assert.Equal(3m, WmsRows.Stock(p, "S1"));
            // A request carrying no scan at all is refused with exactly this message.
            Assert.Equal("提交信息为空", (string)WmsRows.Post(p, "InStock/InStockSubmit", WmsRows.Request(p))["message"]);
        }

        [Fact]
        public void A_return_against_a_production_report_takes_it_off_the_report_line_that_still_holds_it()
        {
            var p = WmsRows.Prefix("InStock");
            WmsRows.Flow(p, "PRD_ReStock");
            WmsRows.Barcode(p, 1, 5);
            // The flow row and its entry use fixed FINTERIDs shared by every run, so they are
            // inserted only when absent rather than per prefix. They link PRD_MORPT as source to
            // PRD_ReStock as destination.
            TestDb.Run("INSERT INTO T_BOS_SELBILL (UID,FINTERID,FNAME,FNUMBER,FSOURCETRANTYPE,FDESTTRANTYPE,FSTATUS,FISUSE,FDELETED,FDEFAULT,FCANSYNERP,FCHECKERPSTOCK,FCOMPANYID,FISCONTROLQTY) SELECT @p0,@p0,'PRD_ReStock',@p0,'PRD_MORPT','PRD_ReStock',40,1,0,0,1,1,'',0 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILL WHERE FINTERID=@p0)", "J12FLOWMORPTRESTOCK");
            TestDb.Run("INSERT INTO T_BOS_SELBILLENTRY (UID,FINTERID,FSOURCEID,FDESTID,FDEFAULT) SELECT @p0,@p0,'J12BTPRD_MORPT','J12BTPRD_RESTOCK',1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILLENTRY WHERE FINTERID=@p0)", "J12FLOWMORPTRESTOCK");
            TestDb.Run("INSERT INTO T_PRD_MORPT (UID,FINTERID,FBILLNO,FBILLTYPEID,FCOMPANYID,FDATE,FDELETED,FSTATUS) VALUES (@p0,@p0,@p0,'J12BTPRD_MORPT',@p1,'2031-03-01',0,40)", p + "R", p);
            // The first report line has nothing left stocked in; the second holds the 5 to return.
            var moEntry = new System.Random().Next(1000000, int.MaxValue);
            // The arguments fill the placeholders in order, so @p2 is p+R: both lines belong to
            // one report and share order p+MO and order line moEntry. Only E2 has a non-zero
            // FSTOCKINSELQTY.
            TestDb.Run("INSERT INTO T_PRD_MORPTENTRY (UID,FINTERID,FENTRYID,FDETAILID,FMATERIALID,FUNITID,FBASEUNITID,FMOENTRYID,FMOID,FFINISHQTY,FBASEFINISHQTY,FSTOCKINSELQTY,FBASESTOCKINSELQTY,FWORKSHOPID,FLOT,FAUXPROPID) VALUES (@p0,@p2,1,@p0,@p3,@p4,@p4,@p6,@p5,5,5,0,0,'','',''),(@p1,@p2,2,@p1,@p3,@p4,@p4,@p6,@p5,5,5,5,5,'','','')", p + "E1", p + "E2", p + "R", p + "M", p + "U", p + "MO", moEntry);
            // The order line's FDETAILID is the text form of the same random number used as
            // FMOENTRYID above, which makes a match with rows from another run unlikely.
            TestDb.Run("INSERT INTO T_PRD_MOENTRY (FINTERID,FDETAILID,FBSTATUS) VALUES (@p0,@p1,'4')", p + "MO", moEntry.ToString());
            var scan = WmsRows.Scan(p);
            // The scan points at report p+R but sets no FSRCENTRYID, which leaves the route to
            // pick the report line itself.
            scan["FSRCFORMID"] = "PRD_MORPT";
            scan["FSRCBILLNO"] = p + "R";

            var answer = WmsRows.Post(p, "InStock/RetStockSubmit", WmsRows.Request(p, scan));
            Assert.Contains("生产退库成功", (string)answer["data"]);
            var lines = TestDb.Run("SELECT E.FSRCDETAILID,E.FREALQTY FROM T_PRD_RESTOCKENTRY E JOIN T_PRD_RESTOCK H ON H.FINTERID=E.FINTERID WHERE H.FCOMPANYID=@p0", p);
            // Exactly one return line is expected, sourced from p+E2 with quantity 5, so E1, with
            // nothing stocked in, is passed over.
            Assert.Equal((1, p + "E2", 5m), (lines.Rows.Count, (string)lines.Rows[0][0], System.Convert.ToDecimal(lines.Rows[0][1])));
            // E2 drops from 5 to 0, which shows the returned 5 was taken off its stocked-in
            // quantity.
            Assert.Equal(0m, System.Convert.ToDecimal(TestDb.Run("SELECT FSTOCKINSELQTY FROM T_PRD_MORPTENTRY WHERE FDETAILID=@p0", p + "E2").Rows[0][0]));
        }

        [Fact]
        public void A_production_receipt_against_a_production_report_is_taken_though_its_order_line_is_not_started()
        {
            var p = WmsRows.Prefix("InStock");
            WmsRows.Barcode(p, 0, 0);
            // This uses the same insert-if-absent pattern as the return flow, here with
            // PRD_InStock as the destination, so that a receipt can come from a report.
            TestDb.Run("INSERT INTO T_BOS_SELBILL (UID,FINTERID,FNAME,FNUMBER,FSOURCETRANTYPE,FDESTTRANTYPE,FSTATUS,FISUSE,FDELETED,FDEFAULT,FCANSYNERP,FCHECKERPSTOCK,FCOMPANYID,FISCONTROLQTY) SELECT @p0,@p0,'PRD_InStock',@p0,'PRD_MORPT','PRD_InStock',40,1,0,0,1,1,'',0 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILL WHERE FINTERID=@p0)", "J12FLOWMORPTINSTOCK");
            TestDb.Run("INSERT INTO T_BOS_SELBILLENTRY (UID,FINTERID,FSOURCEID,FDESTID,FDEFAULT) SELECT @p0,@p0,'J12BTPRD_MORPT','J12BTPRD_INSTOCK',1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILLENTRY WHERE FINTERID=@p0)", "J12FLOWMORPTINSTOCK");
            TestDb.Run("INSERT INTO T_PRD_MORPT (UID,FINTERID,FBILLNO,FBILLTYPEID,FCOMPANYID,FDATE,FDELETED,FSTATUS) VALUES (@p0,@p0,@p0,'J12BTPRD_MORPT',@p1,'2031-03-01',0,40)", p + "R", p);
            // The report line has 5 left to stock in; its order line is only released (status 3).
            var moEntry = new System.Random().Next(1000000, int.MaxValue);
            // @p1 is p+R and @p5 is moEntry; the line has finished 5 and has stocked in 0 so far.
            TestDb.Run("INSERT INTO T_PRD_MORPTENTRY (UID,FINTERID,FENTRYID,FDETAILID,FMATERIALID,FUNITID,FBASEUNITID,FMOENTRYID,FMOID,FFINISHQTY,FBASEFINISHQTY,FSTOCKINSELQTY,FBASESTOCKINSELQTY,FWORKSHOPID,FLOT,FAUXPROPID) VALUES (@p0,@p1,1,@p0,@p2,@p3,@p3,@p5,@p4,5,5,0,0,'','','')", p + "E", p + "R", p + "M", p + "U", p + "MO", moEntry);
            TestDb.Run("INSERT INTO T_PRD_MOENTRY (FINTERID,FDETAILID,FBSTATUS) VALUES (@p0,@p1,'3')", p + "MO", moEntry.ToString());
            var scan = WmsRows.Scan(p);
            scan["FSRCFORMID"] = "PRD_MORPT";
            scan["FSRCBILLNO"] = p + "R";
            // Unlike the return test, this scan names report entry 1, which is line p+E.
            scan["FSRCENTRYID"] = 1;

            var answer = WmsRows.Post(p, "InStock/InStockSubmit", WmsRows.Request(p, scan));
            Assert.True((bool)answer["success"], (string)answer["message"]);
            Assert.Contains("生产入库成功", (string)answer["data"]);
            // FSTOCKINSELQTY on the report line goes from 0 to 5, so the receipt was counted
            // against it even though its order line is at status 3.
            Assert.Equal(5m, System.Convert.ToDecimal(TestDb.Run("SELECT FSTOCKINSELQTY FROM T_PRD_MORPTENTRY WHERE FDETAILID=@p0", p + "E").Rows[0][0]));
        }
    }
}

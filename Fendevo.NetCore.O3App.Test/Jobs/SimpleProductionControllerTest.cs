/*
 * Drives the SimpleProduction endpoints of the running program with HTTP posts built from WmsRows
 * scan rows, then checks the result in three places: the answer text, the barcode's stock and
 * state, and the bill rows read back with TestDb. Each test takes a prefix from WmsRows.Prefix,
 * sets up its flows and barcodes under that prefix, and only then posts.
 * ReturnAgainstTwoReceiptLines builds the setup the return-to-stock cases share: a flow from
 * receipt to return, one receipt with two lines, and an earlier return entry that uses up part of
 * the first line. The return tests then read back which receipt lines the new return entries point
 * at, and with what quantity.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>
    /// Most rows are keyed by the test's prefix; the selection-bill rows use fixed keys, so their
    /// inserts are guarded by NOT EXISTS and later tests reuse them.
    /// </summary>
    public class SimpleProductionControllerTest
    {
        /// <summary>A barcode of 5 in stock, a receipt with two lines of 5, and a return of the given quantity already made
        /// against its first line; answers the barcode's scan against that receipt.</summary>
        private static Dictionary<string, object> ReturnAgainstTwoReceiptLines(string p, int returned)
        {
            // Each of the two receipt lines below takes in 5, so the receipt holds 10 for a
            // barcode of 5, and a return has to choose among the lines by what is left on each.
            WmsRows.Barcode(p, 1, 5);
            // This selection bill links SP_INSTOCK to SP_OUTSTOCK with FISCONTROLQTY 0, which is
            // the 'without quantity control' in the test names. Its key is fixed, not prefixed, so
            // NOT EXISTS lets only the first call insert it.
            TestDb.Run("INSERT INTO T_BOS_SELBILL (UID,FINTERID,FNAME,FNUMBER,FSOURCETRANTYPE,FDESTTRANTYPE,FSTATUS,FISUSE,FDELETED,FDEFAULT,FCANSYNERP,FCHECKERPSTOCK,FCOMPANYID,FISCONTROLQTY) SELECT @p0,@p0,'SP_OUTSTOCK',@p0,'SP_INSTOCK','SP_OUTSTOCK',40,1,0,0,1,1,'',0 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILL WHERE FINTERID=@p0)", "J12FLOWSPINSTOCKOUTSTOCK");
            // The entry pairs J12BTSP_INSTOCK as source with J12BTSP_OUTSTOCK as destination; the
            // source is the FBILLTYPEID the receipt head below carries.
            TestDb.Run("INSERT INTO T_BOS_SELBILLENTRY (UID,FINTERID,FSOURCEID,FDESTID,FDEFAULT) SELECT @p0,@p0,'J12BTSP_INSTOCK','J12BTSP_OUTSTOCK',1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILLENTRY WHERE FINTERID=@p0)", "J12FLOWSPINSTOCKOUTSTOCK");
            // The receipt head is keyed and numbered p + "R" for company p, and the scan returned
            // below is pointed at this bill number.
            TestDb.Run("INSERT INTO T_SP_INSTOCK (UID,FINTERID,FBILLNO,FBILLTYPEID,FCOMPANYID,FDATE,FDELETED,FSTATUS) VALUES (@p0,@p0,@p0,'J12BTSP_INSTOCK',@p1,'2031-03-01',0,40)", p + "R", p);
            // Parameters @p0 to @p4 are E1, E2, R, M and U. E1 and E2 are entries 1 and 2 of
            // receipt R, each with 5 of material M in unit U.
            TestDb.Run("INSERT INTO T_SP_INSTOCKENTRY (UID,FINTERID,FENTRYID,FDETAILID,FMATERIALID,FUNITID,FBASEUNITID,FREALQTY,FBASEREALQTY,FLOT,FAUXPROPID) VALUES (@p0,@p2,1,@p0,@p3,@p4,@p4,5,5,'',''),(@p1,@p2,2,@p1,@p3,@p4,@p4,5,5,'','')", p + "E1", p + "E2", p + "R", p + "M", p + "U");
            // The earlier return entry names E1 as its source line, so E1 has 5 minus returned
            // left; with returned = 3 that is 2. It has no head in T_SP_OUTSTOCK, so the tests'
            // queries, which join on the head, never count it.
            TestDb.Run("INSERT INTO T_SP_OUTSTOCKENTRY (UID,FINTERID,FDETAILID,FSRCDETAILID,FMATERIALID,FREALQTY,FBASEREALQTY) VALUES (@p0,@p0,@p0,@p1,@p2,@p3,@p3)", p + "O", p + "E1", p + "M", returned);
            // The scan is repointed at the receipt, so the return is posted against it as a source
            // bill.
            var scan = WmsRows.Scan(p);
            (scan["FSRCFORMID"], scan["FSRCBILLNO"]) = ("SP_INSTOCK", p + "R");
            return scan;
        }

        [Fact]
        public void A_simple_production_receipt_and_issue_move_the_barcode_in_and_out()
        {
            var p = WmsRows.Prefix("SimpleProduction");
            WmsRows.Flow(p, "SP_INSTOCK");
            WmsRows.Flow(p, "SP_OUTSTOCK");
            // The barcode starts at 0. After the receipt the test expects 5 in S1 and state 1, and
            // after the return both go back to 0, so the return must run after the receipt.
            WmsRows.Barcode(p, 0, 0);

            // The success text of these posts sits directly in the answer's data field.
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
            // The barcode starts with 5 in S1 and state 1. The pick is expected to leave 0 and
            // state 2, and the return to restore the starting 5 and 1.
            WmsRows.Barcode(p, 1, 5);

            var pick = WmsRows.Post(p, "SimpleProduction/SimplePickMtrl", WmsRows.Request(p, WmsRows.Scan(p)));
            // The pick answer nests its success text one level deeper, under data.data.
            Assert.Contains("简单生产领料成功", (string)pick["data"]["data"]);
            Assert.Equal((0m, 2), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            // Exactly one pick line is expected for the material: entry 1, drawn from stock p +
            // "S1", for the full 5.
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
            // The barcode holds 2 in S1, and only the SP_OUTSTOCK flow is set up.
            WmsRows.Barcode(p, 1, 2);
            // A request with no scans is refused with the empty-submission message.
            Assert.Equal("提交信息为空", (string)WmsRows.Post(p, "SimpleProduction/SimpleInStock", WmsRows.Request(p))["message"]);
            // The return is refused with a message containing the less-than-stock text, and the
            // stock check after it shows that nothing was taken from the 2.
            Assert.Contains("小于库存", (string)WmsRows.Post(p, "SimpleProduction/SimpleOutStock", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
            Assert.Equal(2m, WmsRows.Stock(p, "S1"));
        }

        [Fact]
        public void A_return_without_quantity_control_passes_over_a_receipt_line_already_returned()
        {
            var p = WmsRows.Prefix("SimpleProduction");
            // Both receipt lines took in 5; the first has been returned in full already.
            var scan = ReturnAgainstTwoReceiptLines(p, 5);

            // E1 is used up (5 - 5 = 0), so the only new return line must point at E2 and carry
            // all 5, which empties S1.
            Assert.Contains("简单生产退库成功", (string)WmsRows.Post(p, "SimpleProduction/SimpleOutStock", WmsRows.Request(p, scan))["data"]);
            var lines = TestDb.Run("SELECT E.FSRCDETAILID,E.FBASEREALQTY FROM T_SP_OUTSTOCKENTRY E JOIN T_SP_OUTSTOCK H ON H.FINTERID=E.FINTERID WHERE E.FMATERIALID=@p0", p + "M");
            Assert.Equal((1, p + "E2", 5m), (lines.Rows.Count, (string)lines.Rows[0][0], Convert.ToDecimal(lines.Rows[0][1])));
            Assert.Equal(0m, WmsRows.Stock(p, "S1"));
        }

        [Fact]
        public void A_return_larger_than_what_the_first_receipt_line_has_left_splits_over_both_lines()
        {
            var p = WmsRows.Prefix("SimpleProduction");
            // Both receipt lines took in 5; 3 of the first have been returned, so 2 are left on it.
            var scan = ReturnAgainstTwoReceiptLines(p, 3);

            Assert.Contains("简单生产退库成功", (string)WmsRows.Post(p, "SimpleProduction/SimpleOutStock", WmsRows.Request(p, scan))["data"]);
            // GROUP_CONCAT ordered by quantity yields one string. The expected E1/2,E2/3 shows the
            // 5 returned split into the 2 left on E1 and 3 taken from E2. CAST AS SIGNED drops the
            // decimals.
            var lines = TestDb.Run("SELECT GROUP_CONCAT(CONCAT(E.FSRCDETAILID,'/',CAST(E.FBASEREALQTY AS SIGNED)) ORDER BY E.FBASEREALQTY) FROM T_SP_OUTSTOCKENTRY E JOIN T_SP_OUTSTOCK H ON H.FINTERID=E.FINTERID WHERE E.FMATERIALID=@p0", p + "M");
            Assert.Equal(p + "E1/2," + p + "E2/3", (string)lines.Rows[0][0]);
        }

        [Fact]
        public void A_return_of_a_box_on_a_receipt_books_the_contents_sent_without_a_source_form()
        {
            var p = WmsRows.Prefix("SimpleProduction");
            // A returned quantity of 0 leaves 5 on both receipt lines.
            var box = ReturnAgainstTwoReceiptLines(p, 0);
            // Box barcode p + "X" holds 5 of the same material.
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FQTY,FSTOCKSTATUS,FCOMPANYID) VALUES (@p0,@p1,0,3,0,1,5,1,@p2)", p + "X", p + "M", p);
            var content = WmsRows.Scan(p);
            // The content scan is marked as inside the box and keeps its own default source
            // fields; only the box scan carries the receipt.
            content["FBOXBARCODE"] = p + "X";
            (box["FBARCODE"], box["FISBOX"], box["FBOXINFO"]) = (p + "X", 1, new[] { content });

            Assert.Contains("简单生产退库成功", (string)WmsRows.Post(p, "SimpleProduction/SimpleOutStock", WmsRows.Request(p, box))["data"]);
            var lines = TestDb.Run("SELECT GROUP_CONCAT(CONCAT(E.FSRCDETAILID,'/',CAST(E.FBASEREALQTY AS SIGNED))) FROM T_SP_OUTSTOCKENTRY E JOIN T_SP_OUTSTOCK H ON H.FINTERID=E.FINTERID WHERE E.FMATERIALID=@p0", p + "M");
            // The single expected line E1/5 shows the box's contents booked against the receipt's
            // first line. The 'as string' cast turns a missing result into null, so an empty
            // result fails the equality check.
            Assert.Equal((p + "E1/5", 0m), (lines.Rows[0][0] as string, WmsRows.Stock(p, "S1")));
        }

        [Fact]
        public void A_return_of_no_source_barcodes_with_a_null_or_empty_source_form_writes_each_once()
        {
            var p = WmsRows.Prefix("SimpleProduction");
            WmsRows.Flow(p, "SP_RETURNMTRL");
            WmsRows.Barcode(p, 2, 0);
            // A second barcode, B3, of the same material is added beside the one WmsRows.Barcode
            // made.
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FSTOCKSTATUS,FCOMPANYID) VALUES (@p0,@p1,0,2,0,0,2,@p2)", p + "B3", p + "M", p);
            var scan = WmsRows.Scan(p);
            // One scan has a null source form and scan3 is moved to B3. The test name covers both
            // a null and an empty source form.
            scan["FSRCFORMID"] = null;
            var scan3 = WmsRows.Scan(p, null, 2);
            scan3["FBARCODE"] = p + "B3";

            Assert.Contains("简单生产退料成功", (string)WmsRows.Post(p, "SimpleProduction/SimpleReturnMtrl", WmsRows.Request(p, scan, scan3))["data"]);
            var lines = TestDb.Run("SELECT COUNT(*), SUM(FACTUALQTY) FROM T_SP_RETURNMTRLENTRY WHERE FMATERIALID=@p0", p + "M");
            // Two lines with a total of 7 mean each scan was written once; a line written twice
            // would raise both the count and the sum.
            Assert.Equal((2, 7m), (Convert.ToInt32(lines.Rows[0][0]), Convert.ToDecimal(lines.Rows[0][1])));
        }

        [Fact]
        public void A_return_on_a_pick_bill_gives_each_department_its_own_barcodes_beside_a_no_source_one()
        {
            var p = WmsRows.Prefix("SimpleProduction");
            WmsRows.Flow(p, "SP_RETURNMTRL");
            WmsRows.Barcode(p, 2, 0);
            // This selection bill flows from SP_PICKMTRL to SP_RETURNMTRL under a fixed key, and
            // is inserted only once.
            TestDb.Run("INSERT INTO T_BOS_SELBILL (UID,FINTERID,FNAME,FNUMBER,FSOURCETRANTYPE,FDESTTRANTYPE,FSTATUS,FISUSE,FDELETED,FDEFAULT,FCANSYNERP,FCHECKERPSTOCK,FCOMPANYID,FISCONTROLQTY) SELECT @p0,@p0,'SP_RETURNMTRL',@p0,'SP_PICKMTRL','SP_RETURNMTRL',40,1,0,0,1,1,'',0 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILL WHERE FINTERID=@p0)", "J12FLOWSPPICKMTRLRETURNMTRL");
            TestDb.Run("INSERT INTO T_BOS_SELBILLENTRY (UID,FINTERID,FSOURCEID,FDESTID,FDEFAULT) SELECT @p0,@p0,'J12BTSP_PICKMTRL','J12BTSP_RETURNMTRL',1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILLENTRY WHERE FINTERID=@p0)", "J12FLOWSPPICKMTRLRETURNMTRL");
            // Pick bill p + "K" belongs to workshop p + "D" and has one line, K1, of 5 of material
            // M.
            TestDb.Run("INSERT INTO T_SP_PICKMTRL (UID,FINTERID,FBILLNO,FBILLTYPEID,FCOMPANYID,FDATE,FDELETED,FSTATUS,FWORKSHOPID) VALUES (@p0,@p0,@p0,'J12BTSP_PICKMTRL',@p1,'2031-03-01',0,40,@p2)", p + "K", p, p + "D");
            TestDb.Run("INSERT INTO T_SP_PICKMTRLENTRY (UID,FINTERID,FENTRYID,FDETAILID,FMATERIALID,FUNITID,FBASEUNITID,FACTUALQTY,FBASEUNITQTY,FLOT,FAUXPROPID) VALUES (@p0,@p1,1,@p0,@p2,@p3,@p3,5,5,'','')", p + "K1", p + "K", p + "M", p + "U");
            // Barcodes B2 and B3 of the same material are added, so each of the three scans can
            // carry its own barcode.
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FSTOCKSTATUS,FCOMPANYID) VALUES (@p0,@p2,0,2,0,0,2,@p3),(@p1,@p2,0,2,0,0,2,@p3)", p + "B2", p + "B3", p + "M", p);
            var scans = new[] { WmsRows.Scan(p, null, 3), WmsRows.Scan(p, null, 2), WmsRows.Scan(p, null, 1) };
            // The first two scans point at pick bill K. The second is then moved to barcode B3 and
            // department p + "D2", and the third goes to B2 with a null source form.
            for (int i = 0; i < 2; i++) { scans[i]["FSRCFORMID"] = "SP_PICKMTRL"; scans[i]["FSRCBILLNO"] = p + "K"; }
            (scans[1]["FBARCODE"], scans[1]["FDEPTID"], scans[2]["FBARCODE"], scans[2]["FSRCFORMID"]) = (p + "B3", p + "D2", p + "B2", null);

            Assert.Contains("简单生产退料成功", (string)WmsRows.Post(p, "SimpleProduction/SimpleReturnMtrl", WmsRows.Request(p, scans))["data"]);
            var lines = TestDb.Run("SELECT GROUP_CONCAT(CONCAT(H.FWORKSHOPID,'/',E.FSRCDETAILID,'/',CAST(E.FACTUALQTY AS SIGNED)) ORDER BY E.FACTUALQTY) FROM T_SP_RETURNMTRLENTRY E JOIN T_SP_RETURNMTRL H ON H.FINTERID=E.FINTERID WHERE E.FMATERIALID=@p0", p + "M");
            // Ordered by quantity: the source-less 1 is booked under workshop D with an empty
            // source line, the D2 scan of 2 gets D2 as its workshop, and the 3 stays on D. Both
            // sourced lines point at K1.
            Assert.Equal(p + "D//1," + p + "D2/" + p + "K1/2," + p + "D/" + p + "K1/3", (string)lines.Rows[0][0]);
        }
    }
}

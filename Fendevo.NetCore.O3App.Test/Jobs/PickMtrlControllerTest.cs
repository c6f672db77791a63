/*
 * Checks the production issue, return and feed endpoints through WmsRows. Each test seeds a
 * prefixed barcode and the bill flows it needs, posts scans, and reads stock in S1, the value
 * WmsRows.State returns, and the written entry tables. The order of posts matters, since each one
 * changes the stock and state the next one starts from. The last two tests also seed a work order
 * with BOM lines, so that scans carrying a source entry or a material can be checked to land on
 * their own line and change its picked quantity.
 */
using System;
using System.Data;
using System.Linq;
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
            // Issuing takes S1 from 5 to 0 and the state from 1 to 2. Returning the same scan
            // restores 5 and state 1, and each post writes one entry line for p+M.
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

            // A return of a barcode that was never issued is refused. The feed that follows then
            // takes the 5 units out just as an issue would.
            Assert.Contains("尚未生产领料出库", (string)WmsRows.Post(p, "PickMtrl/ReturnMtrlSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
            Assert.Contains("生产补料成功", (string)WmsRows.Post(p, "PickMtrl/FeedMtrlSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            Assert.Equal((0m, 2), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_PRD_FEEDMTRLENTRY WHERE FMATERIALID=@p0", p + "M").Rows.Count);
        }

        [Fact]
        public void A_lot_with_a_quote_sent_without_a_source_form_is_issued_returned_and_fed_as_typed()
        {
            var p = WmsRows.Prefix("PickMtrl");
            WmsRows.Flow(p, "PRD_PICKMTRL");
            WmsRows.Flow(p, "PRD_RETURNMTRL");
            WmsRows.Flow(p, "PRD_FEEDMTRL");
            WmsRows.Barcode(p, 1, 5);
            var scan = WmsRows.Scan(p);
            // The lot contains an apostrophe and the source form is cleared. All three bills must
            // still be written, and they must store the lot exactly as typed.
            scan["FLOT"] = "L'1";
            scan["FSRCFORMID"] = null;

            Assert.Contains("生产领料成功", (string)WmsRows.Post(p, "PickMtrl/PickMtrlSubmit", WmsRows.Request(p, scan))["data"]);
            Assert.Contains("生产退料成功", (string)WmsRows.Post(p, "PickMtrl/ReturnMtrlSubmit", WmsRows.Request(p, scan))["data"]);
            Assert.Contains("生产补料成功", (string)WmsRows.Post(p, "PickMtrl/FeedMtrlSubmit", WmsRows.Request(p, scan))["data"]);
            Assert.Equal("L'1", TestDb.Run("SELECT FLOT FROM T_PRD_RETURNMTRLENTRY WHERE FMATERIALID=@p0", p + "M").Rows[0][0]);
            Assert.Equal("L'1", TestDb.Run("SELECT FLOT FROM T_PRD_FEEDMTRLENTRY WHERE FMATERIALID=@p0", p + "M").Rows[0][0]);
        }

        [Fact]
        public void Barcodes_issued_returned_and_fed_against_two_lines_of_one_work_order_each_go_to_their_own_line()
        {
            var p = WmsRows.Prefix("PickMtrl");
            WmsRows.Barcode(p, 1, 10);
            // Copies barcode p+B, column by column, into p+B2. S1 then holds 10 in total, as the
            // stock after the return shows.
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FQTY,FBASEQTY,FBARCODESTATUS,FSTOCKSTATUS,FUNITID,FBASEUNITID,FCOMPANYID,FSTOCKID,FSTOCKLOCID,FSTOCKSTATUSID,FOWNERTYPEID,FOWNERID,FKEEPERTYPEID,FKEEPERID) SELECT CONCAT(FBARCODE,'2'),FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FQTY,FBASEQTY,FBARCODESTATUS,FSTOCKSTATUS,FUNITID,FBASEUNITID,FCOMPANYID,FSTOCKID,FSTOCKLOCID,FSTOCKSTATUSID,FOWNERTYPEID,FOWNERID,FKEEPERTYPEID,FKEEPERID FROM T_BD_BARCODERS WHERE FBARCODE=@p0", p + "B");
            foreach (var tranType in new[] { "PICK", "RETURN", "FEED" })
            {
                // The flow from PRD_MO to each bill type and its link from bill type J12MOBT are
                // inserted only when missing. These keys carry no prefix, so every run reuses them
                // without duplicate-key errors.
                TestDb.Run("INSERT INTO T_BOS_SELBILL (UID,FINTERID,FNAME,FNUMBER,FSOURCETRANTYPE,FDESTTRANTYPE,FSTATUS,FISUSE,FDELETED,FDEFAULT,FCANSYNERP,FCHECKERPSTOCK,FCOMPANYID) SELECT @p0,@p0,@p1,@p0,'PRD_MO',@p1,40,1,0,0,1,1,'' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILL WHERE FINTERID=@p0)", "J12MOFLOW" + tranType, "PRD_" + tranType + "MTRL");
                TestDb.Run("INSERT INTO T_BOS_SELBILLENTRY (UID,FINTERID,FSOURCEID,FDESTID,FDEFAULT) SELECT @p0,@p0,'J12MOBT',@p1,1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILLENTRY WHERE FINTERID=@p0)", "J12MOFLOW" + tranType, "J12BTMO" + tranType);
            }
            // A random multiple of 10 gives fresh detail ids line+1 and line+2, for example
            // 1234561 and 1234562. Each BOM's FMOENTRYID points at its own work-order line.
            var line = new Random().Next(100000, 900000) * 10;
            TestDb.Run("INSERT INTO T_PRD_MO (UID,FINTERID,FBILLNO,FBILLTYPE,FCOMPANYID,FSTATUS,FDELETED) VALUES (@p0,@p0,@p0,'J12MOBT',@p1,40,0)", p + "MO", p);
            for (var entry = 1; entry <= 2; entry++)
            {
                TestDb.Run("INSERT INTO T_PRD_MOENTRY (UID,FINTERID,FENTRYID,FDETAILID,FWORKSHOPID,FBSTATUS,FMATERIALID) VALUES (@p0,@p1,@p2,@p3,@p4,'3',@p5)", p + "E" + entry, p + "MO", entry, line + entry, p + "D", p + "M");
                TestDb.Run("INSERT INTO T_PRD_PPBOM (UID,FINTERID,FBILLNO,FMOENTRYID,FWORKSHOPID) VALUES (@p0,@p0,@p0,@p1,@p2)", p + "PB" + entry, line + entry, p + "D");
                // Each BOM line must have 10, with nothing picked yet.
                TestDb.Run("INSERT INTO T_PRD_PPBOMENTRY (UID,FINTERID,FENTRYID,FDETAILID,FMATERIALID,FAUXPROPID,FCOMMONUNITID,FBASEUNITID,FLOT,FMUSTQTY,FBASEQTY,FPICKEDQTY,FPICKEDBASEQTY) VALUES (@p0,@p1,1,@p0,@p2,'',@p3,@p3,'',10,10,0,0)", p + "PE" + entry, p + "PB" + entry, p + "M", p + "U");
            }
            var scans = new[] { 1, 2 }.Select(entry =>
            {
                var scan = WmsRows.Scan(p);
                // Scan 1 carries p+B against work-order entry 1, and scan 2 carries p+B2 against
                // entry 2.
                scan["FBARCODE"] = entry == 1 ? p + "B" : p + "B2";
                scan["FSRCFORMID"] = "PRD_MO";
                scan["FSRCBILLNO"] = p + "MO";
                scan["FSRCENTRYID"] = entry;
                return scan;
            }).ToArray();
            // lines renders each written row as source entry and base quantity, for example
            // "1:5,2:5". picked lists the BOM lines' FPICKEDBASEQTY in FDETAILID order.
            Func<string, string> lines = table => string.Join(",", TestDb.Run("SELECT FSRCENTRYID, FBASEUNITQTY FROM " + table + " WHERE FMATERIALID=@p0 ORDER BY FSRCENTRYID", p + "M").Rows.Cast<DataRow>().Select(r => r[0] + ":" + Convert.ToInt32(r[1])));
            Func<string> picked = () => string.Join(",", TestDb.Run("SELECT FPICKEDBASEQTY FROM T_PRD_PPBOMENTRY WHERE FMATERIALID=@p0 ORDER BY FDETAILID", p + "M").Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])));

            // The issue puts 5 on each line's picked quantity and takes S1 from 10 to 0. The
            // return reverses both, and the feed again writes one line per entry.
            Assert.Contains("生产领料成功", (string)WmsRows.Post(p, "PickMtrl/PickMtrlSubmit", WmsRows.Request(p, scans))["data"]);
            Assert.Equal("1:5,2:5", lines("T_PRD_PICKMTRLENTRY"));
            Assert.Equal((0m, "5,5"), (WmsRows.Stock(p, "S1"), picked()));

            Assert.Contains("生产退料成功", (string)WmsRows.Post(p, "PickMtrl/ReturnMtrlSubmit", WmsRows.Request(p, scans))["data"]);
            Assert.Equal("1:5,2:5", lines("T_PRD_RETURNMTRLENTRY"));
            Assert.Equal((10m, "0,0"), (WmsRows.Stock(p, "S1"), picked()));

            Assert.Contains("生产补料成功", (string)WmsRows.Post(p, "PickMtrl/FeedMtrlSubmit", WmsRows.Request(p, scans))["data"]);
            Assert.Equal("1:5,2:5", lines("T_PRD_FEEDMTRLENTRY"));
            Assert.Equal(0m, WmsRows.Stock(p, "S1"));
        }

        [Fact]
        public void Barcodes_of_two_materials_returned_and_fed_against_one_work_order_line_each_go_to_their_own_material()
        {
            var p = WmsRows.Prefix("PickMtrl");
            WmsRows.Barcode(p, 2, 0);
            // Copies material p+M as p+N and gives the copied barcode p+B2 to p+N, so that two
            // materials share one work-order line.
            TestDb.Run("INSERT INTO T_BD_MATERIAL (FINTERID,FNUMBER,FNAME,FSTOREUNITID,FBASEUNITID,FISBATCHMANAGE,FISKFPERIOD,FISSECUNIT,FSTATUS,FDELETED,FERPCLSID,FSUITE,FCOMPANYID) SELECT @p1,@p1,FNAME,FSTOREUNITID,FBASEUNITID,FISBATCHMANAGE,FISKFPERIOD,FISSECUNIT,FSTATUS,FDELETED,FERPCLSID,FSUITE,FCOMPANYID FROM T_BD_MATERIAL WHERE FINTERID=@p0", p + "M", p + "N");
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FQTY,FBASEQTY,FBARCODESTATUS,FSTOCKSTATUS,FUNITID,FBASEUNITID,FCOMPANYID,FSTOCKID,FSTOCKLOCID,FSTOCKSTATUSID,FOWNERTYPEID,FOWNERID,FKEEPERTYPEID,FKEEPERID) SELECT @p1,@p2,FDELETED,FBARTYPE,FINBOX,FISBOX,FQTY,FBASEQTY,FBARCODESTATUS,FSTOCKSTATUS,FUNITID,FBASEUNITID,FCOMPANYID,FSTOCKID,FSTOCKLOCID,FSTOCKSTATUSID,FOWNERTYPEID,FOWNERID,FKEEPERTYPEID,FKEEPERID FROM T_BD_BARCODERS WHERE FBARCODE=@p0", p + "B", p + "B2", p + "N");
            foreach (var tranType in new[] { "RETURN", "FEED" })
            {
                TestDb.Run("INSERT INTO T_BOS_SELBILL (UID,FINTERID,FNAME,FNUMBER,FSOURCETRANTYPE,FDESTTRANTYPE,FSTATUS,FISUSE,FDELETED,FDEFAULT,FCANSYNERP,FCHECKERPSTOCK,FCOMPANYID) SELECT @p0,@p0,@p1,@p0,'PRD_MO',@p1,40,1,0,0,1,1,'' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILL WHERE FINTERID=@p0)", "J12MOFLOW" + tranType, "PRD_" + tranType + "MTRL");
                TestDb.Run("INSERT INTO T_BOS_SELBILLENTRY (UID,FINTERID,FSOURCEID,FDESTID,FDEFAULT) SELECT @p0,@p0,'J12MOBT',@p1,1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILLENTRY WHERE FINTERID=@p0)", "J12MOFLOW" + tranType, "J12BTMO" + tranType);
            }
            var line = new Random().Next(100000, 900000) * 10;
            TestDb.Run("INSERT INTO T_PRD_MO (UID,FINTERID,FBILLNO,FBILLTYPE,FCOMPANYID,FSTATUS,FDELETED) VALUES (@p0,@p0,@p0,'J12MOBT',@p1,40,0)", p + "MO", p);
            TestDb.Run("INSERT INTO T_PRD_MOENTRY (UID,FINTERID,FENTRYID,FDETAILID,FWORKSHOPID,FBSTATUS,FMATERIALID) VALUES (@p0,@p1,1,@p2,@p3,'3',@p4)", p + "E1", p + "MO", line + 1, p + "D", p + "M");
            TestDb.Run("INSERT INTO T_PRD_PPBOM (UID,FINTERID,FBILLNO,FMOENTRYID,FWORKSHOPID) VALUES (@p0,@p0,@p0,@p1,@p2)", p + "PB", line + 1, p + "D");
            // Both BOM lines start with 5 of 10 picked, which gives the return something to
            // subtract.
            TestDb.Run("INSERT INTO T_PRD_PPBOMENTRY (UID,FINTERID,FENTRYID,FDETAILID,FMATERIALID,FAUXPROPID,FCOMMONUNITID,FBASEUNITID,FLOT,FMUSTQTY,FBASEQTY,FPICKEDQTY,FPICKEDBASEQTY) VALUES (@p0,@p2,1,@p0,@p3,'',@p5,@p5,'',10,10,5,5),(@p1,@p2,2,@p1,@p4,'',@p5,@p5,'',10,10,5,5)", p + "PE1", p + "PE2", p + "PB", p + "M", p + "N", p + "U");
            var scans = new[] { "M", "N" }.Select(m =>
            {
                var scan = WmsRows.Scan(p);
                scan["FBARCODE"] = m == "M" ? p + "B" : p + "B2";
                // Both scans name work-order entry 1; they differ only in barcode and material.
                scan["FMATERIALID"] = scan["FITEMNUMBER"] = p + m;
                scan["FSRCFORMID"] = "PRD_MO";
                scan["FSRCBILLNO"] = p + "MO";
                scan["FSRCENTRYID"] = 1;
                return scan;
            }).ToArray();
            Func<string> picked = () => string.Join(",", TestDb.Run("SELECT FPICKEDBASEQTY FROM T_PRD_PPBOMENTRY WHERE FINTERID=@p0 ORDER BY FENTRYID", p + "PB").Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])));

            // The return takes each material's line from 5 to 0 and the feed brings each back to
            // 5, so each scan changed only its own material's line.
            Assert.Contains("生产退料成功", (string)WmsRows.Post(p, "PickMtrl/ReturnMtrlSubmit", WmsRows.Request(p, scans))["data"]);
            Assert.Equal("0,0", picked());
            Assert.Contains("生产补料成功", (string)WmsRows.Post(p, "PickMtrl/FeedMtrlSubmit", WmsRows.Request(p, scans))["data"]);
            Assert.Equal("5,5", picked());
        }
    }
}

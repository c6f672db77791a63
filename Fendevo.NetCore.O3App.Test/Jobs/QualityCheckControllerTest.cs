/*
 * Drives the quality-check endpoints through an HTTP client logged in as the J10QC user, then
 * checks their effects directly in the database. xUnit builds a new instance for every fact, so
 * the constructor re-seeds a fixed world before each one. That world has two quality bills of one
 * company and type, one item with one reading on the first bill, a flow card with its order line
 * and a serial barcode, and two processes. It also has a pair of bill templates, wired so that the
 * FPROCNO field of one opens a lookup on the other. Every seeded key starts with J10QC, so the
 * LIKE 'J10QC%' deletes clear only this class's rows.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>MES/QualityCheckController (api/QualityCheck): quality bills, their saving and completion, and the lookup window.</summary>
    public class QualityCheckControllerTest
    {
        /// <summary>
        /// Login used both for TestDb.User and ProgramHost.Client; the completion fact expects this
        /// name back as FCHECKERID.
        /// </summary>
        private const string User = "J10QCUSER";

        /// <summary>
        /// Runs before every fact; each insert follows a delete of the same keys, so rows left by
        /// an earlier or aborted run cannot clash on duplicate keys.
        /// </summary>
        public QualityCheckControllerTest()
        {
            TestDb.User(User);
            // The head and all of its child tables are cleared together, so no item, reading, bad,
            // scrap or second-entry row from an earlier save survives under a J10QC key.
            foreach (var t in new[] { "T_SFC_QUALITY", "T_SFC_QUALITY_ENTRY", "T_SFC_QUALITY_ENTRY_ENTRY", "T_SFC_QUALITY_BADNESS", "T_SFC_QUALITY_DESTROY", "T_SFC_QUALITY_ENTRY2" })
            {
                TestDb.Run("DELETE FROM " + t + " WHERE FINTERID LIKE 'J10QC%'");
            }
            // Both bills share company, FLAUTYPE '3' and source line J10QCFCE but differ in C_YMD;
            // only J10QC1 falls on or after the search start used below, so the search returns it
            // alone.
            TestDb.Run(@"INSERT INTO T_SFC_QUALITY (FINTERID,FBILLNO,FSRCDETAILID,FMQTY,FLAUTYPE,FSTATUS,FCOMPANYID,C_YMD) VALUES
                ('J10QC1','J10QC-1','J10QCFCE',10,'3',20,'J10QCORG','2026-05-02'),('J10QC2','J10QC-2','J10QCFCE',5,'3',20,'J10QCORG','2026-04-01')");
            // The item starts with an empty FQCVALUE; the save fact writes a reading into it.
            TestDb.Run("INSERT INTO T_SFC_QUALITY_ENTRY (FINTERID,FDETAILID,FENTRYID,FQCVALUE) VALUES ('J10QC1','J10QC1E',1,'')");
            // The reading is tied to its item through FBODYID = J10QC1E, and the save fact expects
            // that link to survive a save whose payload omits it.
            TestDb.Run("INSERT INTO T_SFC_QUALITY_ENTRY_ENTRY (FINTERID,FDETAILID,FBODYID,FENTRYID,FQCRESULT) VALUES ('J10QC1','J10QC1EE','J10QC1E',1,'1')");
            // PatrolInsDelay is set to 4; the search reply is expected to carry it back as
            // delayday.
            HostHttp.Parameter("SYS_PARAMETERS", "PatrolInsDelay", "4");
            TestDb.Run("DELETE FROM T_SFC_FLOWCARD WHERE FINTERID='J10QCFC'");
            // The flow card links the bills' source line J10QCFCE, through its entry, to order
            // line J10QCMOE and unit J10QCU; completion is expected to reach order number J10QC-MO
            // this way.
            TestDb.Run("INSERT INTO T_SFC_FLOWCARD (FINTERID,FBILLNO,FCOMPANYID,FUNITID,FMODETAILID) VALUES ('J10QCFC','J10QC-FC','J10QCORG','J10QCU','J10QCMOE')");
            TestDb.Run("DELETE FROM T_PRD_MOENTRY WHERE FDETAILID='J10QCMOE'");
            TestDb.Run("INSERT INTO T_PRD_MOENTRY (FDETAILID,FBASEUNITID) VALUES ('J10QCMOE','J10QCU')");
            TestDb.Run("DELETE FROM T_SFC_FLOWCARDENTRY WHERE FINTERID='J10QCFC'");
            // FUNITCONVERT '1' keeps quantities unchanged between the card line and the order's
            // base unit.
            TestDb.Run("INSERT INTO T_SFC_FLOWCARDENTRY (FINTERID,FDETAILID,FMOBILLNO,FPRODUCTID,FUNITCONVERT) VALUES ('J10QCFC','J10QCFCE','J10QC-MO','J10QCMAT','1')");
            TestDb.Run("DELETE FROM T_SFC_BARCODESN WHERE FSNCODE='J10QCSN'");
            // The serial barcode starts at quality status 0, and completion is expected to move it
            // to 1 because a bad line names it.
            TestDb.Run("INSERT INTO T_SFC_BARCODESN (FSNCODE,FQUALITYSTATUS) VALUES ('J10QCSN',0)");
            // No WIP barcodes exist for the card beforehand, so the Single() lookups after
            // completion can only find rows that the call itself made.
            TestDb.Run("DELETE FROM T_SFC_BARCODEWIP WHERE FFLOWCARDID='J10QCFC'");
            TestDb.Run("DELETE FROM T_SFC_PROCESS WHERE FINTERID LIKE 'J10QC%'");
            TestDb.Run("INSERT INTO T_SFC_PROCESS (FINTERID,FNUMBER,FNAME) VALUES ('J10QCP1','J10QC-OP10','turn'),('J10QCP2','J10QC-OP20','grind')");
            // the bill program J10QC looks FPROCNO up in the program J10QC_PROC
            TestDb.Run("DELETE FROM SYS_BILLTEMPLATE WHERE FINTERID LIKE 'J10QCBT%'");
            // J10QC is the template the lookup fact opens; J10QC_PROC is the template its FPROCNO
            // field points at.
            TestDb.Run("INSERT INTO SYS_BILLTEMPLATE (FINTERID,FNUMBER) VALUES ('J10QCBT1','J10QC'),('J10QCBT2','J10QC_PROC')");
            TestDb.Run("DELETE FROM SYS_BILLTEMPLATEENTRY WHERE FINTERID LIKE 'J10QCBT%'");
            // FSQL lists only the J10QC processes (the doubled quotes escape the SQL literal), and
            // FORDERKEY sorts them by FNUMBER, which yields OP10 before OP20 in the lookup fact.
            TestDb.Run("INSERT INTO SYS_BILLTEMPLATEENTRY (FINTERID,FDETAILID,FSTYPE,FSQL,FORDERKEY) VALUES ('J10QCBT2','J10QCBTE',2,'SELECT FINTERID,FNUMBER,FNAME FROM T_SFC_PROCESS WHERE FINTERID LIKE ''J10QC%''','FNUMBER')");
            TestDb.Run("DELETE FROM SYS_BILLTEMPLATEENTRY2 WHERE FINTERID LIKE 'J10QCBT%'");
            // FWINSETVAR holds semicolon-separated bill-field=lookup-column pairs; the lookup fact
            // expects the second pair, FPROCNO=FNUMBER, back as setvalue[1].
            TestDb.Run(@"INSERT INTO SYS_BILLTEMPLATEENTRY2 (FINTERID,FBODYID,FSHOWINDEX,FISVISIBLE,FLOOKUPCTLTYPE,FFIELDNAMEAS,FHEADCAPTION,FLOOKUPCLASSID,FWINSETVAR) VALUES
                ('J10QCBT1','',1,1,3,'FPROCNO','process','J10QC_PROC','FPROCESSID=FINTERID;FPROCNO=FNUMBER'),('J10QCBT2','J10QCBTE',1,1,0,'FNUMBER','code','','')");
        }

        [Fact]
        public void Bills_are_searched_read_saved_and_completed()
        {
            var client = ProgramHost.Client(User);
            // Filters by company, type '3' and a start time that excludes the earlier J10QC2 bill.
            var found = HostHttp.Post(client, "QualityCheck/SearchQualityBill", new { FCOMPANYID = "J10QCORG", FLAUTYPE = "3", FSTARTTIME = "2026-05-01" })["data"];
            Assert.Equal("J10QC-1", (string)Assert.Single(found["qualitydata"])["fbillno"]);
            Assert.Equal(4m, (decimal)found["delayday"]);

            // The reply's data is an array; its first element nests items under entrys and their
            // readings under entryandentrys.
            var bill = HostHttp.Post(client, "QualityCheck/GetQualityBill", new { FINTERID = "J10QC1" })["data"][0];
            Assert.Equal("4", (string)Assert.Single(bill["entrys"])["entryandentrys"][0]["fcolor"]);

            // The payload changes the reading's result and sets FGOODQTY to 7. It adds two bad
            // lines, one on serial J10QCSN and one with an empty barcode, and one scrap line with
            // an empty barcode; completion reuses the same object.
            var save = new
            {
                FINTERID = "J10QC1", FBILLNO = "J10QC-1", FSRCDETAILID = "J10QCFCE", FMQTY = 10, FGOODQTY = 7, FLAUTYPE = "3", FSTATUS = 20, FCOMPANYID = "J10QCORG",
                ENTRYS = new[] { new { FINTERID = "J10QC1", FDETAILID = "J10QC1E", FENTRYID = 1, FQCVALUE = "3.2", ENTRYANDENTRYS = new[] { new { FENTRYID = 1, FQCVALUE = "3.2", FQCRESULT = "2" } } } },
                BADBARCODES = new[] { new { FINTERID = "J10QC1", FENTRYID = 1, FBARCODE = "J10QCSN", FQTY = 2 }, new { FINTERID = "J10QC1", FENTRYID = 2, FBARCODE = "", FQTY = 1 } },
                DESTROYBARCODES = new[] { new { FINTERID = "J10QC1", FENTRYID = 1, FBARCODE = "", FQTY = 2 } }
            };
            Assert.True((bool)HostHttp.Post(client, "QualityCheck/SaveQualityBill", save)["data"]);
            Assert.Equal(7m, Convert.ToDecimal(TestDb.Run("SELECT FGOODQTY FROM T_SFC_QUALITY WHERE FINTERID='J10QC1'").Rows[0][0]));
            // The payload's reading carries no FBODYID, so this checks that the save kept the link
            // to item J10QC1E.
            Assert.Equal("J10QC1E", TestDb.Run("SELECT FBODYID FROM T_SFC_QUALITY_ENTRY_ENTRY WHERE FINTERID='J10QC1'").Rows[0][0]);

            // Completion is posted with the very payload just saved.
            Assert.True((bool)HostHttp.Post(client, "QualityCheck/QualityBillInspectionCompleted", save)["data"]);
            var head = TestDb.Run("SELECT FQCSTATE,FSTATUS,FCHECKERID FROM T_SFC_QUALITY WHERE FINTERID='J10QC1'").Rows[0];
            // Packing the three expected head values into arrays checks all of them in one
            // assertion: FQCSTATE "3" as text, FSTATUS 40, and the calling user as checker.
            Assert.Equal(new object[] { "3", 40, User }, new object[] { head[0], Convert.ToInt32(head[1]), head[2] });
            Assert.Equal(1, Convert.ToInt32(TestDb.Run("SELECT FQUALITYSTATUS FROM T_SFC_BARCODESN WHERE FSNCODE='J10QCSN'").Rows[0][0]));
            // the bad line without a barcode gets a new work-in-process barcode, written back to the line
            var wip = TestDb.Run("SELECT FWIPCODE,FQTY,FMOBILLNO FROM T_SFC_BARCODEWIP WHERE FFLOWCARDID='J10QCFC' AND FQUALITYSTATUS='1'").Rows.Cast<System.Data.DataRow>().Single();
            // The new WIP barcode carries the order number found through the flow card.
            Assert.Equal("J10QC-MO", wip[2]);
            // Exactly one bad row of the bill now holds the generated WIP code, which shows it was
            // written back to the line.
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_SFC_QUALITY_BADNESS WHERE FINTERID='J10QC1' AND FBARCODE=@p0", wip[0]).Rows.Count);
            // the scrapped line without a barcode gets a stock barcode of its own quantity
            Assert.Equal(2m, Convert.ToDecimal(TestDb.Run("SELECT B.FQTY FROM T_BD_BARCODERS B JOIN T_SFC_BARCODEWIP W ON W.FWIPCODE=B.FBARCODE WHERE W.FFLOWCARDID='J10QCFC' AND W.FWIPSTATUS=4").Rows.Cast<System.Data.DataRow>().Single()[0]));
        }

        [Fact]
        public void Lookup_window_maps_and_filters_and_refuses_unknown_fields()
        {
            var client = ProgramHost.Client(User);
            // An empty filterValue returns every row of the J10QC_PROC query, in FORDERKEY order.
            var all = HostHttp.Post(client, "QualityCheck/OpenWin", new { PrgKey = "J10QC", openWinNumber = "FPROCNO", filterValue = "" })["data"];
            Assert.Equal(new[] { "J10QC-OP10", "J10QC-OP20" }, all["table"].Select(r => (string)r["fnumber"]));
            // setvalue lists the FWINSETVAR pairs in order, so index 1 is the FPROCNO=FNUMBER
            // pair.
            Assert.Equal("FPROCNO", (string)all["setvalue"][1]["billobject"]);
            // Filtering by a process number leaves just that process.
            var one = HostHttp.Post(client, "QualityCheck/OpenWin", new { PrgKey = "J10QC", openWinNumber = "FPROCNO", filterValue = "J10QC-OP20" })["data"];
            Assert.Equal("grind", (string)Assert.Single(one["table"])["fname"]);
            // A field with no template row under J10QC gets this message instead of a table.
            Assert.Equal("开窗参数不存在", (string)HostHttp.Post(client, "QualityCheck/OpenWin", new { PrgKey = "J10QC", openWinNumber = "FNONE", filterValue = "" })["message"]);
        }

        [Fact]
        public void A_bill_of_twelve_items_with_twelve_readings_each_is_saved_whole()
        {
            var client = ProgramHost.Client(User);
            // Builds 12 items with 12 readings each, 144 readings in all. Each value is
            // item.reading, for example item 2 reading 12 gives "2.12", so every value is distinct
            // and names its parent item.
            var entries = Enumerable.Range(1, 12).Select(e => new
            {
                FINTERID = "J10QC1", FDETAILID = "J10QC1E" + e, FENTRYID = e, FQCMETHOD = "m" + e,
                ENTRYANDENTRYS = Enumerable.Range(1, 12).Select(r => new { FENTRYID = r, FQCVALUE = e + "." + r }).ToArray()
            }).ToArray();
            // The head carries no source line and no bad or scrap lists.
            var save = new { FINTERID = "J10QC1", FBILLNO = "J10QC-1", FMQTY = 10, FLAUTYPE = "3", FSTATUS = 20, FCOMPANYID = "J10QCORG", ENTRYS = entries };
            var saved = HostHttp.Post(client, "QualityCheck/SaveQualityBill", save);
            // The server's message is passed as the failure text, so a failed save shows its
            // reason.
            Assert.True((bool)saved["success"], (string)saved["message"]);
            // FQCMETHOD m12 marks the twelfth item, whose detail id must be J10QC1E12.
            Assert.Equal("J10QC1E12", TestDb.Run("SELECT FDETAILID FROM T_SFC_QUALITY_ENTRY WHERE FINTERID='J10QC1' AND FQCMETHOD='m12'").Rows[0][0]);
            // Value 2.12 belongs to item 2, so its FBODYID must be J10QC1E2; this checks that each
            // reading is linked to its own item rather than to the first or the last.
            Assert.Equal("J10QC1E2", TestDb.Run("SELECT FBODYID FROM T_SFC_QUALITY_ENTRY_ENTRY WHERE FINTERID='J10QC1' AND FQCVALUE='2.12'").Rows[0][0]);
            // 12 × 12 = 144 distinct values means no reading was dropped or merged during the
            // save.
            Assert.Equal(144, Convert.ToInt32(TestDb.Run("SELECT COUNT(DISTINCT FQCVALUE) FROM T_SFC_QUALITY_ENTRY_ENTRY WHERE FINTERID='J10QC1'").Rows[0][0]));
        }
    }
}

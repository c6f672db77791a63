/*
 * Drives the shop-floor reporting flow over HTTP: signing employees and equipment on, starting a
 * flow card step on a resource, reporting good and bad quantities and material use, changing state
 * and closing the step, plus batch and web variants. Shop seeds a complete small scenario for one
 * key, and Resource builds the JSON fragment for the same key. Tests call Shop first and then post
 * bodies built from that key. Most tests chain SubmitEmployee and ProcessStart before the call
 * under test, because the later calls need the report id that ProcessStart returns. Assertions
 * read both the JSON answer and database rows.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class ReportProduceControllerTest
    {
        /// <summary>
        /// Passed to TestDb.User in Shop and to every ProgramHost.Client call, so seeding and
        /// requests run as one user.
        /// </summary>
        private const string User = "RPCCTL_USER";

        /// <summary>
        /// Sends the raw JSON string unchanged, so tests control the exact field names and types.
        /// PostAsync does not throw on an error status, so failures come back as parsed bodies; a
        /// body that is not a JSON object makes JObject.Parse throw.
        /// </summary>
        private static JObject Post(string path, string json)
        {
            var answer = ProgramHost.Client(User).PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(answer.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// A resource (and its idle work state, held by the phone as SubmitResouces leaves it), an employee in a team (roster), a shift, and a flow card of
        /// one step (code key-10, 100 planned) whose reporting resource is the given one.
        /// </summary>
        private static void Shop(string key, string stepResource)
        {
            // All rows below are keyed by the given key plus a suffix (R, E, T, S, FC, FCD, MO,
            // MOD), each deleted before insert, so several tests can use Shop side by side without
            // clashing.
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_ENG_RESOURCE WHERE FINTERID=@p0", key + "R");
            TestDb.Run("INSERT INTO T_ENG_RESOURCE (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,FISREPAIR,FSTANDPRO) VALUES (@p0,@p0,'press',40,0,0,10)", key + "R");
            TestDb.Run("DELETE FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID=@p0", key + "R");
            // The state row holds key+"PHONE", the same phoneID that Resource sends, so the
            // caller's phone already holds the resource.
            TestDb.Run("INSERT INTO T_SFC_RESOURCEWORKSTATE (FINTERID,FSTATUSTIME,FREPORTQTY,FCOMPUTERID) VALUES (@p0,NOW(),0,@p1)", key + "R", key + "PHONE");
            TestDb.Run("DELETE FROM T_SFC_RESOURCEWORKEMP WHERE FRESOURCEID=@p0", key + "R");
            TestDb.Run("DELETE FROM T_HR_EMPINFO WHERE FINTERID=@p0", key + "E");
            TestDb.Run("INSERT INTO T_HR_EMPINFO (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,C_YMD) VALUES (@p0,@p0,'worker',40,0,NOW())", key + "E");
            TestDb.Run("DELETE FROM T_PRD_SHIFTGROUP WHERE FINTERID=@p0", key + "T");
            TestDb.Run("INSERT INTO T_PRD_SHIFTGROUP (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,C_YMD) VALUES (@p0,@p0,'team',40,0,NOW())", key + "T");
            TestDb.Run("DELETE FROM T_PRD_SHIFTGROUPENTRY WHERE FINTERID=@p0", key + "T");
            // Roster link of the employee to team key+"T"; SubmitEmployee is expected to take the
            // team from here.
            TestDb.Run("INSERT INTO T_PRD_SHIFTGROUPENTRY (FINTERID,FEMPID) VALUES (@p0,@p1)", key + "T", key + "E");
            TestDb.Run("DELETE FROM T_ENG_SHIFTSLICE WHERE FINTERID=@p0", key + "S");
            // The slice is inserted without FBEGTIME or FENDTIME; a test that needs the call time
            // inside the shift sets them itself.
            TestDb.Run("INSERT INTO T_ENG_SHIFTSLICE (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,C_YMD) VALUES (@p0,@p0,'day',40,0,NOW())", key + "S");
            TestDb.Run("DELETE FROM T_SFC_FLOWCARD WHERE FINTERID=@p0", key + "FC");
            // The flow card plans 100; the MO entry below also carries 100, and ProcessStart is
            // expected to start with this amount.
            TestDb.Run("INSERT INTO T_SFC_FLOWCARD (FINTERID,FBILLNO,FMOID,FMODETAILID,FMOBILLNO,FAUXQTY,FSTATUS,FFLOWCLOSE) VALUES (@p0,@p0,@p1,@p2,@p1,100,40,0)", key + "FC", key + "MO", key + "MOD");
            TestDb.Run("DELETE FROM T_PRD_MOENTRY WHERE FDETAILID=@p0", key + "MOD");
            TestDb.Run("INSERT INTO T_PRD_MOENTRY (FINTERID,FDETAILID,FENTRYID,FQTY,FBSTATUS) VALUES (@p0,@p1,1,100,4)", key + "MO", key + "MOD");
            TestDb.Run("DELETE FROM T_SFC_FLOWCARDENTRY WHERE FINTERID=@p0", key + "FC");
            // One step with process number '10' and FCODE key+"-10". That code is the barcode
            // every ProcessStart below scans.
            TestDb.Run("INSERT INTO T_SFC_FLOWCARDENTRY (FINTERID,FDETAILID,FENTRYID,FPROCESSSEQ,FCODE,FAUXQTY,FTOTALFINISHQTY,FQUAQTY,FPROCESSSTATUS,FCLOSED,FHANGUP,FSTARTMODE,FREPORTMODE,FISREPORT,FISCONTROLPLANQTY)"
                       + " VALUES (@p0,@p1,1,'10',@p2,100,0,0,0,0,0,1,1,1,0)", key + "FC", key + "FCD", key + "-10");
            TestDb.Run("DELETE FROM T_SFC_FLOWCARDENTRY3 WHERE FBODYID=@p0", key + "FCD");
            // FTYPEID 2 with FWORKRESOURCEID names the step's reporting resource. Passing a key
            // other than the shop's own resource makes ProcessStart refuse, as the mismatch test
            // shows.
            TestDb.Run("INSERT INTO T_SFC_FLOWCARDENTRY3 (FBODYID,FTYPEID,FWORKRESOURCEID) VALUES (@p0,2,@p1)", key + "FCD", stepResource);
            // Waits for this call to finish, so the first request of the test runs only after the
            // reload.
            ProgramHost.Client(User).GetStringAsync("ReportInfoLoad/ReLoadReportSystemParam").Wait();
        }

        private static string Resource(string key)
        {
            // Returns fields without braces, so callers wrap it in "{" and append more fields. For
            // key "RPCCTL_B" it gives phoneID RPCCTL_BPHONE, resource RPCCTL_BR, team RPCCTL_BT
            // and shift RPCCTL_BS.
            return "\"phoneID\":\"" + key + "PHONE\",\"resource\":\"" + key + "R\",\"team\":\"" + key + "T\",\"shift\":\"" + key + "S\"";
        }

        [Fact]
        public void SubmitEmployee_signs_an_employee_on_once_in_the_team_and_shift_of_the_roster()
        {
            Shop("RPCCTL_A", "RPCCTL_AR");
            // A slice from 00:00:00 to 23:59:59 covers the call time on any run, so the shift
            // lookup cannot miss.
            TestDb.Run("UPDATE T_ENG_SHIFTSLICE SET FBEGTIME='00:00:00', FENDTIME='23:59:59' WHERE FINTERID='RPCCTL_AS'");
            // The body has no team or shift, so teamNO and shiftNO in the answer must come from
            // the roster and the slice.
            var body = "{\"phoneID\":\"RPCCTL_APHONE\",\"resource\":\"RPCCTL_AR\",\"basicType\":1,\"data\":[\"RPCCTL_AE\"]}";

            // The first action on a free resource claims it for the phone at once.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var first = Post("ReportProduce/SubmitEmployee", body);
            // The call must finish within 10 seconds; the elapsed time is the failure message.
            Assert.True(watch.Elapsed.TotalSeconds < 10, watch.Elapsed.ToString());
            Assert.True((bool)first["success"], (string)first["message"]);
            Assert.Equal("RPCCTL_APHONE", TestDb.Run("SELECT FCOMPUTERID FROM T_ENG_RESOURCE WHERE FINTERID='RPCCTL_AR'").Rows[0][0].ToString());
            Assert.Equal("RPCCTL_AE", (string)first["data"]["empDutys"][0]["fEmpNumber"]);
            Assert.Equal("RPCCTL_AT", (string)first["data"]["teamNO"]);
            Assert.Equal("RPCCTL_AS", (string)first["data"]["shiftNO"]);
            // Exactly one sign-on row for this resource, employee and team.
            Assert.Equal(1, TestDb.Run("SELECT 1 FROM T_SFC_RESOURCEWORKEMP WHERE FRESOURCEID='RPCCTL_AR' AND FEMPID='RPCCTL_AE' AND FTEAMID='RPCCTL_AT'").Rows.Count);

            // The same body sent again must fail with the exact message asserted below, not add a
            // second row.
            var again = Post("ReportProduce/SubmitEmployee", body);
            Assert.False((bool)again["success"]);
            Assert.Equal("职员信息【worker】已上岗", (string)again["message"]);
        }

        [Fact]
        public void A_step_is_started_reported_and_closed_on_its_resource()
        {
            Shop("RPCCTL_B", "RPCCTL_BR");
            // Signs the employee on first; this answer is not checked because the step flow is
            // under test.
            Post("ReportProduce/SubmitEmployee", "{" + Resource("RPCCTL_B") + ",\"basicType\":1,\"data\":[\"RPCCTL_BE\"]}");

            var started = Post("ReportProduce/ProcessStart", "{" + Resource("RPCCTL_B") + ",\"barType\":1,\"barCode\":\"RPCCTL_B-10\"}");
            Assert.True((bool)started["success"], (string)started["message"]);
            var reportId = (string)started["data"]["fReportID"];
            Assert.Equal(reportId, TestDb.Run("SELECT FREPORTID FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID='RPCCTL_BR'").Rows[0][0].ToString());
            // The report starts with 100, the planned quantity of the card and its step.
            Assert.Equal(100m, Convert.ToDecimal(TestDb.Run("SELECT FSTARTQTY FROM T_SFC_REPORT WHERE FINTERID=@p0", reportId).Rows[0][0]));
            // A running resource is not released: its number comes back as still reporting and its state stays.
            var kept = Post("ReportInfoLoad/DeleteResources", "{\"phoneID\":\"RPCCTL_BPHONE\",\"data\":[\"RPCCTL_BR\"]}");
            // The answer's data lists the resource that was kept rather than released.
            Assert.Equal("RPCCTL_BR", (string)kept["data"][0]);
            Assert.Equal(reportId, TestDb.Run("SELECT FREPORTID FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID='RPCCTL_BR'").Rows[0][0].ToString());

            // Reports 8 good and 2 bad, with one bad-reason row of 2 under reason RPCCTL_BAD.
            var reported = Post("ReportProduce/ProcessReport", "{" + Resource("RPCCTL_B") + ",\"isClose\":0,\"basicType\":1,\"submitData\":{\"FReportID\":\"" + reportId
                                + "\",\"FPassQty\":8,\"FBadQty\":2},\"data\":[{\"FID\":\"RPCCTL_BAD\",\"FQty\":2}]}");
            Assert.True((bool)reported["success"], (string)reported["message"]);
            // The step's finished total becomes 8 + 2 = 10, so bad units count toward finishing.
            Assert.Equal(10m, Convert.ToDecimal(TestDb.Run("SELECT FTOTALFINISHQTY FROM T_SFC_FLOWCARDENTRY WHERE FDETAILID='RPCCTL_BFCD'").Rows[0][0]));
            Assert.Equal(2m, Convert.ToDecimal(TestDb.Run("SELECT SUM(FBADQTY) FROM T_SFC_REPORTENTRY5 WHERE FINTERID=@p0 AND FBADREASONSID='RPCCTL_BAD'", reportId).Rows[0][0]));

            // Closes the step by report id and step code; the resource is expected to end up free.
            var closed = Post("ReportProduce/ProcessAllCancel", "{" + Resource("RPCCTL_B") + ",\"reportID\":\"" + reportId + "\",\"fCode\":\"RPCCTL_B-10\"}");
            Assert.True((bool)closed["success"], (string)closed["message"]);
            // The state row's report id is cleared to NULL, which frees the resource for the next
            // start.
            Assert.Equal(DBNull.Value, TestDb.Run("SELECT FREPORTID FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID='RPCCTL_BR'").Rows[0][0]);
            // The report's type code and the state row's data-status code are asserted as the
            // exact values shown.
            Assert.Equal("9", TestDb.Run("SELECT FTYPEID FROM T_SFC_REPORT WHERE FINTERID=@p0", reportId).Rows[0][0].ToString());
            Assert.Equal("G", TestDb.Run("SELECT FDATASTATUS FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID='RPCCTL_BR'").Rows[0][0].ToString());
        }

        [Fact]
        public void A_set_up_raises_a_first_inspection_that_the_inspection_list_shows()
        {
            Shop("RPCCTL_D", "RPCCTL_DR");
            // Marks the step as needing a first inspection under scheme DSOL.
            TestDb.Run("UPDATE T_SFC_FLOWCARDENTRY SET FISHEADQC=1, FHEADQCSCHEMEID='RPCCTL_DSOL' WHERE FDETAILID='RPCCTL_DFCD'");
            TestDb.Run("DELETE FROM T_QM_INSPECTSOLUTION WHERE FINTERID='RPCCTL_DSOL'");
            TestDb.Run("INSERT INTO T_QM_INSPECTSOLUTION (FINTERID) VALUES ('RPCCTL_DSOL')");
            TestDb.Run("DELETE FROM T_QM_INSPECTSOLUTIONENTRY WHERE FINTERID='RPCCTL_DSOL'");
            // One scheme item with value 5; it comes back as targetValue 5 in the inspection list.
            TestDb.Run("INSERT INTO T_QM_INSPECTSOLUTIONENTRY (FINTERID,FENTRYID,FINSPECTITEMID,FVALUE) VALUES ('RPCCTL_DSOL',1,'RPCCTL_DITEM',5)");
            // Clears earlier inspections for this step code, so the count checked below can only
            // be this call's.
            TestDb.Run("DELETE FROM T_SFC_FIRSTINPECTION WHERE FCODE='RPCCTL_D-10'");
            Post("ReportProduce/SubmitEmployee", "{" + Resource("RPCCTL_D") + ",\"basicType\":1,\"data\":[\"RPCCTL_DE\"]}");
            Post("ReportProduce/ProcessStart", "{" + Resource("RPCCTL_D") + ",\"barType\":1,\"barCode\":\"RPCCTL_D-10\"}");

            // basicType 2 on ProcessChangeState switches the started step into set-up, which is
            // expected to raise the inspection.
            var setUp = Post("ReportProduce/ProcessChangeState", "{" + Resource("RPCCTL_D") + ",\"basicType\":2}");
            Assert.True((bool)setUp["success"], (string)setUp["message"]);
            // Resource is the URL-encoded array ["RPCCTL_DR"]; Status=0 asks for open inspections,
            // page 1 of size 10.
            var list = JObject.Parse(ProgramHost.Client(User).GetStringAsync("Inspection/GetFirstInspections?Resource=%5B%22RPCCTL_DR%22%5D&Page=1&Size=10&Status=0").Result);
            Assert.Equal(1, (int)list["data"]["count"]);
            Assert.Equal(5m, (decimal)list["data"]["body"][0]["testWayData"][0]["targetValue"]);
            // The new inspection row must have a non-empty bill number.
            Assert.NotEqual("", TestDb.Run("SELECT FBILLNO FROM T_SFC_FIRSTINPECTION WHERE FCODE='RPCCTL_D-10'").Rows[0][0].ToString());
        }

        [Fact]
        public void A_step_starts_only_on_its_reporting_resource()
        {
            // The step reports on CR2 while the request comes from CR. CR2 is created next as a
            // real resource, so the only reason to refuse is the mismatch.
            Shop("RPCCTL_C", "RPCCTL_CR2");
            TestDb.Run("DELETE FROM T_ENG_RESOURCE WHERE FINTERID='RPCCTL_CR2'");
            TestDb.Run("INSERT INTO T_ENG_RESOURCE (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,FISREPAIR) VALUES ('RPCCTL_CR2','RPCCTL_CR2','other press',40,0,0)");
            // No employee is signed on before this call.
            var answer = Post("ReportProduce/ProcessStart", "{" + Resource("RPCCTL_C") + ",\"barType\":1,\"barCode\":\"RPCCTL_C-10\"}");
            Assert.False((bool)answer["success"]);
            Assert.Equal("资源【RPCCTL_CR】：工序流转卡设置的汇报资源与当前资源不匹配！", (string)answer["message"]);
            // The refused start must leave the resource's report id NULL.
            Assert.Equal(DBNull.Value, TestDb.Run("SELECT FREPORTID FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID='RPCCTL_CR'").Rows[0][0]);
        }

        [Fact]
        public void A_report_consumes_the_issued_one_of_two_substitutes_once()
        {
            Shop("RPCCTL_M", "RPCCTL_MR");
            TestDb.Run("DELETE FROM T_SFC_PROCESS WHERE FINTERID='RPCCTL_MP'");
            TestDb.Run("INSERT INTO T_SFC_PROCESS (FINTERID,FNUMBER,FNAME) VALUES ('RPCCTL_MP','RPCCTL_MP','press')");
            TestDb.Run("UPDATE T_SFC_FLOWCARDENTRY SET FPROCESSID='RPCCTL_MP' WHERE FDETAILID='RPCCTL_MFCD'");
            TestDb.Run("DELETE FROM T_BD_MATERIAL WHERE FINTERID LIKE 'RPCCTL_MM%'");
            TestDb.Run("INSERT INTO T_BD_MATERIAL (FINTERID,FNUMBER,FNAME) VALUES ('RPCCTL_MM1','RPCCTL_MM1','part'),('RPCCTL_MM2','RPCCTL_MM2','other part'),('RPCCTL_MM3','RPCCTL_MM3','third part')");
            // one part for the step, with the other two as its substitutes: only the last one is issued
            TestDb.Run("DELETE FROM T_PRD_PPBOM WHERE FINTERID='RPCCTL_MBOM'");
            TestDb.Run("INSERT INTO T_PRD_PPBOM (FINTERID,FMOENTRYID) VALUES ('RPCCTL_MBOM',0)");
            TestDb.Run("DELETE FROM T_PRD_PPBOMENTRY WHERE FINTERID='RPCCTL_MBOM'");
            // All three BOM rows share replace group 'G' with a 1:1 ratio. MM1 has type '1' and
            // MM2 and MM3 type '3'.
            TestDb.Run(@"INSERT INTO T_PRD_PPBOMENTRY (FINTERID,FMATERIALID,FMATERIALTYPE,FOPERID,FREPLACEGROUP,FNUMERATOR,FDENOMINATOR) VALUES
                ('RPCCTL_MBOM','RPCCTL_MM1','1','RPCCTL_MP','G',1,1),('RPCCTL_MBOM','RPCCTL_MM2','3','RPCCTL_MP','G',1,1),('RPCCTL_MBOM','RPCCTL_MM3','3','RPCCTL_MP','G',1,1)");
            Post("ReportProduce/SubmitEmployee", "{" + Resource("RPCCTL_M") + ",\"basicType\":1,\"data\":[\"RPCCTL_ME\"]}");
            var reportId = (string)Post("ReportProduce/ProcessStart", "{" + Resource("RPCCTL_M") + ",\"barType\":1,\"barCode\":\"RPCCTL_M-10\"}")["data"]["fReportID"];
            TestDb.Run("DELETE FROM T_SFC_REPORTENTRY3 WHERE UID='RPCCTL_MI3'");
            // MM3, one of the substitutes, is the only issued material: 50 issued, 0 used, 50
            // left. It is tied to the report id and the step code.
            TestDb.Run("INSERT INTO T_SFC_REPORTENTRY3 (FINTERID,FDETAILID,FCODE,FMATERIALID,FQTY,FOUTQTY,FMARGINQTY,UID,C_YMD) VALUES (@p0,'RPCCTL_MI3','RPCCTL_M-10','RPCCTL_MM3',50,0,50,'RPCCTL_MI3',NOW())", reportId);

            var reported = Post("ReportProduce/ProcessReport", "{" + Resource("RPCCTL_M") + ",\"isClose\":0,\"basicType\":1,\"submitData\":{\"FReportID\":\"" + reportId
                                + "\",\"FPassQty\":10,\"FBadQty\":0},\"data\":[]}");
            Assert.True((bool)reported["success"], (string)reported["message"]);
            // 10 good units at a 1/1 ratio charge 10 to the issued substitute once. The test
            // expects 10, not a charge for each of the three group rows.
            Assert.Equal(10m, Convert.ToDecimal(TestDb.Run("SELECT FOUTQTY FROM T_SFC_REPORTENTRY3 WHERE UID='RPCCTL_MI3'").Rows[0][0]));
        }

        [Fact]
        public void ProcessInputMaterial_feeds_half_a_unit_of_a_material_barcode()
        {
            Shop("RPCCTL_P", "RPCCTL_PR");
            TestDb.Run("UPDATE T_SFC_FLOWCARDENTRY SET FPROCESSID='RPCCTL_PP' WHERE FDETAILID='RPCCTL_PFCD'");
            TestDb.Run("DELETE FROM T_BD_MATERIAL WHERE FINTERID='RPCCTL_PM'");
            TestDb.Run("INSERT INTO T_BD_MATERIAL (FINTERID,FNUMBER,FNAME) VALUES ('RPCCTL_PM','RPCCTL_PM','resin')");
            TestDb.Run("DELETE FROM T_PRD_PPBOMENTRY WHERE FINTERID='RPCCTL_PBOM'");
            TestDb.Run("INSERT INTO T_PRD_PPBOMENTRY (FINTERID,FMATERIALID,FMATERIALTYPE,FOPERID) VALUES ('RPCCTL_PBOM','RPCCTL_PM','1','RPCCTL_PP')");
            TestDb.Run("DELETE FROM T_PRD_PPBOM WHERE FINTERID='RPCCTL_PBOM'");
            TestDb.Run("INSERT INTO T_PRD_PPBOM (FINTERID,FMOENTRYID) VALUES ('RPCCTL_PBOM',0)");
            TestDb.Run("DELETE FROM T_BD_BARCODERS WHERE FBARCODE='RPCCTL_PB'");
            // Barcode PB carries material PM with FQTY 10 and FBARTYPE 2, the same bar type as the
            // request below.
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FQTY,FBARTYPE) VALUES ('RPCCTL_PB','RPCCTL_PM',10,2)");
            Post("ReportProduce/SubmitEmployee", "{" + Resource("RPCCTL_P") + ",\"basicType\":1,\"data\":[\"RPCCTL_PE\"]}");
            Post("ReportProduce/ProcessStart", "{" + Resource("RPCCTL_P") + ",\"barType\":1,\"barCode\":\"RPCCTL_P-10\"}");
            // Clears issue rows for the step, so the one row read later was written by this feed.
            TestDb.Run("DELETE FROM T_SFC_REPORTENTRY3 WHERE FCODE='RPCCTL_P-10'");

            // fQty 0.5 is a fraction of one unit from a barcode that holds 10.
            var fed = Post("ReportProduce/ProcessInputMaterial", "{" + Resource("RPCCTL_P") + ",\"barType\":2,\"barCode\":\"RPCCTL_PB\",\"fBatchNO\":\"\",\"fQty\":0.5}");
            Assert.True((bool)fed["success"], (string)fed["message"]);
            // The stored quantity is exactly 0.5, so fractional feeds are kept as sent.
            Assert.Equal(0.5m, Convert.ToDecimal(TestDb.Run("SELECT FQTY FROM T_SFC_REPORTENTRY3 WHERE FCODE='RPCCTL_P-10'").Rows[0][0]));
        }

        [Fact]
        public void A_report_charges_a_material_outside_the_bom_once_over_its_issue_rows()
        {
            Shop("RPCCTL_N", "RPCCTL_NR");
            TestDb.Run("UPDATE T_SFC_FLOWCARDENTRY SET FPROCESSID='RPCCTL_NP' WHERE FDETAILID='RPCCTL_NFCD'");
            TestDb.Run("DELETE FROM T_BD_MATERIAL WHERE FINTERID LIKE 'RPCCTL_NM%'");
            TestDb.Run("INSERT INTO T_BD_MATERIAL (FINTERID,FNUMBER,FNAME) VALUES ('RPCCTL_NM1','RPCCTL_NM1','part'),('RPCCTL_NMX','RPCCTL_NMX','glue')");
            TestDb.Run("DELETE FROM T_PRD_PPBOM WHERE FINTERID='RPCCTL_NBOM'");
            TestDb.Run("INSERT INTO T_PRD_PPBOM (FINTERID,FMOENTRYID) VALUES ('RPCCTL_NBOM',0)");
            TestDb.Run("DELETE FROM T_PRD_PPBOMENTRY WHERE FINTERID='RPCCTL_NBOM'");
            // The BOM names only NM1; the glue NMX has no BOM row.
            TestDb.Run("INSERT INTO T_PRD_PPBOMENTRY (FINTERID,FMATERIALID,FMATERIALTYPE,FOPERID,FNUMERATOR,FDENOMINATOR) VALUES ('RPCCTL_NBOM','RPCCTL_NM1','1','RPCCTL_NP',1,1)");
            Post("ReportProduce/SubmitEmployee", "{" + Resource("RPCCTL_N") + ",\"basicType\":1,\"data\":[\"RPCCTL_NE\"]}");
            var reportId = (string)Post("ReportProduce/ProcessStart", "{" + Resource("RPCCTL_N") + ",\"barType\":1,\"barCode\":\"RPCCTL_N-10\"}")["data"]["fReportID"];
            // the part is issued in full; the glue, which the BOM does not name, in two rows of 6
            TestDb.Run("DELETE FROM T_SFC_REPORTENTRY3 WHERE UID LIKE 'RPCCTL_NI%'");
            // The glue is issued in two rows of 6. NI2 is one minute older than NI3, and each
            // starts with 0 used and 6 left.
            TestDb.Run("INSERT INTO T_SFC_REPORTENTRY3 (FINTERID,FDETAILID,FCODE,FMATERIALID,FBATCHNO,FQTY,FOUTQTY,FMARGINQTY,UID,C_YMD) VALUES "
                       + "(@p0,'RPCCTL_NI1','RPCCTL_N-10','RPCCTL_NM1','',50,0,50,'RPCCTL_NI1',NOW()),(@p0,'RPCCTL_NI2','RPCCTL_N-10','RPCCTL_NMX','',6,0,6,'RPCCTL_NI2',NOW() - INTERVAL 1 MINUTE),"
                       + "(@p0,'RPCCTL_NI3','RPCCTL_N-10','RPCCTL_NMX','',6,0,6,'RPCCTL_NI3',NOW())", reportId);

            var reported = Post("ReportProduce/ProcessReport", "{" + Resource("RPCCTL_N") + ",\"isClose\":0,\"basicType\":1,\"submitData\":{\"FReportID\":\"" + reportId
                                + "\",\"FPassQty\":10,\"FBadQty\":0},\"data\":[]}");
            Assert.True((bool)reported["success"], (string)reported["message"]);
            var glue = TestDb.Run("SELECT FOUTQTY FROM T_SFC_REPORTENTRY3 WHERE UID IN ('RPCCTL_NI2','RPCCTL_NI3') ORDER BY UID");
            // A charge of 10 spread over the two glue rows: the older NI2 is filled to 6 and the
            // remaining 4 goes to NI3. ORDER BY UID puts NI2 first.
            Assert.Equal((6m, 4m), (Convert.ToDecimal(glue.Rows[0][0]), Convert.ToDecimal(glue.Rows[1][0])));
        }

        [Fact]
        public void SubmitEmployeeWeb_signs_the_named_employee_on_and_the_resource_off_without_a_list()
        {
            Shop("RPCCTL_F", "RPCCTL_FR");
            // The number lookup also finds this employee, whose number holds the requested one and sorts first.
            TestDb.Run("DELETE FROM T_HR_EMPINFO WHERE FINTERID='ARPCCTL_FE'");
            TestDb.Run("INSERT INTO T_HR_EMPINFO (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,C_YMD) VALUES ('ARPCCTL_FE','ARPCCTL_FE','other',40,0,NOW())");
            // Here resource is an array, unlike the string that Resource sends to SubmitEmployee.
            var on = "{\"phoneID\":\"RPCCTL_FPHONE\",\"resource\":[\"RPCCTL_FR\"],\"basicType\":1,\"data\":[\"RPCCTL_FE\"]}";

            var first = Post("ReportProduce/SubmitEmployeeWeb", on);
            Assert.True((bool)first["success"], (string)first["message"]);
            // The row must hold RPCCTL_FE itself, not ARPCCTL_FE, which the number lookup also
            // finds.
            Assert.Equal("RPCCTL_FE", TestDb.Run("SELECT FEMPID FROM T_SFC_RESOURCEWORKEMP WHERE FRESOURCEID='RPCCTL_FR'").Rows[0][0].ToString());

            // basicType 2 with no data list signs off everyone on the resource, leaving 0 rows.
            var off = Post("ReportProduce/SubmitEmployeeWeb", "{\"phoneID\":\"RPCCTL_FPHONE\",\"resource\":[\"RPCCTL_FR\"],\"basicType\":2}");
            Assert.True((bool)off["success"], (string)off["message"]);
            Assert.Equal(0, TestDb.Run("SELECT 1 FROM T_SFC_RESOURCEWORKEMP WHERE FRESOURCEID='RPCCTL_FR'").Rows.Count);

            // Signing on again after the sign-off must succeed and leave exactly one row.
            var again = Post("ReportProduce/SubmitEmployeeWeb", on);
            Assert.True((bool)again["success"], (string)again["message"]);
            Assert.Equal(1, TestDb.Run("SELECT 1 FROM T_SFC_RESOURCEWORKEMP WHERE FRESOURCEID='RPCCTL_FR'").Rows.Count);
        }

        [Fact]
        public void A_batch_start_naming_a_resource_twice_starts_nothing_and_leaves_the_phone_s_report_as_it_was()
        {
            // The second Shop makes flow card H report on GR as well, so both steps in the batch
            // below name the same resource.
            Shop("RPCCTL_G", "RPCCTL_GR");
            Shop("RPCCTL_H", "RPCCTL_GR");
            // Clears reports on GR, so the 0 count checked after the batch can only come from this
            // call.
            TestDb.Run("DELETE FROM T_SFC_REPORT WHERE FRESOURCESID='RPCCTL_GR'");
            Post("ReportProduce/SubmitEmployee", "{" + Resource("RPCCTL_G") + ",\"basicType\":1,\"data\":[\"RPCCTL_GE\"]}");
            // Reads the phone's report view for GR before and after the batch; it should come back
            // unchanged.
            const string cached = "ReportInfoLoad/ReloadHisReport?basicType=2&phoneID=RPCCTL_GPHONE&data=%5B%22RPCCTL_GR%22%5D";
            var before = JObject.Parse(ProgramHost.Client(User).GetStringAsync(cached).Result)["data"][0];

            // Two entries with the same resource GR, for codes G-10 and H-10.
            var batch = Post("ReportProduce/ProcessStartWeb", "{\"phoneID\":\"RPCCTL_GPHONE\",\"barCodeInfo\":["
                             + "{\"resource\":\"RPCCTL_GR\",\"barType\":\"1\",\"barCode\":\"RPCCTL_G-10\",\"team\":\"RPCCTL_HT\"},"
                             + "{\"resource\":\"RPCCTL_GR\",\"barType\":\"1\",\"barCode\":\"RPCCTL_H-10\",\"team\":\"RPCCTL_HT\"}]}");
            Assert.False((bool)batch["success"]);
            Assert.Equal("资源【RPCCTL_GR】在本批次中重复", (string)batch["message"]);
            // No report exists for GR, so not even the first entry was started before the
            // duplicate was found.
            Assert.Equal(0, TestDb.Run("SELECT 1 FROM T_SFC_REPORT WHERE FRESOURCESID='RPCCTL_GR'").Rows.Count);
            var after = JObject.Parse(ProgramHost.Client(User).GetStringAsync(cached).Result)["data"][0];
            // Compares the JSON text, so any changed field in the report view fails the test.
            Assert.Equal(before.ToString(), after.ToString());
        }
    

        [Fact]
        public void SubmitEmquipment_keeps_the_bound_equipment_when_more_is_bound()
        {
            Shop("RPCCTL_K", "RPCCTL_KR");
            TestDb.Run("DELETE FROM T_ENG_EQUIPMENT WHERE FINTERID IN ('RPCCTL_KQ1','RPCCTL_KQ2')");
            TestDb.Run("INSERT INTO T_ENG_EQUIPMENT (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,C_YMD) VALUES ('RPCCTL_KQ1','RPCCTL_KQ1','drill',40,0,NOW()),('RPCCTL_KQ2','RPCCTL_KQ2','saw',40,0,NOW())");
            // Clears bindings so the count below includes only the two binds made here.
            TestDb.Run("DELETE FROM T_SFC_RESOURCEWORKEQUIP WHERE FRESOURCEID='RPCCTL_KR'");
            Post("ReportProduce/SubmitEmployee", "{" + Resource("RPCCTL_K") + ",\"basicType\":1,\"data\":[\"RPCCTL_KE\"]}");

            Post("ReportProduce/SubmitEmquipment", "{" + Resource("RPCCTL_K") + ",\"basicType\":1,\"data\":[\"RPCCTL_KQ1\"]}");
            var second = Post("ReportProduce/SubmitEmquipment", "{" + Resource("RPCCTL_K") + ",\"basicType\":1,\"data\":[\"RPCCTL_KQ2\"]}");
            Assert.True((bool)second["success"], (string)second["message"]);
            // After binding KQ1 and then KQ2 the answer lists both, so a bind adds to the bound
            // set rather than replacing it.
            Assert.Equal(2, ((JArray)second["data"]["equipmentBinds"]).Count);

            // Binding KQ1 again fails with the exact message asserted, and the table still holds a
            // single KQ1 row.
            var again = Post("ReportProduce/SubmitEmquipment", "{" + Resource("RPCCTL_K") + ",\"basicType\":1,\"data\":[\"RPCCTL_KQ1\"]}");
            Assert.Equal("设备信息【drill】已绑定", (string)again["message"]);
            Assert.Equal(1, TestDb.Run("SELECT 1 FROM T_SFC_RESOURCEWORKEQUIP WHERE FRESOURCEID='RPCCTL_KR' AND FEQUIPID='RPCCTL_KQ1'").Rows.Count);
        }
    }
}

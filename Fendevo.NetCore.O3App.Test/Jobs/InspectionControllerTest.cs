/*
 * Tests the Inspection controller: the first and process inspection lists, saving both kinds of
 * inspection, and responding to andon calls. Get and Post wrap a ProgramHost client for
 * INSCTL_USER, block on the task results and parse the body as JSON whatever the HTTP status is.
 * Inspection and ProcessInspection seed a resource, its reports and an inspection under a key
 * prefix, deleting each row by id before inserting it so reruns start from the same state. The
 * facts then check the answer fields and read the changed rows back with TestDb.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class InspectionControllerTest
    {
        /// <summary>
        /// The save and call tests expect this id to be written back as FCHECKERID and FRESPONSEID.
        /// </summary>
        private const string User = "INSCTL_USER";

        /// <summary>
        /// Each call builds a new client and waits on .Result. A body that is not JSON makes
        /// JObject.Parse throw.
        /// </summary>
        private static JObject Get(string path)
        {
            return JObject.Parse(ProgramHost.Client(User).GetStringAsync(path).Result);
        }

        /// <summary>
        /// The status code is never read; refusals are detected through the "success" and "message"
        /// fields of the parsed body.
        /// </summary>
        private static JObject Post(string path, string json)
        {
            var answer = ProgramHost.Client(User).PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(answer.Content.ReadAsStringAsync().Result);
        }

        /// <summary>A resource with one report of its step, and a first inspection (FWORKTYPE 3) on that report.</summary>
        private static void Inspection(string key, string testResult)
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_ENG_RESOURCE WHERE FINTERID=@p0", key + "R");
            TestDb.Run("INSERT INTO T_ENG_RESOURCE (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,FISREPAIR) VALUES (@p0,@p0,'press',40,0,0)", key + "R");
            TestDb.Run("DELETE FROM T_SFC_REPORT WHERE FINTERID=@p0", key + "RPT");
            // The report starts as FTYPEID 2 and FRUNTYPE 3. The save test expects a passed first
            // inspection to move it to 3/4.
            TestDb.Run("INSERT INTO T_SFC_REPORT (FINTERID,FBILLNO,FRESOURCESID,FCODE,FTYPEID,FRUNTYPE,FWORKTYPE) VALUES (@p0,@p0,@p1,@p2,2,3,3)", key + "RPT", key + "R", key + "-10");
            TestDb.Run("DELETE FROM T_SFC_FIRSTINPECTION WHERE FINTERID=@p0", key + "FI");
            // FTESTRESULT comes from the argument, and a null value leaves the inspection
            // untested. Quantity and count are both 5, the figures the save body repeats.
            TestDb.Run("INSERT INTO T_SFC_FIRSTINPECTION (FINTERID,FBILLNO,FDATE,FREPORTID,FCODE,FWORKTYPE,FSTATUS,FQTY,FCOUNT,FTESTRESULT,C_YMD) VALUES (@p0,@p0,NOW(),@p1,@p2,3,0,5,5,@p3,NOW())",
                key + "FI", key + "RPT", key + "-10", testResult);
        }

        [Fact]
        public void GetFirstInspections_lists_a_resource_inspections_by_test_status()
        {
            // A stays untested (null) and B is tested ("1"), so Status 0 and Status 1 must each
            // return a different one.
            Inspection("INSCTL_A", null);
            Inspection("INSCTL_B", "1");
            // The Resource value is the URL-encoded JSON array ["INSCTL_AR","INSCTL_BR"], so both
            // resources are queried in one call.
            var resources = "Resource=%5B%22INSCTL_AR%22,%22INSCTL_BR%22%5D&Page=1&Size=10";

            var untested = Get("Inspection/GetFirstInspections?" + resources + "&Status=0");
            Assert.True((bool)untested["success"]);
            // Among these two resources only A is untested, so the count is 1.
            Assert.Equal(1, (int)untested["data"]["count"]);
            Assert.Equal("INSCTL_AFI", (string)untested["data"]["body"][0]["fInterID"]);

            var tested = Get("Inspection/GetFirstInspections?" + resources + "&Status=1");
            Assert.Equal("INSCTL_BFI", (string)tested["data"]["body"][0]["fInterID"]);
        }

        [Fact]
        public void Inspection_lists_need_a_status()
        {
            // Status is left out of the query, and the body itself carries statusCode 400 along
            // with the undefined-status message.
            var answer = Get("Inspection/GetProcessInspections?Resource=%5B%5D&Page=1&Size=10");
            Assert.False((bool)answer["success"]);
            Assert.Equal(400, (int)answer["statusCode"]);
            Assert.Equal("传参信息错误，状态未定义", (string)answer["message"]);
        }

        [Fact]
        public void SaveFirstInspection_stores_the_result_and_refuses_fault_counts_that_do_not_add_up()
        {
            Inspection("INSCTL_S", null);
            TestDb.Run("DELETE FROM T_SFC_FIRSTINPECTIONENTRY1 WHERE FINTERID='INSCTL_SFI'");
            // {0} is filled with string.Replace rather than string.Format, because Format would
            // read the JSON braces as format items and throw.
            var body = "{\"FInterID\":\"INSCTL_SFI\",\"FTestType\":\"1\",\"FQty\":5,\"FCount\":5,\"FAcceptQty\":3,\"FUnAcceptQty\":{0},\"FTestResult\":1,\"testItemData\":[],"
                       + "\"badReasonsData\":[{\"FDetailID\":\"\",\"FEntryID\":0,\"FFaultReasonID\":\"INSCTL_BAD\",\"FFaultQty\":2}]}";

            // 1 unaccepted against 2 recorded faults is refused with the totals-mismatch message.
            var wrong = Post("Inspection/SaveFirstInspection", body.Replace("{0}", "1"));
            Assert.False((bool)wrong["success"]);
            Assert.Equal("登记的不合格品数合计与不合格数量不相等!!", (string)wrong["message"]);

            // With 2 = 2 the save passes. It stores the result, status 40, the unaccepted 2 and
            // the user as checker, plus one fault row for INSCTL_BAD.
            var saved = Post("Inspection/SaveFirstInspection", body.Replace("{0}", "2"));
            Assert.True((bool)saved["success"]);
            var row = TestDb.Run("SELECT FTESTRESULT,FSTATUS,FUNACCEPTQTY,FCHECKERID FROM T_SFC_FIRSTINPECTION WHERE FINTERID='INSCTL_SFI'").Rows[0];
            Assert.Equal("1", row["FTESTRESULT"].ToString());
            Assert.Equal(40, System.Convert.ToInt32(row["FSTATUS"]));
            Assert.Equal(2m, System.Convert.ToDecimal(row["FUNACCEPTQTY"]));
            Assert.Equal(User, row["FCHECKERID"].ToString());
            Assert.Equal(1, TestDb.Run("SELECT 1 FROM T_SFC_FIRSTINPECTIONENTRY1 WHERE FINTERID='INSCTL_SFI' AND FFAULTREASON='INSCTL_BAD'").Rows.Count);
            // The report of a passed first inspection goes on to production.
            var report = TestDb.Run("SELECT FTYPEID,FRUNTYPE FROM T_SFC_REPORT WHERE FINTERID='INSCTL_SRPT'").Rows[0];
            Assert.Equal("3/4", report["FTYPEID"] + "/" + report["FRUNTYPE"]);
        }

        /// <summary>Two resources whose reports share one code, and an open process inspection (FWORKTYPE 2) on the second report, its flow-card entry holding 10 accepted.</summary>
        private static void ProcessInspection(string key)
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_ENG_RESOURCE WHERE FINTERID IN (@p0,@p1)", key + "R1", key + "R2");
            TestDb.Run("INSERT INTO T_ENG_RESOURCE (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,FISREPAIR) VALUES (@p0,@p0,'press',40,0,0),(@p1,@p1,'press',40,0,0)", key + "R1", key + "R2");
            TestDb.Run("DELETE FROM T_SFC_REPORT WHERE FINTERID IN (@p0,@p1)", key + "RPT1", key + "RPT2");
            // Both reports carry the same code key-10. A join on code alone would match the
            // inspection twice, and the list test guards against that.
            TestDb.Run("INSERT INTO T_SFC_REPORT (FINTERID,FBILLNO,FRESOURCESID,FCODE,FWORKTYPE) VALUES (@p0,@p0,@p1,@p4,2),(@p2,@p2,@p3,@p4,2)", key + "RPT1", key + "R1", key + "RPT2", key + "R2", key + "-10");
            TestDb.Run("DELETE FROM T_SFC_FLOWCARDENTRY WHERE FDETAILID=@p0", key + "FCD");
            // The flow card entry starts with 10 accepted. The save test subtracts the unaccepted
            // quantity from this figure.
            TestDb.Run("INSERT INTO T_SFC_FLOWCARDENTRY (FINTERID,FDETAILID,FCODE,FQUAQTY) VALUES (@p0,@p1,@p2,10)", key + "FC", key + "FCD", key + "-10");
            TestDb.Run("DELETE FROM T_SFC_PROCESSINPECTION WHERE FINTERID=@p0", key + "PI");
            // The inspection hangs on the second report and points at the flow card detail through
            // FFLOWCARDDETAILID.
            TestDb.Run("INSERT INTO T_SFC_PROCESSINPECTION (FINTERID,FBILLNO,FDATE,FREPORTID,FCODE,FFLOWCARDDETAILID,FWORKTYPE,FSTATUS,FUNACCEPTQTY,C_YMD) VALUES (@p0,@p0,NOW(),@p1,@p2,@p3,2,0,0,NOW())",
                key + "PI", key + "RPT2", key + "-10", key + "FCD");
        }

        [Fact]
        public void GetProcessInspections_counts_each_inspection_once_when_reports_share_its_code()
        {
            ProcessInspection("INSCTL_P");
            // Both resources are asked for and both reports match the inspection's code, yet
            // Single() and a count of 1 require the inspection to appear once.
            var answer = Get("Inspection/GetProcessInspections?Resource=%5B%22INSCTL_PR1%22,%22INSCTL_PR2%22%5D&Page=1&Size=10&Status=0");
            Assert.Equal("INSCTL_PPI", (string)answer["data"]["body"].Single()["fInterID"]);
            Assert.Equal(1, (int)answer["data"]["count"]);
        }

        [Fact]
        public void SaveProcessInspection_takes_the_unaccepted_quantity_off_the_flow_card_once()
        {
            ProcessInspection("INSCTL_Q");
            var body = "{\"FInterID\":\"INSCTL_QPI\",\"FCode\":\"INSCTL_Q-10\",\"FFlowCardDetailID\":\"INSCTL_QFCD\",\"FTestType\":1,\"FQty\":5,\"FCount\":5,\"FAcceptQty\":3,\"FUnAcceptQty\":2,"
                       + "\"FTestResult\":\"1\",\"testItemData\":[],\"badReasonsData\":[]}";
            // The same save is posted twice and both posts must succeed.
            for (var i = 0; i < 2; i++)
            {
                var saved = Post("Inspection/SaveProcessInspection", body);
                Assert.True((bool)saved["success"], (string)saved["message"]);
            }
            // 10 minus the unaccepted 2 gives 8. A second subtraction would give 6, so this proves
            // the quantity is taken off only once.
            Assert.Equal(8m, System.Convert.ToDecimal(TestDb.Run("SELECT FQUAQTY FROM T_SFC_FLOWCARDENTRY WHERE FDETAILID='INSCTL_QFCD'").Rows[0][0]));
        }

        [Fact]
        public void DoAbnormalCall_responds_to_the_checked_calls_and_needs_at_least_one()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_SFC_ANDONWARNING WHERE FINTERID='INSCTL_CALL'");
            // The call starts at FDULESTATUS 2, and the response should move it to 3.
            TestDb.Run("INSERT INTO T_SFC_ANDONWARNING (FINTERID,FRESOURCEID,FCALLTIME,FDULESTATUS) VALUES ('INSCTL_CALL','INSCTL_AR',NOW(),2)");

            // An empty ListFInterID is refused with the nothing-selected message and touches no
            // row.
            var none = Post("Inspection/DoAbnormalCall", "{\"DoType\":\"1\",\"ListFInterID\":[]}");
            Assert.Equal("未勾选需要操作的数据", (string)none["message"]);

            var answer = Post("Inspection/DoAbnormalCall", "{\"DoType\":\"1\",\"ListFInterID\":[\"INSCTL_CALL\"]}");
            Assert.True((bool)answer["success"]);
            // DoType 1 sets the call to 3 and records the user as the responder.
            var row = TestDb.Run("SELECT FDULESTATUS,FRESPONSEID FROM T_SFC_ANDONWARNING WHERE FINTERID='INSCTL_CALL'").Rows[0];
            Assert.Equal(3, System.Convert.ToInt32(row["FDULESTATUS"]));
            Assert.Equal(User, row["FRESPONSEID"].ToString());
        }
    }
}

/*
 * Exercises the ReportInfoLoad endpoints, plus one ReportProduce sign-on, over HTTP against the
 * test database. Each test first deletes its own RILCTL_ rows and then inserts them again, so a
 * rerun starts from the same data. It then calls the host client as one fixed user. It asserts on
 * the parsed JSON answer (success, data, message, statusCode) and sometimes on rows read back with
 * TestDb.Run. The night-shift test also switches every other active shift slice to status 0, and
 * this is not undone afterwards.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class ReportInfoLoadControllerTest
    {
        /// <summary>
        /// The same constant goes to TestDb.User and to ProgramHost.Client, so the seeded user and
        /// the user making the request always match.
        /// </summary>
        private const string User = "RILCTL_USER";

        /// <summary>
        /// Blocks on Result and parses the whole body as one JSON object. GetStringAsync throws on
        /// a non-success HTTP status, so any error a test checks here, such as the 404 below, must
        /// arrive inside a JSON body sent with a success status.
        /// </summary>
        private static JObject Get(string path)
        {
            return JObject.Parse(ProgramHost.Client(User).GetStringAsync(path).Result);
        }

        [Fact]
        public void QueryResourceByWorkCenter_lists_the_centre_resources_not_under_repair()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_ENG_RESOURCE WHERE FINTERID LIKE 'RILCTL_R%'");
            // R1 is usable and held by a phone. R2 has FISREPAIR=1 and no computer id, so it is
            // the row the query should drop.
            TestDb.Run("INSERT INTO T_ENG_RESOURCE (FINTERID,FNUMBER,FNAME,FCOMPUTERID,FSTATUS,FDELETED,FISREPAIR) VALUES "
                       + "('RILCTL_R1','RILCTL_R1','Press','RILCTL_PHONE',40,0,0),('RILCTL_R2','RILCTL_R2','Lathe','',40,0,1)");
            TestDb.Run("DELETE FROM T_ENG_WORKCENTER WHERE FINTERID='RILCTL_WC'");
            TestDb.Run("INSERT INTO T_ENG_WORKCENTER (FINTERID,FNUMBER,FNAME) VALUES ('RILCTL_WC','RILCTL_WC','Line')");
            TestDb.Run("DELETE FROM T_ENG_WORKCENTERENTRY WHERE FINTERID='RILCTL_WC'");
            // Both resources belong to the centre, so leaving R2 out can only come from its repair
            // flag, not from membership.
            TestDb.Run("INSERT INTO T_ENG_WORKCENTERENTRY (FINTERID,FRESOURCEID) VALUES ('RILCTL_WC','RILCTL_R1'),('RILCTL_WC','RILCTL_R2')");

            // The data parameter is the URL-encoded JSON array ["RILCTL_WC"], so the endpoint
            // takes a list of centre ids.
            var answer = Get("ReportInfoLoad/QueryResourceByWorkCenter?data=%5B%22RILCTL_WC%22%5D");
            Assert.True((bool)answer["success"]);
            var list = (JArray)answer["data"];
            Assert.Single(list);
            // The expected fname joins number and name with " | ", and fphoneid comes from the
            // resource's FCOMPUTERID.
            Assert.Equal("RILCTL_R1 | Press", (string)list[0]["fname"]);
            Assert.Equal("RILCTL_PHONE", (string)list[0]["fphoneid"]);
        }

        [Fact]
        public void SubmitResouces_claims_a_shared_resource_mid_report_and_answers_it_as_claimed()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_ENG_RESOURCE WHERE FINTERID='RILCTL_S'");
            // The resource is shared (FISSHARE=1) and held by another computer, and its state row
            // below already carries a report id. The claim therefore has to take over a resource
            // in the middle of a report.
            TestDb.Run("INSERT INTO T_ENG_RESOURCE (FINTERID,FNUMBER,FNAME,FCOMPUTERID,FISSHARE,FSTATUS,FDELETED,FISREPAIR) VALUES ('RILCTL_S','RILCTL_S','Press','RILCTL_OTHER',1,40,0,0)");
            TestDb.Run("DELETE FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID='RILCTL_S'");
            TestDb.Run("INSERT INTO T_SFC_RESOURCEWORKSTATE (FINTERID,FREPORTID,FSTATUSTIME,FCOMPUTERID) VALUES ('RILCTL_S','RILCTL_SREP','2020-06-01 08:00:00','RILCTL_OTHER')");
            TestDb.Run("DELETE FROM T_SFC_ANDONWARNING WHERE FRESOURCEID='RILCTL_S'");
            TestDb.Run("INSERT INTO T_SFC_ANDONWARNING (FINTERID,FRESOURCEID,FCALLTIME,FDULESTATUS) VALUES ('RILCTL_SW','RILCTL_S',NOW(),2)");

            var answer = HostHttp.Post(ProgramHost.Client(User), "ReportInfoLoad/SubmitResouces", new { phoneID = "RILCTL_SPHONE", data = new[] { "RILCTL_S" } });
            Assert.True((bool)answer["success"], (string)answer["message"]);
            // the reload shows the resource with the claim's status time, as its state row now holds it
            var state = TestDb.Run("SELECT FSTATUSTIME,FCOMPUTERID FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID='RILCTL_S'").Rows[0];
            Assert.Equal("RILCTL_SPHONE", state["FCOMPUTERID"].ToString());
            // The answer's workbegintime must equal the status time stored after the claim, not
            // the time seeded above.
            Assert.Equal((System.DateTime)state["FSTATUSTIME"], (System.DateTime)answer["data"][0]["workbegintime"]);
            Assert.Single((JArray)answer["data"][0]["andoncallinfos"]);
        }

        [Fact]
        public void SubmitResouces_claims_the_resource_of_the_number_given_not_one_whose_number_holds_it()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_ENG_RESOURCE WHERE FINTERID IN ('RILCTL_P10','RILCTL_P1')");
            // P10's number contains P1's, so a lookup matching on containment would find both
            // rows; only P1 is requested.
            TestDb.Run("INSERT INTO T_ENG_RESOURCE (FINTERID,FNUMBER,FNAME,FCOMPUTERID,FISSHARE,FSTATUS,FDELETED,FISREPAIR) VALUES "
                       + "('RILCTL_P10','RILCTL_P10','Press 10','',0,40,0,0),('RILCTL_P1','RILCTL_P1','Press 1','',0,40,0,0)");
            // Neither resource has a state row at the start, so any row held by the phone
            // afterwards was written by this call.
            TestDb.Run("DELETE FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID IN ('RILCTL_P10','RILCTL_P1')");

            var answer = HostHttp.Post(ProgramHost.Client(User), "ReportInfoLoad/SubmitResouces", new { phoneID = "RILCTL_PPHONE", data = new[] { "RILCTL_P1" } });
            Assert.True((bool)answer["success"], (string)answer["message"]);
            Assert.Equal("RILCTL_P1", (string)answer["data"][0]["resourcesno"]);
            // GROUP_CONCAT returns the matching ids joined by commas. A result of exactly
            // "RILCTL_P1" means P10 was not claimed, in either the state table or the resource
            // table.
            Assert.Equal("RILCTL_P1", TestDb.Run("SELECT GROUP_CONCAT(FINTERID) FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID IN ('RILCTL_P10','RILCTL_P1') AND FCOMPUTERID='RILCTL_PPHONE'").Rows[0][0].ToString());
            Assert.Equal("RILCTL_P1", TestDb.Run("SELECT GROUP_CONCAT(FINTERID) FROM T_ENG_RESOURCE WHERE FINTERID IN ('RILCTL_P10','RILCTL_P1') AND FCOMPUTERID='RILCTL_PPHONE'").Rows[0][0].ToString());
        }

        [Fact]
        public void SubmitEmployee_takes_team_and_shift_from_a_night_shift_that_spans_midnight()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_ENG_RESOURCE WHERE FINTERID='RILCTL_N'");
            // The resource has no FCOMPUTERID; the phone link comes only from the work-state row
            // inserted next.
            TestDb.Run("INSERT INTO T_ENG_RESOURCE (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,FISREPAIR) VALUES ('RILCTL_N','RILCTL_N','press',40,0,0)");
            TestDb.Run("DELETE FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID='RILCTL_N'");
            TestDb.Run("INSERT INTO T_SFC_RESOURCEWORKSTATE (FINTERID,FSTATUSTIME,FREPORTQTY,FCOMPUTERID) VALUES ('RILCTL_N',NOW(),0,'RILCTL_NPHONE')");
            TestDb.Run("DELETE FROM T_SFC_RESOURCEWORKEMP WHERE FRESOURCEID='RILCTL_N'");
            TestDb.Run("DELETE FROM T_HR_EMPINFO WHERE FINTERID='RILCTL_NE'");
            TestDb.Run("INSERT INTO T_HR_EMPINFO (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,C_YMD) VALUES ('RILCTL_NE','RILCTL_NE','worker',40,0,NOW())");
            TestDb.Run("DELETE FROM T_PRD_SHIFTGROUP WHERE FINTERID='RILCTL_NT'");
            TestDb.Run("INSERT INTO T_PRD_SHIFTGROUP (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,C_YMD) VALUES ('RILCTL_NT','RILCTL_NT','team',40,0,NOW())");
            TestDb.Run("DELETE FROM T_PRD_SHIFTGROUPENTRY WHERE FINTERID='RILCTL_NT'");
            // Roster row putting the employee in team NT; the answer's teamno is expected to come
            // from this.
            TestDb.Run("INSERT INTO T_PRD_SHIFTGROUPENTRY (FINTERID,FEMPID) VALUES ('RILCTL_NT','RILCTL_NE')");
            // The only active shift begins at noon and ends a second before the next noon, so it
            // crosses midnight and holds the time of the call whenever the test runs.
            TestDb.Run("UPDATE T_ENG_SHIFTSLICE SET FSTATUS=0 WHERE FSTATUS=40");
            // A slice from 12:00:00 to 11:59:59 covers every time of day except 11:59:59 to
            // 12:00:00, so the call almost always falls inside it.
            TestDb.Run("DELETE FROM T_ENG_SHIFTSLICE WHERE FINTERID='RILCTL_NS'");
            TestDb.Run("INSERT INTO T_ENG_SHIFTSLICE (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,C_YMD,FBEGTIME,FENDTIME) VALUES ('RILCTL_NS','RILCTL_NS','night',40,0,NOW(),'12:00:00','11:59:59')");
            // The finally block removes only the inserted slice; the slices set to status 0 above
            // stay that way.
            try
            {
                // basicType 1 with no team or shift in the body, so both values must be looked up.
                var answer = HostHttp.Post(ProgramHost.Client(User), "ReportProduce/SubmitEmployee", new { phoneID = "RILCTL_NPHONE", resource = "RILCTL_N", basicType = 1, data = new[] { "RILCTL_NE" } });
                Assert.True((bool)answer["success"], (string)answer["message"]);
                // Comparing tuples checks team and shift in one assertion and shows both values on
                // failure.
                Assert.Equal(("RILCTL_NT", "RILCTL_NS"), ((string)answer["data"]["teamno"], (string)answer["data"]["shiftno"]));
            }
            finally
            {
                TestDb.Run("DELETE FROM T_ENG_SHIFTSLICE WHERE FINTERID='RILCTL_NS'");
            }
        }

        [Fact]
        public void GetConutByTCCode_gives_the_turnover_code_rest_only_for_its_own_flow_card()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_SFC_BARCODETC WHERE FTCCODE='RILCTL_TC'");
            // FQTY 50 and FTOTQTY 20 for flow card FC, so the expected rest is 50 − 20 = 30.
            TestDb.Run("INSERT INTO T_SFC_BARCODETC (FINTERID,FTCCODE,FSOURCEINTERID,FQTY,FTOTQTY) VALUES ('RILCTL_TC','RILCTL_TC','RILCTL_FC',50,20)");

            var rest = Get("ReportInfoLoad/GetConutByTCCode?flowCardId=RILCTL_FC&tcBarCode=RILCTL_TC");
            Assert.Equal(30m, (decimal)rest["data"]);

            // The same code asked for under a different flow card must fail. The code 404 and the
            // exact message appear only in the JSON body.
            var other = Get("ReportInfoLoad/GetConutByTCCode?flowCardId=RILCTL_OTHER&tcBarCode=RILCTL_TC");
            Assert.False((bool)other["success"]);
            Assert.Equal(404, (int)other["statusCode"]);
            Assert.Equal("该周转码不属于当前工序识别码!", (string)other["message"]);
        }

        [Fact]
        public void GetReportMessage_lists_only_messages_addressed_to_the_user_employee()
        {
            // The second argument ties the user to employee E1, whom the message filter is
            // expected to match.
            TestDb.User(User, "RILCTL_E1");
            TestDb.Run("DELETE FROM T_HR_EMPINFO WHERE FINTERID IN ('RILCTL_E1','RILCTL_E2')");
            TestDb.Run("INSERT INTO T_HR_EMPINFO (FINTERID,FNUMBER,FNAME) VALUES ('RILCTL_E1','RILCTL_E1','One'),('RILCTL_E2','RILCTL_E2','Two')");
            TestDb.Run("DELETE FROM T_SFC_MESSAGE WHERE FNUMBER LIKE 'RILCTL_%'");
            // M1 lists E1 second in its comma-separated FEMPIDS, so a match must search the whole
            // list, not only its start. M2 names only E2. @p0 binds User as C_USER.
            TestDb.Run("INSERT INTO T_SFC_MESSAGE (FNUMBER,FTITLE,FCONTENT,FEMPIDS,C_USER,C_YMD) VALUES "
                       + "('RILCTL_M1','Mould','Change at 10','RILCTL_E2,RILCTL_E1',@p0,NOW()),('RILCTL_M2','Other','Not yours','RILCTL_E2',@p0,NOW())", User);

            var answer = Get("ReportInfoLoad/GetReportMessage?loginId=" + User + "&page=1&size=10");
            Assert.True((bool)answer["success"]);
            // totalCount is 1 because only M1 names E1.
            Assert.Equal(1, (int)answer["data"]["totalCount"]);
            Assert.Equal("RILCTL_M1", (string)answer["data"]["listReportMessage"][0]["fNumber"]);
        }
    }
}

/*
 * Calls three read endpoints with GET through an HTTP client logged in as RILCTL_USER, and parses
 * each reply into a JSON object with success, data, message and statusCode. Each fact deletes and
 * re-inserts its own RILCTL-prefixed rows first, so facts do not depend on one another and repeat
 * cleanly.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class ReportInfoLoadControllerTest
    {
        private const string User = "RILCTL_USER";

        /// <summary>
        /// Blocks on the async call with .Result; GetStringAsync throws on a non-success HTTP
        /// status, so error cases must come back as a body with success false.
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
            // R1 is active and not under repair; R2 has FISREPAIR 1, so only R1 is expected back.
            TestDb.Run("INSERT INTO T_ENG_RESOURCE (FINTERID,FNUMBER,FNAME,FCOMPUTERID,FSTATUS,FDELETED,FISREPAIR) VALUES "
                       + "('RILCTL_R1','RILCTL_R1','Press','RILCTL_PHONE',40,0,0),('RILCTL_R2','RILCTL_R2','Lathe','',40,0,1)");
            TestDb.Run("DELETE FROM T_ENG_WORKCENTER WHERE FINTERID='RILCTL_WC'");
            TestDb.Run("INSERT INTO T_ENG_WORKCENTER (FINTERID,FNUMBER,FNAME) VALUES ('RILCTL_WC','RILCTL_WC','Line')");
            TestDb.Run("DELETE FROM T_ENG_WORKCENTERENTRY WHERE FINTERID='RILCTL_WC'");
            TestDb.Run("INSERT INTO T_ENG_WORKCENTERENTRY (FINTERID,FRESOURCEID) VALUES ('RILCTL_WC','RILCTL_R1'),('RILCTL_WC','RILCTL_R2')");

            // The data parameter is a URL-encoded JSON array of work-centre ids, ["RILCTL_WC"].
            var answer = Get("ReportInfoLoad/QueryResourceByWorkCenter?data=%5B%22RILCTL_WC%22%5D");
            Assert.True((bool)answer["success"]);
            var list = (JArray)answer["data"];
            Assert.Single(list);
            // fname joins the resource number and name with " | ".
            Assert.Equal("RILCTL_R1 | Press", (string)list[0]["fname"]);
            Assert.Equal("RILCTL_PHONE", (string)list[0]["fphoneid"]);
        }

        [Fact]
        public void GetConutByTCCode_gives_the_turnover_code_rest_only_for_its_own_flow_card()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_SFC_BARCODETC WHERE FTCCODE='RILCTL_TC'");
            // The remaining quantity is FQTY − FTOTQTY = 50 − 20 = 30, returned only when
            // flowCardId matches FSOURCEINTERID.
            TestDb.Run("INSERT INTO T_SFC_BARCODETC (FINTERID,FTCCODE,FSOURCEINTERID,FQTY,FTOTQTY) VALUES ('RILCTL_TC','RILCTL_TC','RILCTL_FC',50,20)");

            var rest = Get("ReportInfoLoad/GetConutByTCCode?flowCardId=RILCTL_FC&tcBarCode=RILCTL_TC");
            Assert.Equal(30m, (decimal)rest["data"]);

            // A flow card other than the code's source yields success false and statusCode 404
            // inside the body.
            var other = Get("ReportInfoLoad/GetConutByTCCode?flowCardId=RILCTL_OTHER&tcBarCode=RILCTL_TC");
            Assert.False((bool)other["success"]);
            Assert.Equal(404, (int)other["statusCode"]);
            Assert.Equal("该周转码不属于当前工序识别码!", (string)other["message"]);
        }

        [Fact]
        public void GetReportMessage_lists_only_messages_addressed_to_the_user_employee()
        {
            // Links the login to employee E1.
            TestDb.User(User, "RILCTL_E1");
            TestDb.Run("DELETE FROM T_HR_EMPINFO WHERE FINTERID IN ('RILCTL_E1','RILCTL_E2')");
            TestDb.Run("INSERT INTO T_HR_EMPINFO (FINTERID,FNUMBER,FNAME) VALUES ('RILCTL_E1','RILCTL_E1','One'),('RILCTL_E2','RILCTL_E2','Two')");
            TestDb.Run("DELETE FROM T_SFC_MESSAGE WHERE FNUMBER LIKE 'RILCTL_%'");
            // FEMPIDS is a comma-separated list. M1 names E1 in second place and M2 does not name
            // it at all, so the count of 1 requires matching an id that is not first in the list.
            TestDb.Run("INSERT INTO T_SFC_MESSAGE (FNUMBER,FTITLE,FCONTENT,FEMPIDS,C_USER,C_YMD) VALUES "
                       + "('RILCTL_M1','Mould','Change at 10','RILCTL_E2,RILCTL_E1',@p0,NOW()),('RILCTL_M2','Other','Not yours','RILCTL_E2',@p0,NOW())", User);

            var answer = Get("ReportInfoLoad/GetReportMessage?loginId=" + User + "&page=1&size=10");
            Assert.True((bool)answer["success"]);
            Assert.Equal(1, (int)answer["data"]["totalCount"]);
            Assert.Equal("RILCTL_M1", (string)answer["data"]["listReportMessage"][0]["fNumber"]);
        }
    }
}

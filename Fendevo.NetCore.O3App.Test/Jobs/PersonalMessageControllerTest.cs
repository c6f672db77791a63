/*
 * Checks the personal-message endpoints against seeded rows. The constructor resets and inserts
 * one employee and four messages addressed to it. Each test then calls the endpoints over HTTP as
 * User and reads the JSON. The expected counts and order follow from the seeded dates and
 * statuses, so changing those rows changes the assertions.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class PersonalMessageControllerTest
    {
        /// <summary>
        /// Login name for the client and the userId query value; the constructor ties it to
        /// employee number J9PMEMP.
        /// </summary>
        private const string User = "J9PMUSER";

        public PersonalMessageControllerTest()
        {
            TestDb.User(User, "J9PMEMP");
            // xUnit runs the constructor before every test, so each seed row is deleted before it
            // is inserted to avoid duplicate keys.
            TestDb.Run("DELETE FROM T_HR_EMPINFO WHERE FINTERID='J9PMEMPID'");
            TestDb.Run("INSERT INTO T_HR_EMPINFO (FINTERID,FNUMBER,FNAME) VALUES ('J9PMEMPID','J9PMEMP','receiver')");
            // Clears every J9PM message so that sumcount counts only the four rows inserted next.
            TestDb.Run("DELETE FROM SYS_PRESONINFO WHERE FNUMBER LIKE 'J9PM%'");
            // two recent messages (one unread: status 2), one too old, one of status 4 (not listed)
            TestDb.Run(@"INSERT INTO SYS_PRESONINFO (FNUMBER,FNAME,C_YMD,FINFOSTATUS,FCONTENT,FMESSAGETYPE,FRECEIVER) VALUES
                ('J9PM1','new',@p0,'2','c1','1','J9PMEMPID'),('J9PM2','older',@p1,'1','c2','1','J9PMEMPID'),
                ('J9PM3','too old',@p2,'2','c3','1','J9PMEMPID'),('J9PM4','done',@p0,'4','c4','1','J9PMEMPID')",
                DateTime.Now, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(-40));
        }

        [Fact]
        public void Messages_of_the_last_30_days_are_listed_paged_and_marked()
        {
            var client = ProgramHost.Client(User);
            // Only J9PM1 and J9PM2 are listed, newest first: J9PM3 is 40 days old, outside the
            // 30-day window, and J9PM4 has status 4.
            var all = HostHttp.Get(client, $"PersonalMessage/GetAllPersonalMessage?userId={User}&pageNum=1&pageCount=10")["data"];
            Assert.Equal(2, (int)all["sumcount"]);
            Assert.Equal(new[] { "J9PM1", "J9PM2" }, all["data"].Select(m => (string)m["fnumber"]));
            Assert.Equal("receiver", (string)all["data"][0]["freceivername"]);
            // pageNum=2 with pageCount=1 skips the first row, so only J9PM2 remains.
            var page2 = HostHttp.Get(client, $"PersonalMessage/GetAllPersonalMessage?userId={User}&pageNum=2&pageCount=1")["data"];
            Assert.Equal(new[] { "J9PM2" }, page2["data"].Select(m => (string)m["fnumber"]));
            // Within the window only J9PM1 has status 2, so the unread count is 1; J9PM3 also has
            // status 2 but is too old to count.
            Assert.Equal(1, (int)HostHttp.Get(client, $"PersonalMessage/GetCountUnReadPersonalMessage?userId={User}")["data"]["sumcount"]);

            // Type 3 sets FINFOSTATUS to 3 for each number in MeaasgeNoList, so J9PM1 stops
            // counting as unread and the count drops to 0.
            var updated = HostHttp.Post(client, "PersonalMessage/UpdatePersonalMessage", new { MeaasgeNoList = new[] { "J9PM1" }, Type = 3 })["data"];
            Assert.Equal("3", (string)updated["data"][0]["finfostatus"]);
            Assert.Equal(0, (int)HostHttp.Get(client, $"PersonalMessage/GetCountUnReadPersonalMessage?userId={User}")["data"]["sumcount"]);
        }

        [Fact]
        public void Wrong_input_is_refused()
        {
            var client = ProgramHost.Client(User);
            // A missing userId, an unknown user, a Type other than 3 or 4, and an empty number
            // list are each refused through the message field.
            Assert.Equal("登录人不能为空!", (string)HostHttp.Get(client, "PersonalMessage/GetAllPersonalMessage?pageNum=1&pageCount=10")["message"]);
            Assert.Equal("该用户不存在", (string)HostHttp.Get(client, "PersonalMessage/GetAllPersonalMessage?userId=J9NOUSER&pageNum=1&pageCount=10")["message"]);
            Assert.Equal("操作类型必须是3 ,或者4", (string)HostHttp.Post(client, "PersonalMessage/UpdatePersonalMessage", new { MeaasgeNoList = new[] { "J9PM1" }, Type = 2 })["message"]);
            Assert.Equal("请传入更新的消息编号", (string)HostHttp.Post(client, "PersonalMessage/UpdatePersonalMessage", new { MeaasgeNoList = new string[0], Type = 3 })["message"]);
            // Neither refused update touched J9PM1, so it still holds its seeded status 2.
            Assert.Equal("2", (string)TestDb.Run("SELECT FINFOSTATUS FROM SYS_PRESONINFO WHERE FNUMBER='J9PM1'").Rows[0][0]);
        }
    }
}

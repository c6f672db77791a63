/*
 * Tests the SysMessage endpoints: user messages with per-user read marks, news, and notices.
 * Before each test the constructor rebuilds four messages and clears this user's read marks. That
 * gives a known unread count and an empty read list. Reading a message through UpdateMessageStatus
 * moves it from the unread count to the read list, and the same call also marks news read.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>Runs apart from the other test of SYS_ENANNOU, whose newest rows both read.</summary>
    [Collection("Announcements")]
    public class SysMessageControllerTest
    {
        private const string User = "J9SMUSER";

        public SysMessageControllerTest()
        {
            TestDb.User(User);
            // The J9 pattern also removes J9SM rows from earlier runs. Read marks are cleared only
            // for this user.
            TestDb.Run("DELETE FROM SYS_USERMESSAGE WHERE FINTERID LIKE 'J9%'");
            TestDb.Run("DELETE FROM SYS_USERMESSAGEREAD WHERE FREADUSER=@p0", User);
            // one to the user, one to all (older), one to someone else, one deleted
            TestDb.Run(@"INSERT INTO SYS_USERMESSAGE (FINTERID,FTITLE,FINFO,FDATETIME,FFROMUSER,FTOUSER,FISALL,FDELETED) VALUES
                ('J9SM1','mine','a',@p0,'admin',@p1,0,0),('J9SM2','all','b',@p2,'admin','',1,0),
                ('J9SM3','other','c',@p0,'admin','J9SMOTHER',0,0),('J9SM4','gone','d',@p0,'admin',@p1,0,1)",
                DateTime.Now, User, DateTime.Now.AddHours(-1));
        }

        [Fact]
        public void Reading_a_message_moves_it_from_unread_to_read()
        {
            var client = ProgramHost.Client(User);
            // The unread count is 2: J9SM1 addressed to the user and J9SM2 sent to all. The
            // message for J9SMOTHER and the deleted one are left out.
            Assert.Equal(2, (int)HostHttp.Get(client, "SysMessage/GetAllUserMessageUnReadCount")["data"][0]["num"]);
            // GetAllUserMessage lists only read messages, so it is empty before any read.
            Assert.Empty(HostHttp.Get(client, "SysMessage/GetAllUserMessage?pageNum=1&pageCount=10")["data"]);

            var status = HostHttp.Get(client, "SysMessage/UpdateMessageStatus?fInterid=J9SM2")["data"];
            Assert.Equal(User, (string)status[0]["freaduser"]);
            // Reading J9SM2 a second time adds no row: the next count is 2 for two distinct
            // messages.
            HostHttp.Get(client, "SysMessage/UpdateMessageStatus?fInterid=J9SM2");
            HostHttp.Get(client, "SysMessage/UpdateMessageStatus?fInterid=J9SM1");
            Assert.Equal(2, TestDb.Run("SELECT * FROM SYS_USERMESSAGEREAD WHERE FREADUSER=@p0", User).Rows.Count);

            Assert.Equal(0, (int)HostHttp.Get(client, "SysMessage/GetAllUserMessageUnReadCount")["data"][0]["num"]);
            var read = HostHttp.Get(client, "SysMessage/GetAllUserMessage?pageNum=1&pageCount=10")["data"];
            // Newest first: J9SM1 (now) comes before J9SM2 (an hour earlier).
            Assert.Equal(new[] { "J9SM1", "J9SM2" }, read.Select(m => (string)m["finterid"]));
            Assert.True((bool)read[0]["fisread"]);
            // pageNum is 1-based. With one message per page, page 2 holds the second message.
            var page2 = HostHttp.Get(client, "SysMessage/GetAllUserMessage?pageNum=2&pageCount=1")["data"];
            Assert.Equal(new[] { "J9SM2" }, page2.Select(m => (string)m["finterid"]));
        }

        [Fact]
        public void News_and_notices_list_confirmed_rows()
        {
            TestDb.Run("DELETE FROM SYS_NEWS WHERE FBILLNO LIKE 'J9SMN%'");
            // The check date far in the future puts J9SMN1 first in the newest-first list. The
            // draft (status 10) is never listed.
            TestDb.Run("INSERT INTO SYS_NEWS (FBILLNO,FNAME,FSTATUS,FCHECKDATE) VALUES ('J9SMN1','news',40,@p0),('J9SMN2','draft',10,@p0)", DateTime.Now.AddYears(60));
            TestDb.Run("DELETE FROM SYS_ENANNOU WHERE FBILLNO LIKE 'J9SMA%'");
            // J9SMA1 has a two-byte image and a later date than J9SMA2. J9SMA3 is a draft.
            TestDb.Run(@"INSERT INTO SYS_ENANNOU (FBILLNO,FNAME,FIMAGE,FCHECKDATE,FSTATUS,FCONTENT,UID) VALUES
                ('J9SMA1','first',@p0,@p1,40,'body','J9SMU1'),('J9SMA2','second',NULL,@p2,40,'body2','J9SMU2'),('J9SMA3','draft',NULL,@p1,10,'x','J9SMU3')",
                new byte[] { 1, 2 }, DateTime.Now.AddYears(60), DateTime.Now.AddYears(59));
            var client = ProgramHost.Client(User);

            var news = HostHttp.Get(client, "SysMessage/GetAllNewsBulletinUnRead?pageNum=1&pageCount=1")["data"];
            Assert.Equal(new[] { "J9SMN1" }, news.Select(n => (string)n["fbillno"]));
            HostHttp.Get(client, "SysMessage/UpdateMessageStatus?fInterid=J9SMN1");
            Assert.DoesNotContain(HostHttp.Get(client, "SysMessage/GetAllNewsBulletinUnRead?pageNum=1&pageCount=100")["data"], n => (string)n["fbillno"] == "J9SMN1");

            var one = HostHttp.Get(client, "SysMessage/Notice?basicType=3&UID=J9SMU1")["data"].Single();
            // Bytes 01 02 encode in Base64 as "AQI=".
            Assert.Equal("AQI=", (string)one["fimagebase64"]);
            var all = HostHttp.Get(client, "SysMessage/Notice?basicType=1")["data"].Select(n => (string)n["uid"]).ToList();
            Assert.DoesNotContain("J9SMU3", all);
            // Only approved notices are listed, newest first, so J9SMU2 directly follows J9SMU1.
            Assert.Equal(all.IndexOf("J9SMU1") + 1, all.IndexOf("J9SMU2"));
            // Using a page size of 1 and J9SMU2's 1-based position in the full list as pageIndex
            // must return exactly J9SMU2.
            var page = HostHttp.Get(client, "SysMessage/Notice?basicType=2&pageSize=1&pageIndex=" + (all.IndexOf("J9SMU2") + 1))["data"].Single();
            Assert.Equal("J9SMU2", (string)page["uid"]);
        }

        [Fact]
        public void Notice_checks_its_category_and_paging()
        {
            var client = ProgramHost.Client(User);
            // A non-numeric category is refused. Type 2 without pageIndex and type 3 without UID
            // each get their own message.
            Assert.Equal("类别信息错误，值设定有误", (string)HostHttp.Get(client, "SysMessage/Notice?basicType=x")["message"]);
            Assert.Equal("页码信息错误，未定义", (string)HostHttp.Get(client, "SysMessage/Notice?basicType=2&pageSize=5")["message"]);
            Assert.Equal("UID信息错误，未定义", (string)HostHttp.Get(client, "SysMessage/Notice?basicType=3")["message"]);
        }
    }
}

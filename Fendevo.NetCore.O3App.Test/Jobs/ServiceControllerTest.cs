/*
 * Tests the Service routes over HTTP clients from `ProgramHost`: the menus and favorites filtered
 * by role permissions, the login lookups, the news, the version check, the idempotency guard and
 * the number rule used for favorites. The constructor runs before every test, because xUnit builds
 * a new instance for each test. It deletes and reseeds all `J9SVC` rows, so every test starts from
 * the same four programs and the same permission rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>Runs apart from the other test of SYS_ENANNOU, whose newest rows both read.</summary>
    [Collection("Announcements")]
    public class ServiceControllerTest
    {
        /// <summary>
        /// Every seeded id starts with `J9SVC`, which is the prefix the cleanup `LIKE` patterns
        /// match.
        /// </summary>
        private const string User = "J9SVCUSER";

        public ServiceControllerTest()
        {
            TestDb.User(User, "J9SVCEMP");
            TestDb.Run("DELETE FROM SYS_PROGRAMCYCLE WHERE FINTERID LIKE 'J9SVC%'");
            TestDb.Run("DELETE FROM SYS_BILLTEMPLATE WHERE FINTERID LIKE 'J9SVC%'");
            TestDb.Run("DELETE FROM SYS_USERROLERELATION WHERE USER_ID=@p0", User);
            TestDb.Run("DELETE FROM SYS_USERPERMISSION WHERE FROLEID='J9SVCROLE'");
            TestDb.Run("DELETE FROM SYS_PRGWORKBENCH WHERE USER_ID=@p0", User);
            // Each tuple holds the program suffix (also used as its sequence), the program type
            // (also used as its group suffix) and `SHOW_YN`. Programs 1 to 3 fall in `J9SVCGROUP3`
            // with type 3, program 3 is hidden, and program 4 falls in `J9SVCGROUP5` with type 5.
            foreach (var p in new[] { ("1", "3", "Y"), ("2", "3", "Y"), ("3", "3", "N"), ("4", "5", "Y") })
            {
                TestDb.Run("INSERT INTO SYS_PROGRAMCYCLE (FINTERID,FNUMBER,FNAME,FGNAME,FTYPE,FPRTYPE,SHOW_YN,RO_CSEQ,FPARENT,FPARENTNA,FPARENTSEQ) VALUES (@p0,@p1,@p2,'','1',@p3,@p4,@p5,@p6,@p6,'9')",
                    "J9SVCP" + p.Item1, "J9SVC_PRG" + p.Item1, "Program " + p.Item1, p.Item2, p.Item3, p.Item1, "J9SVCGROUP" + p.Item2);
                // Each program gets a bill template matched on its number, with web path `web/`
                // followed by its suffix.
                TestDb.Run("INSERT INTO SYS_BILLTEMPLATE (FINTERID,FNUMBER,FWEBBILL) VALUES (@p0,@p1,@p2)", "J9SVCT" + p.Item1, "J9SVC_PRG" + p.Item1, "web/" + p.Item1);
            }
            TestDb.Run("INSERT INTO SYS_USERROLERELATION (USER_ID,FROLEID) VALUES (@p0,'J9SVCROLE')", User);
            // program 1 and 4 are granted (PR_CODE P), program 2 only has another code, program 3 is hidden
            TestDb.Run("INSERT INTO SYS_USERPERMISSION (FROLEID,PRG_ID,PR_CODE) VALUES ('J9SVCROLE','j9svc_prg1','P'),('J9SVCROLE','J9SVC_PRG2','X'),('J9SVCROLE','J9SVC_PRG3','P'),('J9SVCROLE','J9SVC_PRG4','P')");
        }

        [Fact]
        public void Main_menu_and_favorites_keep_the_granted_programs_only()
        {
            var client = ProgramHost.Client(User);
            var menu = HostHttp.Post(client, "Service/GetMainMenu", null);
            Assert.Equal(0, (int)menu["errcode"]);
            var group = menu["data"].Single(g => (string)g["key"] == "J9SVCGROUP3");
            // Group 3 lists only `PRG1`, because program 2 lacks code P and program 3 is hidden.
            Assert.Equal(new[] { "J9SVC_PRG1" }, group["submenus"].Select(s => (string)s["key"]));

            Assert.Equal(0, (int)HostHttp.Post(client, "Service/SetFavorites", "J9SVCP1")["errcode"]);
            // Program 2 is added as a favorite even though it is not granted, and program 1 is
            // added a second time.
            HostHttp.Post(client, "Service/SetFavorites", "J9SVCP2");
            HostHttp.Post(client, "Service/SetFavorites", "J9SVCP1");
            // Only two rows exist, so the repeated program 1 did not add a row.
            Assert.Equal(2, TestDb.Run("SELECT FBILLNO FROM SYS_PRGWORKBENCH WHERE USER_ID=@p0", User).Rows.Count);
            var favorites = HostHttp.Post(client, "Service/GetFavoritesMenu", null)["data"];
            // The favorites menu shows only program 1, because program 2's row is filtered out for
            // lack of a grant.
            Assert.Equal(new[] { "J9SVCP1" }, favorites.Select(f => (string)f["id"]));

            HostHttp.Post(client, "Service/DelFavorites", "J9SVCP1");
            // After program 1 is removed, the menu is empty even though program 2's row remains.
            Assert.Empty(HostHttp.Post(client, "Service/GetFavoritesMenu", null)["data"]);
        }

        [Fact]
        public void All_menu_takes_the_asked_program_types()
        {
            var client = ProgramHost.Client(User);
            // Asking only for type 5 returns group 5 and leaves out group 3, even though program 1
            // in group 3 is granted.
            var data = HostHttp.Post(client, "Service/GetAllMenu", new { fPRTypes = new[] { "5" } })["data"];
            Assert.Contains(data["mainmenu"], g => (string)g["key"] == "J9SVCGROUP5");
            Assert.DoesNotContain(data["mainmenu"], g => (string)g["key"] == "J9SVCGROUP3");
        }

        [Fact]
        public void Login_related_routes_answer_from_the_config_and_the_user_rows()
        {
            TestDb.Run("DELETE FROM SYS_ORGSTRUCTURE WHERE FINTERID LIKE 'J9SVCORG%'");
            TestDb.Run("DELETE FROM SYS_USERORG WHERE USER_ID=@p0", User);
            // Two organisations are seeded, but the user is linked to the second one only.
            TestDb.Run("INSERT INTO SYS_ORGSTRUCTURE (FINTERID,FNUMBER,FNAME) VALUES ('J9SVCORG1','J9SVCO1','one'),('J9SVCORG2','J9SVCO2','two')");
            TestDb.Run("INSERT INTO SYS_USERORG (USER_ID,FORGID) VALUES (@p0,'J9SVCORG2')", User);
            var client = ProgramHost.Client(User);

            // `dbaias` is the key as the route returns it.
            Assert.Contains(HostHttp.Post(client, "Service/GetDBInfo", null)["data"], d => (string)d["dbaias"] == "ERP");
            Assert.Equal(User, (string)HostHttp.Get(client, "Service/GetUserInfo")["data"]["user_id"]);
            // The per-user list holds only the linked organisation, while `GetSysOrg` and the
            // `ERP` alias list both include the unlinked one.
            Assert.Equal(new[] { "J9SVCORG2" }, HostHttp.Get(client, "Service/GetSysOrgForUser")["data"].Select(o => (string)o["finterid"]));
            Assert.Contains(HostHttp.Post(client, "Service/GetSysOrg", null)["data"], o => (string)o["finterid"] == "J9SVCORG1");
            Assert.Contains(HostHttp.Post(client, "Service/GetSysOrgForDB", "ERP")["data"], o => (string)o["finterid"] == "J9SVCORG1");
            // An alias that is not configured gets an `errcode` of 400.
            Assert.Equal(400, (int)HostHttp.Post(client, "Service/GetSysOrgForDB", "J9NOALIAS")["errcode"]);
        }

        [Fact]
        public void News_are_the_five_latest_confirmed_notices()
        {
            TestDb.Run("DELETE FROM SYS_ENANNOU WHERE FBILLNO LIKE 'J9SVCN%'");
            for (var i = 1; i <= 7; i++)
            {
                // Dates 90 years ahead, plus `i` days, place these seven notices above any other
                // rows. Notice 7 has status 10 rather than 40, so it is left out even though it is
                // the newest.
                TestDb.Run("INSERT INTO SYS_ENANNOU (FBILLNO,FNAME,FCHECKDATE,FSTATUS) VALUES (@p0,'n',@p1,@p2)", "J9SVCN" + i, DateTime.Now.AddYears(90).AddDays(i), i == 7 ? 10 : 40);
            }
            var news = HostHttp.Post(ProgramHost.Client(User), "Service/GetNews", null)["data"];
            // The route returns newest first and stops at five, so the result is 6 down to 2.
            Assert.Equal(new[] { "J9SVCN6", "J9SVCN5", "J9SVCN4", "J9SVCN3", "J9SVCN2" }, news.Select(n => (string)n["fbillno"]));
        }

        [Fact]
        public void Version_update_compares_with_the_last_version_file()
        {
            // The version file is written to the current directory before the client is built. The
            // test then compares against version 1.2.0.
            File.WriteAllText(Path.Combine(Directory.GetCurrentDirectory(), "LastAppVersionInfo.json"),
                "{\"LastVersion\":{\"version\":\"1.2.0\",\"downloadIOSUrl\":\"ios-url\",\"downloadAndroidUrl\":\"apk-url\"}}");
            var client = ProgramHost.Client();
            // 1.1.9 is below 1.2.0, so `isupdate` is true and the Android URL is returned.
            var older = HostHttp.Post(client, "Service/version_update", new { version = "1.1.9" });
            Assert.True((bool)older["isupdate"]);
            Assert.Equal("apk-url", (string)older["downloadandroidurl"]);
            Assert.False((bool)HostHttp.Post(client, "Service/version_update", new { version = "1.2.0" })["isupdate"]);
            // An equal version and a body with no version both give an `isupdate` of false.
            Assert.False((bool)HostHttp.Post(client, "Service/version_update", new { })["isupdate"]);
            Assert.Contains("WebApi", client.GetStringAsync("Service/Index").Result);
        }

        [Fact]
        public void Idempotent_test_refuses_a_second_call_from_the_same_device_while_the_first_runs()
        {
            var first = ProgramHost.Client(User);
            var second = ProgramHost.Client(User);
            foreach (var c in new[] { first, second })
            {
                // Both clients send the same IP but different ids, and the second call is still
                // refused.
                c.DefaultRequestHeaders.Add("IdempotencyKey_IP", "10.9.0.1");
                c.DefaultRequestHeaders.Add("IdempotencyKey_ID", Guid.NewGuid().ToString());
            }
            var running = Task.Run(() => HostHttp.Post(first, "Service/IdempotentTest", null));
            // The 1.5 s wait is meant to let the second call arrive while the first is still
            // running. The refusal is expected only in that window.
            Task.Delay(1500).Wait();
            // The second call is answered with a status code of 102, and the first call still
            // succeeds.
            Assert.Equal(102, (int)HostHttp.Post(second, "Service/IdempotentTest", null)["statuscode"]);
            Assert.True((bool)running.Result["success"]);
        }

        [Fact]
        public void A_favorite_number_date_segment_whose_field_the_row_lacks_takes_today()
        {
            // The `WESYSA05` rule is replaced by a two-segment rule and removed again in
            // `finally`, so other favorite tests use the rule as it was before.
            TestDb.Run("DELETE FROM SYS_LISTCODEENTRY WHERE FCLASSTYPEID='WESYSA05'");
            // rule: date (FDATE, which the favorite row does not carry) as yyyyMMdd, then a 4-digit serial
            TestDb.Run("INSERT INTO SYS_LISTCODEENTRY (FCLASSTYPEID,FENTRYID,FTYPE,FIELDID,FVALUE,ISSERIAL,ISMEMBER,FLENGHT,FORMATSTRING,FCHAR,FCHARALIGNMENT,FCODECONTRAST) VALUES ('WESYSA05',1,'3','FDATE','',1,1,8,'yyyyMMdd','','',''),('WESYSA05',2,'4','','',0,1,4,'','','','')");
            try
            {
                Assert.Equal(0, (int)HostHttp.Post(ProgramHost.Client(User), "Service/SetFavorites", "J9SVCP1")["errcode"]);
                // The new workbench row's bill number starts with today's date in `yyyyMMdd` form,
                // because the row has no `FDATE` of its own.
                Assert.StartsWith(DateTime.Now.ToString("yyyyMMdd"), (string)TestDb.Run("SELECT FBILLNO FROM SYS_PRGWORKBENCH WHERE USER_ID=@p0", User).Rows[0][0]);
            }
            finally
            {
                TestDb.Run("DELETE FROM SYS_LISTCODEENTRY WHERE FCLASSTYPEID='WESYSA05'");
            }
        }

        [Fact]
        public void Idempotent_test_refuses_a_second_call_from_the_same_device_in_an_open_month_of_the_closed_year()
        {
            // the books are closed up to May 1990; the bills are dated August 1990
            TestDb.Run("DELETE FROM T_GL_CLOSEACCOUNT WHERE FYEAR=1990");
            // Period 5 of 1990 is closed, while the bills below are dated in period 8.
            TestDb.Run("INSERT INTO T_GL_CLOSEACCOUNT (FYEAR,FPERIOD) VALUES (1990,5)");
            try
            {
                var first = ProgramHost.Client(User);
                var second = ProgramHost.Client(User);
                foreach (var c in new[] { first, second })
                {
                    c.DefaultRequestHeaders.Add("IdempotencyKey_IP", "10.9.0.2");
                    c.DefaultRequestHeaders.Add("IdempotencyKey_ID", Guid.NewGuid().ToString());
                }
                // The body carries `FDate` in `yyyy/MM/dd` form. Otherwise it follows the earlier
                // idempotency test, with another IP.
                var bill = new { FDate = "1990/08/01" };
                var running = Task.Run(() => HostHttp.Post(first, "Service/IdempotentTest", bill));
                Task.Delay(1500).Wait();
                Assert.Equal(102, (int)HostHttp.Post(second, "Service/IdempotentTest", bill)["statuscode"]);
                Assert.True((bool)running.Result["success"]);
            }
            finally
            {
                // The closing row is removed even if an assertion fails.
                TestDb.Run("DELETE FROM T_GL_CLOSEACCOUNT WHERE FYEAR=1990");
            }
        }
    }
}

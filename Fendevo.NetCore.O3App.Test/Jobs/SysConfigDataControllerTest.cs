/*
 * Calls the SysConfigData endpoints of the started program as J9SCUSER, whose employee is J9SCEMP.
 * Each answer is checked against rows the test deleted and inserted under J9SC keys just before
 * the call, so leftovers from an earlier run don't change the results. Posts send upper-case field
 * names and answers are read with lower-case ones. Refusals are read from the statuscode or
 * message field of the JSON answer, and one test also sends a file to the file server and fetches
 * it back.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class SysConfigDataControllerTest
    {
        private const string User = "J9SCUSER";

        public SysConfigDataControllerTest()
        {
            // xUnit makes a new instance for each test, so the user is set up again before every
            // test.
            TestDb.User(User, "J9SCEMP");
        }

        [Fact]
        public void A_diary_entry_is_written_edited_listed_and_deleted()
        {
            // Clearing the user's diary first is what lets the later Single() calls and the final
            // count of 0 hold.
            TestDb.Run("DELETE FROM T_BD_PERSONDIARY WHERE C_USER=@p0", User);
            var client = ProgramHost.Client(User);
            HostHttp.Post(client, "SysConfigData/EditPersonDiary", new { FDATE = "2031-05-06", FNAME = "day", FCONTENT = "first", FSTARTTIME = "09:00", FENDTIME = "10:00" });
            // Single throws unless exactly one entry comes back for that date.
            var entry = HostHttp.Get(client, "SysConfigData/PersonDiary?dateTime=2031-05-06")["data"].Single();
            Assert.Equal("first", (string)entry["fcontent"]);

            // Sending the entry's FINTERID makes the same call edit the entry instead of adding
            // one, so the unfiltered list still holds one entry.
            HostHttp.Post(client, "SysConfigData/EditPersonDiary", new { FINTERID = (string)entry["finterid"], FDATE = "2031-05-06", FNAME = "day", FCONTENT = "edited", FSTARTTIME = "09:30", FENDTIME = "11:00" });
            var edited = HostHttp.Get(client, "SysConfigData/PersonDiary")["data"].Single();
            Assert.Equal(("edited", "09:30"), ((string)edited["fcontent"], (string)edited["fstarttime"]));
            // A date with no entry answers 700, and a date that can't be read as a date answers
            // 600.
            Assert.Equal(700, (int)HostHttp.Get(client, "SysConfigData/PersonDiary?dateTime=2031-05-07")["statuscode"]);
            Assert.Equal(600, (int)HostHttp.Get(client, "SysConfigData/PersonDiary?dateTime=someday")["statuscode"]);

            Assert.Equal("删除成功！", (string)HostHttp.Get(client, "SysConfigData/DelPersonDiary?interId=" + (string)entry["finterid"])["data"]);
            Assert.Equal(0, TestDb.Run("SELECT * FROM T_BD_PERSONDIARY WHERE C_USER=@p0", User).Rows.Count);
        }

        [Fact]
        public void Versions_matters_and_the_login_user_are_read_from_their_tables()
        {
            TestDb.Run("DELETE FROM T_BD_APPVERSION WHERE FINTERID LIKE 'J9SC%'");
            // App type 71 has 1.0.1 and 1.0.3, and type 72 has 9.9.9. The latest for 71 must be
            // 1.0.3, and 72's row must not be chosen.
            TestDb.Run("INSERT INTO T_BD_APPVERSION (FAPPTYPE,FVERSIONCODE,FVERSIONDOWNLOADURL,FINTERID,UID) VALUES (71,'1.0.1','old','J9SCV1','u1'),(71,'1.0.3','new','J9SCV2','u2'),(72,'9.9.9','ios','J9SCV3','u3')");
            var client = ProgramHost.Client(User);
            var latest = HostHttp.Get(client, "SysConfigData/GetLatestAppInfo?appType=71")["data"];
            Assert.Equal(("1.0.3", "new", "u2"), ((string)latest["fversioncode"], (string)latest["fversiondownloadurl"], (string)latest["uid"]));

            TestDb.Run("DELETE FROM T_BD_PERSONALMATTERS WHERE C_USER=@p0", User);
            // A Guid makes the matter text unique, so Contains finds only this run's row.
            var matter = "J9SC matter " + Guid.NewGuid();
            HostHttp.Post(client, "SysConfigData/PersonalMatter", new { FINFO = matter, FPERSONALDATE = "2031-01-01" });
            Assert.Contains(HostHttp.Get(client, "SysConfigData/PersonalMatters")["data"], m => (string)m["finfo"] == matter);
            // A matter without FPERSONALDATE is refused with 400.
            Assert.Equal(400, (int)HostHttp.Post(client, "SysConfigData/PersonalMatter", new { FINFO = "no date" })["statuscode"]);

            Assert.Equal("J9SCEMP", (string)HostHttp.Get(client, "SysConfigData/QueryLoginUserInfo?useNO=" + User)["data"]["paid"]);
            // For an unknown user the data object still comes back, with a null userid.
            Assert.Null((string)HostHttp.Get(client, "SysConfigData/QueryLoginUserInfo?useNO=J9NOUSER")["data"]["userid"]);
        }

        [Fact]
        public void Stocks_and_their_locations_are_found_by_number_and_organisation()
        {
            TestDb.Run("DELETE FROM T_BD_STOCK WHERE FINTERID LIKE 'J9SC%'");
            // J9SCS1 has locations and organisation J9SCORG; J9SCS2 has no locations and an empty
            // organisation.
            TestDb.Run("INSERT INTO T_BD_STOCK (FINTERID,FNUMBER,FNAME,FISOPENLOCATION,FCOMPANYID) VALUES ('J9SCS1','J9SCSTK1','located',1,'J9SCORG'),('J9SCS2','J9SCSTK2','plain',0,'')");
            TestDb.Run("DELETE FROM T_BD_STOCKFLEXITEM WHERE FINTERID='J9SCS1'");
            // Places are chained from item to detail to flex value. S1's item I1 uses flex F1 and
            // I2 uses F2; I1 has values A and B, and I2 has 01.
            TestDb.Run("INSERT INTO T_BD_STOCKFLEXITEM (FINTERID,FDETAILID,FFLEXID,FENTRYID) VALUES ('J9SCS1','J9SCI1','J9SCF1',1),('J9SCS1','J9SCI2','J9SCF2',2)");
            TestDb.Run("DELETE FROM T_BD_STOCKFLEXDETAIL WHERE FBODYID LIKE 'J9SCI%'");
            TestDb.Run("INSERT INTO T_BD_STOCKFLEXDETAIL (FINTERID,FBODYID,FFLEXENTRYID) VALUES ('J9SCS1','J9SCI1','J9SCE1'),('J9SCS1','J9SCI1','J9SCE2'),('J9SCS1','J9SCI2','J9SCE3')");
            TestDb.Run("DELETE FROM T_BAS_FLEXVALUESENTRY WHERE FDETAILID LIKE 'J9SCE%'");
            TestDb.Run("INSERT INTO T_BAS_FLEXVALUESENTRY (FINTERID,FDETAILID,FNUMBER) VALUES ('J9SCF1','J9SCE1','A'),('J9SCF1','J9SCE2','B'),('J9SCF2','J9SCE3','01')");
            var client = ProgramHost.Client(User);

            Assert.Equal("J9SCS1", (string)HostHttp.Get(client, "SysConfigData/SearchStock?stockNumber=J9SCSTK1&orgid=J9SCORG")["data"].Single()["finterid"]);
            // The right number with another organisation answers 700, and a missing organisation
            // answers 400.
            Assert.Equal(700, (int)HostHttp.Get(client, "SysConfigData/SearchStock?stockNumber=J9SCSTK1&orgid=J9SCOTHER")["statuscode"]);
            Assert.Equal(400, (int)HostHttp.Get(client, "SysConfigData/SearchStock?stockNumber=J9SCSTK1")["statuscode"]);

            // Each place joins a value of the first item to one of the second with the FLEXCHAR
            // parameter. The parameter is read from the table because this test doesn't set it,
            // and an absent row counts as empty, giving A+01 and B+01.
            var places = HostHttp.Get(client, "SysConfigData/SearchStockPlace?stockNumber=J9SCSTK1&orgid=J9SCORG")["data"].Select(p => (string)p["fnumber"]);
            var flexChar = TestDb.Run("SELECT FVALUE FROM SYS_PARAMETERS WHERE FNUMBER='FLEXCHAR'").Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).FirstOrDefault() ?? "";
            Assert.Equal(new[] { "A" + flexChar + "01", "B" + flexChar + "01" }, places);
            // A stock without locations answers 700.
            Assert.Equal(700, (int)HostHttp.Get(client, "SysConfigData/SearchStockPlace?stockNumber=J9SCSTK2&orgid=")["statuscode"]);
        }

        [Fact]
        public void An_uploaded_picture_is_kept_on_the_file_server_under_the_configured_folder()
        {
            // The file server URL and the upload folder are set before the upload.
            HostHttp.Parameter("SYS_DEPARAMETERS", "FileServerUrl", HostHttp.FileServerUrl);
            HostHttp.Parameter("SYS_PARAMETERS", "EQPICUpload", @"D:\Upload\EQPIC\");
            var client = ProgramHost.Client(User);
            var form = new System.Net.Http.MultipartFormDataContent();
            form.Add(new System.Net.Http.ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("j9 picture")), "file", "face.png");
            var answer = Newtonsoft.Json.Linq.JObject.Parse(client.PostAsync("SysConfigData/Upload", form).Result.Content.ReadAsStringAsync().Result);
            var url = (string)answer.GetValue("data", StringComparison.OrdinalIgnoreCase);
            var day = DateTime.Now.ToString("yyyyMMdd");
            // The URL runs server, Upload\EQPIC, FendevoTemp and today's date, in that order; the
            // expected prefix keeps the single backslash between Upload and EQPIC.
            Assert.StartsWith(HostHttp.FileServerUrl + "/Upload\\EQPIC/FendevoTemp/" + day + "/", url);
            Assert.EndsWith(".png", url);

            // The stored name is the URL's last segment, and downloading it into the temp folder
            // must give back the uploaded text.
            var name = url.Substring(url.LastIndexOf('/') + 1);
            var back = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "j9back-" + name);
            Services.CommonFunction.FileHelper.WebDownLoadFile(new Services.CommonFunction.FileUpDownInfo
            {
                SourceFilePath = @"D:\Upload\EQPIC\FendevoTemp\" + day, SourceFileName = name, TargetFilePath = System.IO.Path.GetTempPath(), TargetFileName = "j9back-" + name, ServerIP = HostHttp.FileServerUrl
            });
            Assert.Equal("j9 picture", System.IO.File.ReadAllText(back));
            // A name that isn't on the server throws O3AppException with a does-not-exist message.
            var missing = Assert.Throws<Domain.O3AppException>(() => Services.CommonFunction.FileHelper.WebDownLoadFile(new Services.CommonFunction.FileUpDownInfo
            {
                SourceFilePath = @"D:\Upload\EQPIC\FendevoTemp\" + day, SourceFileName = "none-" + name, TargetFilePath = System.IO.Path.GetTempPath(), TargetFileName = "j9none-" + name, ServerIP = HostHttp.FileServerUrl
            }));
            Assert.Contains("不存在", missing.Message);

            // A form with no file part answers success false.
            var empty = Newtonsoft.Json.Linq.JObject.Parse(client.PostAsync("SysConfigData/Upload", new System.Net.Http.MultipartFormDataContent { { new System.Net.Http.StringContent("x"), "other" } }).Result.Content.ReadAsStringAsync().Result);
            Assert.False((bool)empty.GetValue("success", StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void Empty_date_and_stock_number_are_refused()
        {
            var client = ProgramHost.Client(User);
            // An empty date and an empty stock number both answer 600.
            Assert.Equal(600, (int)HostHttp.Get(client, "SysConfigData/PersonDiary?dateTime=")["statuscode"]);
            Assert.Equal(600, (int)HostHttp.Get(client, "SysConfigData/SearchStock?stockNumber=&orgid=J9SCORG")["statuscode"]);
        }

        [Fact]
        public void Suppliers_customers_bad_reasons_and_suspend_reasons_are_listed()
        {
            TestDb.Run("DELETE FROM T_BD_SUPPLIER WHERE FINTERID='J9SCSUP'");
            TestDb.Run("INSERT INTO T_BD_SUPPLIER (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED) VALUES ('J9SCSUP','J9SCSUP1','supplier',40,0)");
            TestDb.Run("DELETE FROM T_BD_CUSTOMER WHERE FINTERID='J9SCCUS'");
            TestDb.Run("INSERT INTO T_BD_CUSTOMER (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED) VALUES ('J9SCCUS','J9SCCUS1','customer',40,0)");
            TestDb.Run("DELETE FROM T_SFC_PROCESS WHERE FINTERID='J9SCPRC'");
            TestDb.Run("INSERT INTO T_SFC_PROCESS (FINTERID,FNUMBER,FSTATUS,FDELETED) VALUES ('J9SCPRC','J9SCPRC1',40,0)");
            TestDb.Run("DELETE FROM T_SFC_PROCESSENTRY WHERE FINTERID='J9SCPRC'");
            // Bad reasons are reached through a process: the entry of process J9SCPRC names
            // J9SCBAD.
            TestDb.Run("INSERT INTO T_SFC_PROCESSENTRY (FINTERID,FBADREASONID) VALUES ('J9SCPRC','J9SCBAD')");
            TestDb.Run("DELETE FROM T_QM_BADREASONS WHERE FINTERID='J9SCBAD'");
            TestDb.Run("INSERT INTO T_QM_BADREASONS (FINTERID,FNUMBER,FNAME) VALUES ('J9SCBAD','J9SCBAD1','scratch')");
            TestDb.Run("DELETE FROM T_SFC_SUSPENDREASONS WHERE FINTERID LIKE 'J9SC%'");
            TestDb.Run("INSERT INTO T_SFC_SUSPENDREASONS (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED) VALUES ('J9SCSUS','J9SCSUS1','pause',40,0)");
            var client = ProgramHost.Client(User);
            // Ids turns each answer item into fid=fno for the given basicType and basicNO.
            string[] Ids(int type, string no) => HostHttp.Get(client, "SysConfigData/QueryResource?basicType=" + type + "&basicNO=" + no)["data"].Select(d => (string)d["fid"] + "=" + (string)d["fno"]).ToArray();

            // Types 2 and 3 with an empty number list suppliers and customers; Contains is used
            // because the tables may hold other rows.
            Assert.Contains("J9SCSUP=J9SCSUP1", Ids(2, ""));
            Assert.Contains("J9SCCUS=J9SCCUS1", Ids(3, ""));
            // Type 11 with a process id gives only that process's bad reasons, and type 13 gives
            // the matching suspend reason.
            Assert.Equal(new[] { "J9SCBAD=J9SCBAD1" }, Ids(11, "J9SCPRC"));
            Assert.Equal(new[] { "J9SCSUS=J9SCSUS1" }, Ids(13, "J9SCSUS"));
        }

        [Fact]
        public void Resources_and_printers_are_filtered_by_type_organisation_and_program()
        {
            TestDb.Run("DELETE FROM T_BD_DEPARTMENT WHERE FINTERID LIKE 'J9SC%'");
            // All three departments are in J9SCORG. D1 has the DP01_SYS property, D2 has none, and
            // D3 has status 10 instead of 40.
            TestDb.Run("INSERT INTO T_BD_DEPARTMENT (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED,FCOMPANYID,FDEPTPROPERTY) VALUES ('J9SCD1','J9SCDEP1','production',40,0,'J9SCORG','J9SCPROP'),('J9SCD2','J9SCDEP2','office',40,0,'J9SCORG',''),('J9SCD3','J9SCDEP3','draft',10,0,'J9SCORG','')");
            TestDb.Run("DELETE FROM T_BAS_ASSISTANTDATAENTRY WHERE FINTERID='J9SCPROP'");
            TestDb.Run("INSERT INTO T_BAS_ASSISTANTDATAENTRY (FINTERID,FNUMBER) VALUES ('J9SCPROP','DP01_SYS')");
            TestDb.Run("DELETE FROM T_BOS_PRINTSERVER WHERE FMODELKEY='J9SC_PRG'");
            TestDb.Run("INSERT INTO T_BOS_PRINTSERVER (FMODELKEY,FIPIF,FPRINTNAME,FEQUIPMENT,FCOMPANYID) VALUES ('J9SC_PRG','10.1.1.1','p1','MAC1','J9SCORG'),('J9SC_PRG','10.1.1.2','p2','MAC2','J9SCORG')");
            TestDb.Run("DELETE FROM T_BAS_BTPRINTER WHERE FINTERID LIKE 'J9SC%'");
            TestDb.Run("INSERT INTO T_BAS_BTPRINTER (FINTERID,FNUMBER,FNAME,FCOMPANYID,FDELETED) VALUES ('J9SCB1','J9SCBT1','bt','J9SCORG',0),('J9SCB2','J9SCBT2','bt gone','J9SCORG',1)");
            var client = ProgramHost.Client(User);
            // Department items carry fid and print server items carry fipif, so Ids falls back
            // from one to the other.
            string Ids(string url) => string.Join(",", HostHttp.Get(client, url)["data"].Select(d => (string)d["fid"] ?? (string)d["fipif"]));

            // With J9SCORG and prd_pickmtrl only D1, the DP01_SYS department, is listed. With
            // OTHER and no organisation, D1 and D2 are listed, and D3 never is.
            Assert.Equal("J9SCD1", Ids("SysConfigData/QueryResource?basicType=1&basicNO=J9SCDEP&orgId=J9SCORG&currentTranTypeq=prd_pickmtrl"));
            Assert.Equal("J9SCD1,J9SCD2", Ids("SysConfigData/QueryResource?basicType=1&basicNO=J9SCDEP&currentTranTypeq=OTHER"));
            // An unknown basicType of 99 answers 400.
            Assert.Equal(400, (int)HostHttp.Get(client, "SysConfigData/QueryResource?basicType=99&basicNO=x")["statuscode"]);

            // With IsUsedMac only the server whose FEQUIPMENT matches PhoneMAC is listed; without
            // it both are.
            Assert.Equal("10.1.1.2", Ids("SysConfigData/SysPrintIteam?PrgKey=J9SC_PRG&IsUsedMac=true&PhoneMAC=MAC2&OrgID=J9SCORG"));
            Assert.Equal("10.1.1.1,10.1.1.2", Ids("SysConfigData/SysPrintIteam?PrgKey=J9SC_PRG&IsUsedMac=false"));
            // The deleted printer B2 is left out, and a request without PrgKey is refused with a
            // message.
            Assert.Equal("J9SCB1", Ids("SysConfigData/QueryBluetooth?PrgKey=J9SC_PRG&OrgID=J9SCORG"));
            Assert.Equal("单据信息传参错误!!", (string)HostHttp.Get(client, "SysConfigData/QueryBluetooth?OrgID=J9SCORG")["message"]);
        }

        [Fact]
        public void A_located_stock_without_flex_items_has_no_places()
        {
            TestDb.Run("DELETE FROM T_BD_STOCK WHERE FINTERID='J9SCS3'");
            TestDb.Run("INSERT INTO T_BD_STOCK (FINTERID,FNUMBER,FNAME,FISOPENLOCATION,FCOMPANYID) VALUES ('J9SCS3','J9SCSTK3','new',1,'J9SCORG')");
            TestDb.Run("DELETE FROM T_BD_STOCKFLEXITEM WHERE FINTERID='J9SCS3'");
            var places = HostHttp.Get(ProgramHost.Client(User), "SysConfigData/SearchStockPlace?stockNumber=J9SCSTK3&orgid=J9SCORG");
            // A stock with locations but no flex items answers success with an empty list, not the
            // 700 the stock without locations gets; the message is shown only if the check fails.
            Assert.True((bool)places["success"], (string)places["message"]);
            Assert.Empty(places["data"]);
        }
    }
}

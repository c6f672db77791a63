/*
 * Tests the station (ESOP) endpoints: resolving a station to its resources and process codes, and
 * returning current announcements and scheduled work files. The constructor reseeds station
 * J9ESSTA with two resources, process codes for the first only, two announcements on either side
 * of today and no schedule. The last test uploads a real file through the program's FileHelper and
 * reads it back through the returned URL.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class ESOPControllerTest
    {
        private const string User = "J9ESUSER";

        public ESOPControllerTest()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_BD_ESOPSTATION WHERE FINTERID LIKE 'J9ES%'");
            TestDb.Run("INSERT INTO T_BD_ESOPSTATION (FINTERID,FNUMBER,FNAME) VALUES ('J9ESSTA','J9ES01','station')");
            TestDb.Run("DELETE FROM T_ENG_RESOURCEENTRY6 WHERE FSTATIONID='J9ESSTA'");
            TestDb.Run("INSERT INTO T_ENG_RESOURCEENTRY6 (FINTERID,FSTATIONID) VALUES ('J9ESRES1','J9ESSTA'),('J9ESRES2','J9ESSTA')");
            TestDb.Run("DELETE FROM T_ENG_RESOURCE WHERE FINTERID LIKE 'J9ESRES%'");
            TestDb.Run("INSERT INTO T_ENG_RESOURCE (FINTERID,FNUMBER,FNAME) VALUES ('J9ESRES1','J9ESR1','press'),('J9ESRES2','J9ESR2','lathe')");
            TestDb.Run("DELETE FROM T_SFC_RESOURCEWORKSTATEENTRY WHERE FINTERID LIKE 'J9ESRES%'");
            // J9ESC1 is seeded twice for RES1, so the expected list of J9ESC1 and J9ESC2 proves
            // the codes are deduplicated. RES2 gets no codes.
            TestDb.Run("INSERT INTO T_SFC_RESOURCEWORKSTATEENTRY (FINTERID,FCODE) VALUES ('J9ESRES1','J9ESC1'),('J9ESRES1','J9ESC2'),('J9ESRES1','J9ESC1')");
            TestDb.Run("DELETE FROM T_BD_ESOPNOTIFUCATION WHERE FINTERID LIKE 'J9ES%'");
            // N1 runs from yesterday to tomorrow, so it is current. N2 runs from three days ago to
            // yesterday, so it has expired. @p0 serves as both N1's start and N2's deadline.
            TestDb.Run("INSERT INTO T_BD_ESOPNOTIFUCATION (FINTERID,FTEXT,FSTARTTIME,FDEADLINE) VALUES ('J9ESN1','current',@p0,@p1),('J9ESN2','expired',@p2,@p0)",
                DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1), DateTime.Now.AddDays(-3));
            TestDb.Run("DELETE FROM T_BD_ESOPNOTIFUCATIONENTRY WHERE FINTERID LIKE 'J9ES%'");
            TestDb.Run("INSERT INTO T_BD_ESOPNOTIFUCATIONENTRY (FINTERID,FSTATIONID) VALUES ('J9ESN1','J9ESSTA'),('J9ESN2','J9ESSTA')");
            // Schedule rows are cleared, so only the file test has files to return.
            TestDb.Run("DELETE FROM T_BD_ESOPTEMPDATA WHERE FSTATIONID='J9ESSTA'");
        }

        [Fact]
        public void A_station_lists_its_resources_with_their_distinct_process_codes()
        {
            var client = ProgramHost.Client(User);
            var station = HostHttp.Get(client, "ESOP/GetSourceAndCode?stationCode=J9ES01")["data"];
            Assert.Equal("J9ESSTA", (string)station["stationid"]);
            var sources = station["sourceinfolist"].ToDictionary(s => (string)s["sourceid"], s => s["processcodeinfolist"].Select(p => (string)p["processcode"]).ToArray());
            Assert.Equal(new[] { "J9ESC1", "J9ESC2" }, sources["J9ESRES1"]);
            Assert.Empty(sources["J9ESRES2"]);
            // An unknown station still returns data, with a null stationid rather than an error.
            Assert.Null((string)HostHttp.Get(client, "ESOP/GetSourceAndCode?stationCode=J9ESNONE")["data"]["stationid"]);
        }

        [Fact]
        public void Current_announcements_come_with_the_files_of_the_mode()
        {
            var client = ProgramHost.Client(User);
            // FMode 2 looks up by station: only the current announcement comes back, and there are
            // no files because no schedule exists.
            var answer = HostHttp.Post(client, "ESOP/GetAnnounceAndFile", new { FMode = 2, FSTATIONID = "J9ESSTA" })["data"];
            Assert.Equal(new[] { "current" }, answer["announces"].Select(a => (string)a["ftext"]));
            Assert.Empty(answer["files"]);

            // FMode 1 looks up by resource and process code. An unknown code yields a message
            // built from the resource number and name passed in.
            var refused = HostHttp.Post(client, "ESOP/GetAnnounceAndFile", new { FMode = 1, FSTATIONID = "J9ESSTA", FRESOURCEID = "J9ESRES1", FRESOURCENUMBER = "J9ESR1", FRESOURCENAME = "press", FCODE = "J9ESNOCODE" });
            Assert.Equal("资源编码：J9ESR1 名称：press，不存在工序识别码为:J9ESNOCODE的生产活动", (string)refused["message"]);
            // J9ESC2 exists but has no process card, which gives a different message; the number
            // and name are left out here.
            var noCard = HostHttp.Post(client, "ESOP/GetAnnounceAndFile", new { FMode = 1, FSTATIONID = "J9ESSTA", FRESOURCEID = "J9ESRES1", FCODE = "J9ESC2" });
            Assert.Equal("不存在工序识别码为:J9ESC2的工序流转卡", (string)noCard["message"]);
        }

        [Fact]
        public void A_file_of_the_station_schedule_is_fetched_from_the_file_server()
        {
            // A GUID in the name keeps uploads from separate runs from colliding on the file
            // server.
            var name = "j9esop-" + Guid.NewGuid().ToString("N") + ".pdf";
            var source = System.IO.Path.Combine(System.IO.Path.GetTempPath(), name);
            System.IO.File.WriteAllText(source, "work instruction");
            // The two parameters point the program at the test file server and at the WFMUpload
            // folder, the same folder the upload targets.
            HostHttp.Parameter("SYS_DEPARAMETERS", "FileServerUrl", HostHttp.FileServerUrl);
            HostHttp.Parameter("SYS_PARAMETERS", "WFMUpload", @"D:\WFM\");
            // The upload goes through the program's own FileHelper. The assertion shows its Err
            // text if HasErr is set.
            var sent = Services.CommonFunction.FileHelper.WebUpLoadFile(new Services.CommonFunction.FileUpDownInfo
            {
                SourceFilePath = System.IO.Path.GetTempPath(), SourceFileName = name, TargetFilePath = @"D:\WFM\", TargetFileName = name, ServerIP = HostHttp.FileServerUrl
            });
            Assert.False(sent.HasErr, sent.Err);
            TestDb.Run("DELETE FROM T_BD_ESOPTEMPDATA WHERE FINTERID='J9ESTD'");
            TestDb.Run("INSERT INTO T_BD_ESOPTEMPDATA (FINTERID,FSTATIONID) VALUES ('J9ESTD','J9ESSTA')");
            TestDb.Run("DELETE FROM T_BD_ESOPTEMPDATA_ENTRY WHERE FINTERID='J9ESTD'");
            // WF1's window contains now, while WF2 ended yesterday.
            TestDb.Run("INSERT INTO T_BD_ESOPTEMPDATA_ENTRY (FINTERID,FFILEID,FSTARTTIME,FENDTIME) VALUES ('J9ESTD','J9ESWF1',@p0,@p1),('J9ESTD','J9ESWF2',@p2,@p0)",
                DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1), DateTime.Now.AddDays(-3));
            TestDb.Run("DELETE FROM T_SFC_WORKFILEMANAGE WHERE FINTERID LIKE 'J9ESWF%'");
            // WF1's server path is the uploaded file. WF2 names a file never uploaded, so only the
            // expiry filter keeps it out of the result.
            TestDb.Run("INSERT INTO T_SFC_WORKFILEMANAGE (FINTERID,FNUMBER,FNAME,FSERVICEFILEPATH) VALUES ('J9ESWF1','J9ESF1','current',@p0),('J9ESWF2','J9ESF2','past','j9esop-past.pdf')", name);

            var files = HostHttp.Post(ProgramHost.Client(User), "ESOP/GetAnnounceAndFile", new { FMode = 2, FSTATIONID = "J9ESSTA" })["data"]["files"];
            Assert.Equal(new[] { "J9ESF1" }, files.Select(f => (string)f["fnumber"]));
            // fippath is a URL ending in /src/ plus the file name, and fetching it with a plain
            // client must return the uploaded text.
            Assert.EndsWith("/src/" + name, (string)files[0]["fippath"]);
            Assert.Equal("work instruction", ProgramHost.Client().GetStringAsync((string)files[0]["fippath"]).Result);
        }
    }
}

/*
 * Exercises the spot check endpoints as a user whose employee belongs to department J10SCDEPT. The
 * constructor seeds three approved tasks: a due one and an overdue one in that department, and one
 * in another department that must never be listed. It also seeds two check items for the first
 * task and clears repair lines for the test part. The tests list and read tasks, then submit
 * results that can raise a repair order. They then report on that order through
 * RepairOreder/MaintenanceReport and check the order and the task in the database.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>Equipment/SpotCheckController (api/SpotCheck): spot check tasks and their submission.</summary>
    public class SpotCheckControllerTest
    {
        /// <summary>
        /// The J10SC prefix scopes every fixture delete and the searchData filter to this class's
        /// rows.
        /// </summary>
        private const string User = "J10SCUSER";

        public SpotCheckControllerTest()
        {
            TestDb.User(User, "J10SCEMP");
            TestDb.Run("DELETE FROM T_HR_EMPINFO WHERE FINTERID='J10SCEMPID'");
            // FSALDEPTID ties the user to J10SCDEPT, which is the department the task search
            // filters by.
            TestDb.Run("INSERT INTO T_HR_EMPINFO (FINTERID,FNUMBER,FNAME,FSALDEPTID) VALUES ('J10SCEMPID','J10SCEMP','checker','J10SCDEPT')");
            TestDb.Run("DELETE FROM T_ENG_SPOTCHECKTASK WHERE FINTERID LIKE 'J10SC%'");
            // J10SC1 carries an effective date far in the future (due) and J10SC2 one long past
            // (overdue). J10SC3 matches on date but belongs to J10SCOTHER.
            TestDb.Run(@"INSERT INTO T_ENG_SPOTCHECKTASK (FINTERID,FBILLNO,FNAME,FEFFECTIVEDATE,FFTYPE,FDEPTID,FSTATUS) VALUES
                ('J10SC1','J10SC-1','J10SC daily','2099-01-01',1,'J10SCDEPT',40),('J10SC2','J10SC-2','J10SC overdue','2000-01-01',1,'J10SCDEPT',40),('J10SC3','J10SC-3','J10SC other dept','2099-01-01',1,'J10SCOTHER',40)");
            TestDb.Run("DELETE FROM T_ENG_SPOTCHECKTASKENTRY WHERE FINTERID LIKE 'J10SC%'");
            TestDb.Run("INSERT INTO T_ENG_SPOTCHECKTASKENTRY (FINTERID,FDETAILID,FENTRYID,FCONTENT) VALUES ('J10SC1','J10SC1A',1,'oil'),('J10SC1','J10SC1B',2,'noise')");
            // Removes repair lines that earlier runs created for the test part.
            TestDb.Run("DELETE FROM T_ENG_EPMTWOMANAGEENTRY1 WHERE FMACHINEPARTID='J10SCPART'");
        }

        [Fact]
        public void Due_tasks_of_the_users_department_are_listed_and_read_with_their_items()
        {
            var client = ProgramHost.Client(User);
            // With searchType 2, type 1 returns due tasks and type 3 returns overdue ones. Each
            // query yields exactly one row because J10SC3 is outside the user's department.
            var due = HostHttp.Get(client, "SpotCheck/SpotTaskSearch?pageIndex=1&pageSize=20&searchType=2&type=1&searchData=J10SC")["data"];
            Assert.Equal("J10SC-1", (string)Assert.Single(due)["fbillno"]);
            var overdue = HostHttp.Get(client, "SpotCheck/SpotTaskSearch?pageIndex=1&pageSize=20&searchType=2&type=3&searchData=J10SC")["data"];
            Assert.Equal("J10SC-2", (string)Assert.Single(overdue)["fbillno"]);
            var detail = HostHttp.Get(client, "SpotCheck/SpotTaskSearchDetail?finterid=J10SC1")["data"][0];
            // Items come back under subitem in FENTRYID order: oil (1) then noise (2).
            Assert.Equal(new[] { "oil", "noise" }, detail["subitem"].Select(i => (string)i["fcontent"]));
            Assert.Equal("当前单据信息未找到", (string)HostHttp.Get(client, "SpotCheck/SpotTaskSearchDetail?finterid=J10SCNONE")["message"]);
            // An empty searchType is refused before any query runs.
            Assert.Equal("查询参数错误，值设定有误", (string)HostHttp.Get(client, "SpotCheck/SpotTaskSearch?pageIndex=1&pageSize=20&searchType=&type=1&searchData=")["message"]);
        }

        [Fact]
        public void Abnormal_items_create_a_repair_order_when_asked()
        {
            var client = ProgramHost.Client(User);
            // Result "1" on the first item and "2" on the other two. J10SC1C is not one of the
            // task's seeded items, yet it still becomes one of the two repair lines.
            var items = new[]
            {
                new { FInterID = "J10SC1", FDetailID = "J10SC1A", FTestResult = "1", FTestValue = 5, FPicture = "", FNote = "", FIsStopMachine = false, FEquipID = "J10SCEQ", FPartID = "J10SCPART" },
                new { FInterID = "J10SC1", FDetailID = "J10SC1B", FTestResult = "2", FTestValue = 80, FPicture = "", FNote = "loud", FIsStopMachine = true, FEquipID = "J10SCEQ", FPartID = "J10SCPART" },
                new { FInterID = "J10SC1", FDetailID = "J10SC1C", FTestResult = "2", FTestValue = 90, FPicture = "", FNote = "hot", FIsStopMachine = true, FEquipID = "J10SCEQ", FPartID = "J10SCPART" }
            };
            // The reply carries the new repair order's FINTERID and bill number, which the
            // following queries use.
            var answer = HostHttp.Post(client, "SpotCheck/SpotTaskSubmit", new { IsCreateRepair = true, RepairNote = "J10SC noise", SData = items })["data"];
            var repairId = (string)answer["frepairid"];
            var order = TestDb.Run("SELECT FBILLNO,FMACHINEID,FCASESKETCH,FISSTOPMACHINE FROM T_ENG_EPMTWOMANAGE WHERE FINTERID=@p0", repairId).Rows[0];
            Assert.Equal((string)answer["fbillno"], order[0]);
            Assert.Equal("J10SCEQ", order[1]);
            // Items 2 and 3 set the stop flag, so the order is stored with FISSTOPMACHINE 1.
            Assert.Equal("1", order[3].ToString());
            var lines = TestDb.Run("SELECT FDETAILID FROM T_ENG_EPMTWOMANAGEENTRY1 WHERE FINTERID=@p0 ORDER BY FENTRYID", repairId).Rows;
            Assert.Equal(2, lines.Count);
            // reporting the first of the two lines leaves the order in progress
            HostHttp.Parameter("SYS_PARAMETERS", "IsAutoCheck", "N");
            // Only the first of the two repair lines is reported with status "2", and no spare
            // parts or workers are sent.
            var report = new { basicType = "1", repair = new[] { new { FInterID = repairId, FDetailID = (string)lines[0][0], FOrderStatus = "2", IsNew = false, FMachinePartID = "", FImage = "", FRequirements = "", FNote = "" } }, spareParts = new object[0], empData = new object[0] };
            Assert.Equal("提交成功", (string)HostHttp.Post(client, "RepairOreder/MaintenanceReport", report)["data"]);
            // One of two lines reported leaves FORDERSTATUS at 1.
            Assert.Equal(1, Convert.ToInt32(TestDb.Run("SELECT FORDERSTATUS FROM T_ENG_EPMTWOMANAGE WHERE FINTERID=@p0", repairId).Rows[0][0]));
            var task = TestDb.Run("SELECT FFTYPE,FREPAIRID FROM T_ENG_SPOTCHECKTASK WHERE FINTERID='J10SC1'").Rows[0];
            Assert.Equal(2, Convert.ToInt32(task[0]));
            // The task keeps a link to the repair order it raised.
            Assert.Equal(repairId, task[1]);

            // an item with no result marks the task abnormal and creates no order
            items[1] = new { FInterID = "J10SC1", FDetailID = "J10SC1B", FTestResult = "", FTestValue = 0, FPicture = "", FNote = "", FIsStopMachine = false, FEquipID = "J10SCEQ", FPartID = "J10SCPART" };
            // With one item missing its result, the submission returns empty data and no new order
            // id.
            Assert.Empty(HostHttp.Post(client, "SpotCheck/SpotTaskSubmit", new { IsCreateRepair = true, RepairNote = "", SData = items })["data"]);
            Assert.Equal(1, Convert.ToInt32(TestDb.Run("SELECT FFTYPE FROM T_ENG_SPOTCHECKTASK WHERE FINTERID='J10SC1'").Rows[0][0]));
            // A body without RepairNote is refused with a parameter error.
            Assert.Equal("传参信息错误，未定义", (string)HostHttp.Post(client, "SpotCheck/SpotTaskSubmit", new { IsCreateRepair = false, SData = items })["message"]);
        }

        [Fact]
        public void A_stop_flag_sent_as_a_number_on_any_item_stops_the_machine()
        {
            var client = ProgramHost.Client(User);
            // FIsStopMachine is sent as the numbers 1 and 0 instead of booleans. Only the first
            // item carries 1.
            var items = new[]
            {
                new { FInterID = "J10SC1", FDetailID = "J10SC1A", FTestResult = "2", FTestValue = 80, FPicture = "", FNote = "loud", FIsStopMachine = 1, FEquipID = "J10SCEQ", FPartID = "J10SCPART" },
                new { FInterID = "J10SC1", FDetailID = "J10SC1B", FTestResult = "2", FTestValue = 90, FPicture = "", FNote = "hot", FIsStopMachine = 0, FEquipID = "J10SCEQ", FPartID = "J10SCPART" }
            };
            var answer = HostHttp.Post(client, "SpotCheck/SpotTaskSubmit", new { IsCreateRepair = true, RepairNote = "J10SC stop", SData = items })["data"];
            // The single numeric 1 is enough to store the order with FISSTOPMACHINE 1.
            Assert.Equal("1", TestDb.Run("SELECT FISSTOPMACHINE FROM T_ENG_EPMTWOMANAGE WHERE FINTERID=@p0", (string)answer["frepairid"]).Rows[0][0].ToString());
        }
    }
}

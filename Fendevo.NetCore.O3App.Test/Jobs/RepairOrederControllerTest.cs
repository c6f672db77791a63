/*
 * Exercises the repair order routes through ProgramHost.Client and HostHttp, which reads answers
 * with lower-cased property names. xUnit builds a new class instance for each test, so the
 * constructor runs before every test. It wipes all J10RO-prefixed rows from the order tables, then
 * rebuilds a known fixture: equipment J10ROEQ, three repair orders under it and their lines. All
 * tests share these fixed ids, so each one depends on that reset rather than on a prefix of its
 * own. Tests match route answers by exact message text, then read the tables directly to confirm
 * what was written or left alone.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>Equipment/RepairOrederController (api/RepairOreder): repair orders (basicType 1) and work orders (basicType 2).</summary>
    public class RepairOrederControllerTest
    {
        private const string User = "J10ROUSER";

        public RepairOrederControllerTest()
        {
            TestDb.User(User);
            // IsAutoCheck is pinned to N so every test runs under the same setting, whatever an
            // earlier run left behind.
            HostHttp.Parameter("SYS_PARAMETERS", "IsAutoCheck", "N");
            // Deleting before inserting keeps the equipment row identical on every run. Its
            // FNUMBER, J10RO-EQ, is the fNO that the order list requests pass.
            TestDb.Run("DELETE FROM T_ENG_EQUIPMENT WHERE FINTERID='J10ROEQ'");
            TestDb.Run("INSERT INTO T_ENG_EQUIPMENT (FINTERID,FNUMBER,FNAME,FSTATUS,FDELETED) VALUES ('J10ROEQ','J10RO-EQ','press',40,0)");
            foreach (var t in new[] { "T_ENG_EPMTWOMANAGE", "T_ENG_EPMTWOMANAGEENTRY1", "T_ENG_EPMTWOMANAGEENTRY2", "T_ENG_EPMTWOMANAGEENTRY3", "T_ENG_WORKORDERMANAGE", "T_ENG_WORKORDERMANAGEENTRY1", "T_ENG_WORKORDERMANAGEENTRY2", "T_ENG_WORKORDERMANAGEENTRY5" })
            {
                // Every table the tests write is cleared, so rows left by earlier runs, such as
                // reported lines or spare parts, cannot upset the single-row and count checks
                // below.
                TestDb.Run("DELETE FROM " + t + " WHERE FINTERID LIKE 'J10RO%'");
            }
            // The three orders have statuses 0, 1 and 3 and ascending apply dates. Status 3 is
            // what acceptance writes, as the acceptance test asserts, so B3 serves as an already
            // accepted order.
            TestDb.Run(@"INSERT INTO T_ENG_EPMTWOMANAGE (FINTERID,FBILLNO,FNAME,FORDERSTATUS,FAPPLYFORDATE,FMACHINEID,FREPAIRPERSON) VALUES
                ('J10RO1','J10RO-B1','first',0,'2026-01-01','J10ROEQ',''),('J10RO2','J10RO-B2','second',1,'2026-01-02','J10ROEQ',''),('J10RO3','J10RO-B3','accepted',3,'2026-01-03','J10ROEQ','')");
            // B1 gets two open lines, which the report test closes one at a time. B3 gets one
            // line, which the refusal test must leave in place.
            TestDb.Run(@"INSERT INTO T_ENG_EPMTWOMANAGEENTRY1 (FINTERID,FENTRYID,FDETAILID,FNAME,FORDERSTATUS) VALUES
                ('J10RO1',1,'J10RO1A','motor',0),('J10RO1',2,'J10RO1B','belt',0),('J10RO3',1,'J10RO3A','done',2)");
        }

        [Fact]
        public void Repair_order_is_listed_read_and_reported_until_closed()
        {
            var client = ProgramHost.Client(User);
            // With BarNumber=1 each page holds one order, so page 2 is the second order in the
            // list the route returns for statusType=1. The test expects that order to be B2.
            var page2 = HostHttp.Get(client, "RepairOreder/RepairOrder?PageNumber=2&BarNumber=1&basicType=1&fNO=J10RO-EQ&statusType=1")["data"];
            Assert.Equal("J10RO-B2", (string)Assert.Single(page2)["fbillno"]);

            // The answer for B1 must carry both of its lines in body1.
            var order = HostHttp.Get(client, "RepairOreder/MaintenanceOrder?basicType=1&billNO=J10RO-B1")["data"][0];
            Assert.Equal(2, order["body1"].Count());

            // The anonymous type's properties are read-only but its arrays are not. Later steps
            // therefore replace repair[0] with a new object that has the same property names,
            // types and order, which makes it the same anonymous type.
            var report = new
            {
                basicType = "1",
                repair = new[] { new { FInterID = "J10RO1", FDetailID = "J10RO1A", FOrderStatus = "2", IsNew = false, FMachinePartID = "", FImage = "", FRequirements = "r", FNote = "n" } },
                spareParts = new[] { new { FInterID = "J10ROSP", FQty = 2 } },
                empData = new[] { new { FMaintID = "J10ROEMP", FACraftTime = 1.5 } }
            };
            Assert.Equal("提交成功", (string)HostHttp.Post(client, "RepairOreder/MaintenanceReport", report)["data"]);
            // another line is still open, so the order stays in progress
            Assert.Equal(1, Convert.ToInt32(TestDb.Run("SELECT FORDERSTATUS FROM T_ENG_EPMTWOMANAGE WHERE FINTERID='J10RO1'").Rows[0][0]));
            // The count is compared as text, so the column's scale shows in the expected value:
            // FQty 2 for J10ROSP reads back as 2.0000000000 on line J10RO1A.
            Assert.Equal("2.0000000000", TestDb.Run("SELECT FCOUNT FROM T_ENG_EPMTWOMANAGEENTRY2 WHERE FRELATIONID='J10RO1A'").Rows[0][0].ToString());

            // reporting the last open line closes the order; the spare parts of a line are replaced, not added
            report.repair[0] = new { FInterID = "J10RO1", FDetailID = "J10RO1B", FOrderStatus = "2", IsNew = false, FMachinePartID = "", FImage = "", FRequirements = "r", FNote = "n" };
            // Posting the same report twice checks replacement: the second post must still leave
            // one spare-part row for J10RO1B, not two.
            HostHttp.Post(client, "RepairOreder/MaintenanceReport", report);
            HostHttp.Post(client, "RepairOreder/MaintenanceReport", report);
            // Both lines are now reported with FOrderStatus 2, so the order itself moves to status
            // 2.
            Assert.Equal(2, Convert.ToInt32(TestDb.Run("SELECT FORDERSTATUS FROM T_ENG_EPMTWOMANAGE WHERE FINTERID='J10RO1'").Rows[0][0]));
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_ENG_EPMTWOMANAGEENTRY2 WHERE FRELATIONID='J10RO1B'").Rows.Count);

            // a new line takes the number after the order's last line
            report.repair[0] = new { FInterID = "J10RO1", FDetailID = "", FOrderStatus = "1", IsNew = true, FMachinePartID = "", FImage = "", FRequirements = "r", FNote = "n" };
            // B1 already holds entries 1 and 2, so the line sent with IsNew and an empty FDetailID
            // must get FENTRYID 3.
            HostHttp.Post(client, "RepairOreder/MaintenanceReport", report);
            Assert.Equal(3, Convert.ToInt32(TestDb.Run("SELECT MAX(FENTRYID) FROM T_ENG_EPMTWOMANAGEENTRY1 WHERE FINTERID='J10RO1'").Rows[0][0]));
        }

        [Fact]
        public void Accepted_missing_or_empty_orders_are_refused()
        {
            var client = ProgramHost.Client(User);
            // Each refusal is matched by its exact message. The cases are an unknown bill number
            // for work orders, an empty detailID, and then B3 for part acceptance and for both
            // kinds of delete.
            Assert.Equal("当前单据信息未找到", (string)HostHttp.Get(client, "RepairOreder/MaintenanceOrder?basicType=2&billNO=J10RO-NONE")["message"]);
            Assert.Equal("工单内码信息为空", (string)HostHttp.Get(client, "RepairOreder/MaintenanceOrderEntry?basicType=1&detailID=")["message"]);
            var accepted = new { basicType = "1", SData = new[] { new { FInterID = "J10RO3", FDetailID = "J10RO3A" } } };
            Assert.Equal("当前单据已验收", (string)HostHttp.Post(client, "RepairOreder/PartReportAcceptance", accepted)["message"]);
            Assert.Equal("删除失败，当前单据已验收", (string)HostHttp.Post(client, "RepairOreder/DelBodyAndSparePart", new { basicType = "1", fID = "J10RO3A" })["message"]);
            Assert.Equal("删除失败，当前单据已验收", (string)HostHttp.Post(client, "RepairOreder/DelOrderService", new { basicType = "1", fID = "J10RO3" })["message"]);
            // CreateOrder must refuse an empty repair array.
            Assert.Equal("工单信息为空", (string)HostHttp.Post(client, "RepairOreder/CreateOrder", new { basicType = "2", repair = new object[0] })["message"]);
            // The refused deletes must not have removed B3's only line.
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_ENG_EPMTWOMANAGEENTRY1 WHERE FINTERID='J10RO3'").Rows.Count);
        }

        [Fact]
        public void Acceptance_records_stop_time_and_closes_the_order()
        {
            var client = ProgramHost.Client(User);
            // The machine stopped from 08:00 to 09:30, so the asserted FASTOPTIME of 90 is that
            // gap in minutes.
            var body = new { basicType = "1", SData = new[] { new { FInterID = "J10RO2", FMachineStopStart = "2026-01-02 08:00:00", FMachineStopEnd = "2026-01-02 09:30:00", FFaultClearance = "True", FTotalScore = 8, FStatusAfterMaint = 0 } } };
            Assert.Equal("提交成功", (string)HostHttp.Post(client, "RepairOreder/OrderReportAcceptance", body)["data"]);
            var row = TestDb.Run("SELECT FORDERSTATUS,FASTOPTIME,FISSTOPMACHINE FROM T_ENG_EPMTWOMANAGE WHERE FINTERID='J10RO2'").Rows[0];
            // Acceptance moves B2 from status 1 to 3. FISSTOPMACHINE is expected to read True,
            // although the body sends only the stop times.
            Assert.Equal(3, Convert.ToInt32(row[0]));
            Assert.Equal(90m, Convert.ToDecimal(row[1]));
            Assert.Equal("True", row[2].ToString());
        }

        [Fact]
        public void Created_work_order_gets_a_new_number_and_can_be_deleted()
        {
            var client = ProgramHost.Client(User);
            var repair = new[] { new { FName = "J10RO created", FMaintDate = "2026-02-01", FMachineID = "J10ROEQ", FPriority = 2, FRepairBySelf = "False", FIsStopMachine = "False", FConditionResume = "c", FReasonResume = "r", FMaintManID = "" } };
            // The new bill number comes back in data. The name filter ties the lookup to this
            // test's row, and Assert.Single requires exactly one match.
            var billNo = (string)HostHttp.Post(client, "RepairOreder/CreateOrder", new { basicType = "2", repair })["data"];
            var created = TestDb.Run("SELECT FINTERID,FORDERSTATUS FROM T_ENG_WORKORDERMANAGE WHERE FBILLNO=@p0 AND FNAME='J10RO created'", billNo);
            var id = (string)Assert.Single(created.Rows.Cast<System.Data.DataRow>())[0];
            // Deletion goes by FINTERID rather than by bill number, and the row must be gone
            // afterwards.
            Assert.Equal("删除成功", (string)HostHttp.Post(client, "RepairOreder/DelOrderService", new { basicType = "2", fID = id })["data"]);
            Assert.Empty(TestDb.Run("SELECT * FROM T_ENG_WORKORDERMANAGE WHERE FINTERID=@p0", id).Rows);
        }

        [Fact]
        public void Spare_parts_are_found_by_name_and_orders_of_every_status_are_listed()
        {
            // Spare parts are stored on the equipment and keyed by its FINTERID, J10ROEQ. The
            // order list below passes the FNUMBER, J10RO-EQ, instead.
            TestDb.Run("DELETE FROM T_ENG_EQUIPMENTENTRY3 WHERE FINTERID='J10ROEQ'");
            TestDb.Run("INSERT INTO T_ENG_EQUIPMENTENTRY3 (FINTERID,FDETAILID,FPARTNO,FPARTNAME,UID) VALUES ('J10ROEQ','J10ROP1','J10RO-P1','bearing','u1'),('J10ROEQ','J10ROP2','J10RO-P2','seal','u2')");
            var client = ProgramHost.Client(User);
            // fName=bear matches bearing but not seal, so exactly one part comes back, with fno
            // J10RO-P1.
            var parts = HostHttp.Get(client, "RepairOreder/GetEquipmentBasicData?basicType=3&fNO=J10ROEQ&fName=bear")["data"];
            Assert.Equal("J10RO-P1", (string)Assert.Single(parts)["fno"]);
            // statusType=0 with room for 20 returns all three orders. Bill numbers and apply dates
            // both ascend, so the expected order cannot show which of them sorts the list.
            var all = HostHttp.Get(client, "RepairOreder/RepairOrder?PageNumber=1&BarNumber=20&basicType=1&fNO=J10RO-EQ&statusType=0")["data"];
            Assert.Equal(new[] { "J10RO-B1", "J10RO-B2", "J10RO-B3" }, all.Select(o => (string)o["fbillno"]));
        }
    }
}

/*
 * Exercises the Electricity API against rows seeded in the T_EC_* tables. xUnit builds a new
 * instance for every fact, so the constructor runs before each test. It deletes the J10EC rows and
 * then reseeds a tree node, a value row, three realtime points, a point config, a device unit,
 * electricity list rows and history rows. Each fact calls the endpoints through a ProgramHost
 * client for J10ECUSER and reads the "data" or "success" field of the JSON answer.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>Energy/ElectricityController (api/Electricity): energy overviews and lists read from the T_EC_* tables.</summary>
    public class ElectricityControllerTest
    {
        /// <summary>
        /// Registered through TestDb.User before any row is written, and used again for every
        /// client the facts create.
        /// </summary>
        private const string User = "J10ECUSER";

        /// <summary>
        /// Deletes come before inserts, so rows left by an earlier run or an earlier fact never add
        /// to the counts that Assert.Single and Assert.Empty check.
        /// </summary>
        public ElectricityControllerTest()
        {
            TestDb.User(User);
            // These tables are all keyed by FFACTORYMODELID. The table names are constants joined
            // into the SQL, and only the J10EC model's rows are removed.
            foreach (var t in new[] { "T_EC_VALUE", "T_EC_RELTIME", "T_EC_USEELECTRICITY", "T_EC_POINTCONFIGLIST", "T_EC_WATEROVERVIEW", "T_EC_GASOVERVIEW", "T_EC_ELECTLIST", "T_EC_WATERLIST", "T_EC_GASLIST" })
            {
                TestDb.Run("DELETE FROM " + t + " WHERE FFACTORYMODELID='J10EC'");
            }
            // The tree list, device unit and history tables use other key columns, so each gets
            // its own delete.
            TestDb.Run("DELETE FROM T_EC_TREELIST WHERE FID='J10EC'");
            TestDb.Run("DELETE FROM T_EC_DEVICEPDA WHERE FDEVICE='J10ECP'");
            TestDb.Run("DELETE FROM T_EC_HISTORYDATA WHERE FBOXNBR='J10ECBOX'");
            TestDb.Run("INSERT INTO T_EC_TREELIST (FID,FETYPE,FMODELNAME,FTODAYTOTALMEASURE) VALUES ('J10EC','910','J10EC plant',12.5)");
            TestDb.Run("INSERT INTO T_EC_VALUE (FFACTORYMODELID,FREALBATTERY,FTODAYTOTALBATTERY,FYESTERDATTOTALBATTERY) VALUES ('J10EC',4,120,98)");
            // The overview test expects J10ECR1 as realtimepower, J10ECR2 as realtimecurrent and
            // realtimevoltage to be null, so none of these three point names is the one read as
            // voltage.
            TestDb.Run(@"INSERT INTO T_EC_RELTIME (FID,FFACTORYMODELID,FPOINTNAME,FPOINTVALUE) VALUES ('J10ECR1','J10EC','功率',33),('J10ECR2','J10EC','电流',7),('J10ECR3','J10EC','温度',40)");
            TestDb.Run("INSERT INTO T_EC_POINTCONFIGLIST (FID,FFACTORYMODELID,FPOINTNBR) VALUES ('J10ECC1','J10EC','P1')");
            TestDb.Run("INSERT INTO T_EC_DEVICEPDA (FDEVICE,FNAME) VALUES ('J10ECP','kWh')");
            // Two rows fall in March and one in April. The March range query must return 10 and 20
            // but not 30, which checks that the end date bounds the list.
            TestDb.Run("INSERT INTO T_EC_ELECTLIST (FFACTORYMODELID,FSHOWTIME,FSUM) VALUES ('J10EC','2026-03-01',10),('J10EC','2026-03-05',20),('J10EC','2026-04-01',30)");
            // The times are relative to the run day: today at 01:00, yesterday at 23:00, and two
            // days ago at midnight. The test expects 1 to land in todaydatalist, 2 in
            // yesterdaydatalist, and 3 in neither.
            TestDb.Run("INSERT INTO T_EC_HISTORYDATA (FBOXNBR,FSHOWTIME,FNUM) VALUES ('J10ECBOX',@p0,1),('J10ECBOX',@p1,2),('J10ECBOX',@p2,3)",
                DateTime.Today.AddHours(1), DateTime.Today.AddDays(-1).AddHours(23), DateTime.Today.AddDays(-2));
        }

        [Fact]
        public void Electricity_overview_takes_the_named_points_and_lists_filter_by_date()
        {
            var client = ProgramHost.Client(User);
            var tree = HostHttp.Get(client, "Electricity/getTreeList?eType=910")["data"];
            // Assert.Single requires eType 910 to return exactly this one node. Its measure is
            // cast straight to decimal, while the overview fields below arrive as strings and are
            // parsed.
            Assert.Equal(12.5m, (decimal)Assert.Single(tree)["ftodaytotalmeasure"]);

            var overview = HostHttp.Get(client, "Electricity/getElectricityOverView?id=J10EC")["data"];
            Assert.Equal(120m, decimal.Parse((string)overview["ftodaytotalbattery"]));
            Assert.Equal("J10ECR1", (string)overview["realtimepower"]["fid"]);
            Assert.Equal("J10ECR2", (string)overview["realtimecurrent"]["fid"]);
            // No seeded point matches the voltage name, so the overview sends null for
            // realtimevoltage instead of leaving the field out or failing.
            Assert.Null(overview["realtimevoltage"]);
            Assert.Single(overview["pointconfiglist"]);

            var list = HostHttp.Get(client, "Electricity/getElectList?id=J10EC&startdate=2026-03-01&enddate=2026-03-31")["data"];
            // The values are sorted before comparing, so the test doesn't depend on the order in
            // which the endpoint returns the rows.
            Assert.Equal(new[] { 10m, 20m }, list.Select(r => decimal.Parse((string)r["fsum"])).OrderBy(v => v));

            var history = HostHttp.Get(client, "Electricity/getHistoryData?boxNbr=J10ECBOX")["data"];
            Assert.Equal(1m, decimal.Parse((string)Assert.Single(history["todaydatalist"])["fnum"]));
            Assert.Equal(2m, decimal.Parse((string)Assert.Single(history["yesterdaydatalist"])["fnum"]));

            // The unit comes from FNAME of the T_EC_DEVICEPDA row whose FDEVICE matches PointNbr.
            Assert.Equal("kWh", (string)HostHttp.Get(client, "Electricity/getUnitByPointNbr?PointNbr=J10ECP")["data"]);
        }

        /// <summary>
        /// The constructor links model J10EC only to point P1 in T_EC_POINTCONFIGLIST. Rows for
        /// J10ECOTHER (9 and 8) must therefore be left out, and only 1 and 2 may show up.
        /// </summary>
        [Fact]
        public void The_gas_overview_lists_only_the_points_of_the_requested_model()
        {
            // The constructor loop doesn't touch this table, so this fact clears its own point
            // rows first.
            TestDb.Run("DELETE FROM T_EC_GASOVERVIEWDATALIST WHERE FPOINTNBR IN ('P1','J10ECOTHER')");
            TestDb.Run("INSERT INTO T_EC_GASOVERVIEW (FFACTORYMODELID,FREALF) VALUES ('J10EC',1)");
            // Each point gets one row at today 01:00 (@p0) and one at yesterday 01:00 (@p1), so
            // each day list would hold two rows if the model filter were ignored.
            TestDb.Run("INSERT INTO T_EC_GASOVERVIEWDATALIST (FPOINTNBR,FSHOWTIME,FNUM) VALUES ('P1',@p0,1),('J10ECOTHER',@p0,9),('P1',@p1,2),('J10ECOTHER',@p1,8)",
                DateTime.Today.AddHours(1), DateTime.Today.AddDays(-1).AddHours(1));
            var gas = HostHttp.Get(ProgramHost.Client(User), "Electricity/getGasOverView?id=J10EC")["data"];
            Assert.Equal(1m, decimal.Parse((string)Assert.Single(gas["todaydatalist"])["fnum"]));
            Assert.Equal(2m, decimal.Parse((string)Assert.Single(gas["yesterdaydatalist"])["fnum"]));
        }

        /// <summary>
        /// J10ECNONE has no seeded rows, so each overview and the unit lookup answer with success
        /// false. The water and gas lists are empty because the constructor deletes J10EC rows
        /// there and inserts none.
        /// </summary>
        [Fact]
        public void An_overview_without_its_rows_fails_and_empty_lists_answer_empty()
        {
            var client = ProgramHost.Client(User);
            Assert.False((bool)HostHttp.Get(client, "Electricity/getElectricityOverView?id=J10ECNONE")["success"]);
            Assert.False((bool)HostHttp.Get(client, "Electricity/getWaterOverView?id=J10ECNONE")["success"]);
            Assert.False((bool)HostHttp.Get(client, "Electricity/getGasOverView?id=J10ECNONE")["success"]);
            Assert.False((bool)HostHttp.Get(client, "Electricity/getUnitByPointNbr?PointNbr=J10ECNONE")["success"]);
            Assert.Empty(HostHttp.Get(client, "Electricity/getWaterList?id=J10EC&startdate=2026-03-01&enddate=2026-03-31")["data"]);
            Assert.Empty(HostHttp.Get(client, "Electricity/getGasList?id=J10EC&startdate=2026-03-01&enddate=2026-03-31")["data"]);
        }
    }
}

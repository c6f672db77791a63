/*
 * Exercises the spare part endpoints of the started program as a user whose login row has PATYPE
 * set to 1: storing parts, taking them out, counting them, and numbering the bills. The
 * constructor runs before each test and resets the fixed J10SP rows. Those rows are an employee,
 * two spare parts, an equipment entry that lists J10SP1, a stock of 10 for J10SP1 and none for
 * J10SP2; it also clears earlier count bills. Each test posts a head (data) with lines (SData),
 * then reads the answer and the inventory and count tables back with TestDb.
 */
using System;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>Equipment/SparePartController (api/SparePart): spare part stock, storage and counting.</summary>
    public class SparePartControllerTest
    {
        private const string User = "J10SPUSER";

        public SparePartControllerTest()
        {
            // J10SPEMP is also the FNUMBER of the employee row inserted below, and the count test
            // expects that employee's id as the stock-taker.
            TestDb.User(User, "J10SPEMP");
            TestDb.Run("UPDATE SYS_LOGINUSER SET PATYPE='1' WHERE USER_ID=@p0", User);
            // The employee row is deleted and reinserted so its FINTERID is always J10SPEMPID.
            TestDb.Run("DELETE FROM T_HR_EMPINFO WHERE FINTERID='J10SPEMPID'");
            TestDb.Run("INSERT INTO T_HR_EMPINFO (FINTERID,FNUMBER,FNAME) VALUES ('J10SPEMPID','J10SPEMP','keeper')");
            TestDb.Run("DELETE FROM T_ENG_EQSPAREPARTSLIST WHERE FINTERID LIKE 'J10SP%'");
            TestDb.Run("INSERT INTO T_ENG_EQSPAREPARTSLIST (FINTERID,FBILLNO,FNAME,FEQMODEL,FSTATUS,FDELETED) VALUES ('J10SP1','J10SP-1','J10SP bearing','6204',40,0),('J10SP2','J10SP-2','J10SP seal','S1',40,0)");
            TestDb.Run("DELETE FROM T_ENG_EQUIPMENTENTRY6 WHERE FINTERID='J10SPEQ'");
            // Only J10SP1 belongs to equipment J10SPEQ, so only J10SP1 is listed for it.
            TestDb.Run("INSERT INTO T_ENG_EQUIPMENTENTRY6 (FINTERID,FSPAREPARTSID) VALUES ('J10SPEQ','J10SP1')");
            TestDb.Run("DELETE FROM T_ENG_SPAREINVENTORY WHERE FINTERID LIKE 'J10SP%'");
            // J10SP1 starts at 10 and J10SP2 has no inventory row, which the storage test relies
            // on.
            TestDb.Run("INSERT INTO T_ENG_SPAREINVENTORY (FINTERID,FCOUNT) VALUES ('J10SP1',10)");
            TestDb.Run("DELETE FROM T_ENG_SPARESTOCK WHERE FBILLNO LIKE 'J10SP%'");
        }

        [Fact]
        public void Stored_parts_raise_the_stock_shown_for_the_equipment()
        {
            var client = ProgramHost.Client(User);
            var body = new
            {
                basicType = "1",
                data = new { FAddStorageTypeID = "T1", FSupplyID = "", FEquipmentID = "J10SPEQ", FNumber = "J10SP-IN" },
                SData = new[] { new { FSparePartID = "J10SP1", FAddStoragePrice = 2.5, FAmount = 4, FNote = "" }, new { FSparePartID = "J10SP1", FAddStoragePrice = 2.5, FAmount = 1, FNote = "" }, new { FSparePartID = "J10SP2", FAddStoragePrice = 1.0, FAmount = 3, FNote = "" } }
            };
            // basicType 1 stores 4 + 1 of J10SP1 and 3 of J10SP2, taking J10SP1 from 10 to 15.
            Assert.True((bool)HostHttp.Post(client, "SparePart/SparePartStorage", body)["success"]);
            var parts = HostHttp.Get(client, "SparePart/GetSparePart?basicType=&equipID=J10SPEQ&sparePartName=")["data"];
            Assert.Equal(15m, (decimal)Assert.Single(parts)["fqty"]);
            // a part with no stock row gets one
            Assert.Equal(3m, Convert.ToDecimal(TestDb.Run("SELECT FCOUNT FROM T_ENG_SPAREINVENTORY WHERE FINTERID='J10SP2'").Rows[0][0]));
            // a take-out beyond the stock is refused and leaves the stock of every part; one of the whole stock empties it
            var take = new { basicType = "-1", data = body.data, SData = new[] { new { FSparePartID = "J10SP1", FAddStoragePrice = 1.0, FAmount = 1, FNote = "" }, new { FSparePartID = "J10SP2", FAddStoragePrice = 1.0, FAmount = 4, FNote = "" } } };
            // basicType -1 takes out 1 of J10SP1 and 4 of J10SP2. The 4 exceeds J10SP2's 3, so the
            // whole post is refused, and J10SP1 stays at 15 rather than 14.
            Assert.Equal("备件领用失败，备件库存数量不足", (string)HostHttp.Post(client, "SparePart/SparePartStorage", take)["message"]);
            Assert.Equal(3m, Convert.ToDecimal(TestDb.Run("SELECT FCOUNT FROM T_ENG_SPAREINVENTORY WHERE FINTERID='J10SP2'").Rows[0][0]));
            Assert.Equal(15m, Convert.ToDecimal(TestDb.Run("SELECT FCOUNT FROM T_ENG_SPAREINVENTORY WHERE FINTERID='J10SP1'").Rows[0][0]));
            // The line becomes exactly J10SP2's stock of 3, so this take-out passes and leaves 0.
            take.SData[1] = new { FSparePartID = "J10SP2", FAddStoragePrice = 1.0, FAmount = 3, FNote = "" };
            Assert.True((bool)HostHttp.Post(client, "SparePart/SparePartStorage", take)["success"]);
            Assert.Equal(0m, Convert.ToDecimal(TestDb.Run("SELECT FCOUNT FROM T_ENG_SPAREINVENTORY WHERE FINTERID='J10SP2'").Rows[0][0]));
            // An empty FAddStorageTypeID is refused with the type-required message.
            Assert.Equal("领用类型必填!", (string)HostHttp.Post(client, "SparePart/SparePartStorage", new { basicType = "1", data = new { FAddStorageTypeID = "" }, SData = body.SData })["message"]);
        }

        [Fact]
        public void Count_records_surplus_and_loss_and_refuses_a_used_number()
        {
            var client = ProgramHost.Client(User);
            // FAmount is the counted quantity and FQty the book quantity: J10SP1 has 12 against 10
            // (surplus 2) and J10SP2 has 1 against 3 (loss 2).
            var body = new
            {
                basicType = "",
                data = new { FNumber = "J10SP-C1", FName = "", FSTOCKPEOID = "" },
                SData = new[] { new { FSparePartID = "J10SP1", FAmount = 12, FQty = 10 }, new { FSparePartID = "J10SP2", FAmount = 1, FQty = 3 } }
            };
            Assert.True((bool)HostHttp.Post(client, "SparePart/SparePartInventory", body)["success"]);
            // The head was posted with an empty name and stock-taker; it comes back with the count
            // name and the user's employee id.
            var head = TestDb.Run("SELECT FINTERID,FSTOCKNAME,FSTOCKPEOID FROM T_ENG_SPARESTOCK WHERE FBILLNO='J10SP-C1'").Rows[0];
            Assert.Equal("备件盘点", head[1]);
            Assert.Equal("J10SPEMPID", head[2]);
            var lines = TestDb.Run("SELECT FSBOM,FSURPLUS,FLOSE FROM T_ENG_SPARESTOCKENTRY WHERE FINTERID=@p0 ORDER BY FENTRYID", head[0]).Rows;
            Assert.Equal(new[] { 2m, 0m }, new[] { Convert.ToDecimal(lines[0][1]), Convert.ToDecimal(lines[0][2]) });
            Assert.Equal(new[] { 0m, 2m }, new[] { Convert.ToDecimal(lines[1][1]), Convert.ToDecimal(lines[1][2]) });
            // Posting the same FNumber again is refused as a duplicate, and an empty line list is
            // refused as empty input.
            Assert.Equal("盘点编号已重复！", (string)HostHttp.Post(client, "SparePart/SparePartInventory", body)["message"]);
            Assert.Equal("录入信息为空", (string)HostHttp.Post(client, "SparePart/SparePartInventory", new { data = body.data, SData = new object[0] })["message"]);
        }

        [Fact]
        public void A_numbering_date_segment_whose_field_the_bill_lacks_takes_today()
        {
            // The rule rows for this class are cleared here and again in finally, so this rule
            // never reaches other tests' storage posts.
            TestDb.Run("DELETE FROM SYS_LISTCODEENTRY WHERE FCLASSTYPEID='ENG_EqSparePartsCollection'");
            TestDb.Run("DELETE FROM T_ENG_EQSPAREPARTSSTORAGE WHERE FNUMBER='J10SP-NO'");
            // rule: bill date (FDATE, which the spare part job does not send) as yyyyMMdd, then a 4-digit serial
            TestDb.Run("INSERT INTO SYS_LISTCODEENTRY (FCLASSTYPEID,FENTRYID,FTYPE,FIELDID,FVALUE,ISSERIAL,ISMEMBER,FLENGHT,FORMATSTRING,FCHAR,FCHARALIGNMENT,FCODECONTRAST) VALUES ('ENG_EqSparePartsCollection',1,'3','FDATE','',1,1,8,'yyyyMMdd','','',''),('ENG_EqSparePartsCollection',2,'4','','',0,1,4,'','','','')");
            try
            {
                var body = new { basicType = "1", data = new { FAddStorageTypeID = "T1", FSupplyID = "", FEquipmentID = "J10SPEQ", FNumber = "J10SP-NO" }, SData = new[] { new { FSparePartID = "J10SP1", FAddStoragePrice = 1.0, FAmount = 1, FNote = "" } } };
                Assert.True((bool)HostHttp.Post(ProgramHost.Client(User), "SparePart/SparePartStorage", body)["success"]);
                var no = (string)TestDb.Run("SELECT FSYSTEMNO FROM T_ENG_EQSPAREPARTSSTORAGE WHERE FNUMBER='J10SP-NO'").Rows[0][0];
                // The head carries no FDATE, so the date segment falls back to today in yyyyMMdd
                // form.
                Assert.StartsWith(DateTime.Now.ToString("yyyyMMdd"), no);
            }
            finally
            {
                TestDb.Run("DELETE FROM SYS_LISTCODEENTRY WHERE FCLASSTYPEID='ENG_EqSparePartsCollection'");
            }
        }
    }
}

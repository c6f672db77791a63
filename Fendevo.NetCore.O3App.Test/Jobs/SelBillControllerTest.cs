/*
 * Tests the SelBill lookups that a handheld calls before it posts a bill. These cover flows for a
 * destination type, stock statuses, a location with its statuses, a barcode or a box, and source
 * bill lines with their remaining quantities. Each test seeds rows under a prefix from
 * `WmsRows.Prefix("SelBill")`, then reads the JSON returned by `WmsRows.Get` or `WmsRows.Post`.
 * That JSON is read with lowercase keys.
 */
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class SelBillControllerTest
    {
        [Fact]
        public void The_stock_flows_stock_statuses_a_location_and_a_barcode_are_read_for_the_handheld()
        {
            var p = WmsRows.Prefix("SelBill");
            WmsRows.Flow(p, "PRD_PICKMTRL");
            WmsRows.Barcode(p, 1, 5);
            // A status of type `p+"TYPE"` is seeded and the same type is set on location `S1`.
            // This is what makes the location lookup list that status under `fstockstatusall`.
            TestDb.Run("INSERT INTO T_BD_STOCKSTATUS (UID,FINTERID,FNUMBER,FNAME,FTYPE) VALUES (@p0,@p0,@p0,'J12 status',@p1)", p + "ST", p + "TYPE");
            TestDb.Run("UPDATE T_BD_STOCK SET FSTOCKSTATUSTYPE=@p1 WHERE FINTERID=@p0", p + "S1", p + "TYPE");
            // The `NOT EXISTS` guard inserts the `KCZT01_SYS` status only once across all the
            // tests that need it.
            TestDb.Run("INSERT INTO T_BD_STOCKSTATUS (UID,FINTERID,FNUMBER,FNAME,FTYPE,FAVAILABLE) SELECT @p0,@p0,@p0,'available','KCZTLX01_SYS',1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BD_STOCKSTATUS WHERE FNUMBER=@p0)", "KCZT01_SYS");

            var flows = WmsRows.Get(p, "SelBill/QuerySelBill?orgID=" + p + "&fNO=PRD_PICKMTRL")["data"];
            // The flow seeded by `WmsRows.Flow` is expected under id `J12FLOWPRD_PICKMTRL`, with
            // exactly one entry whose destination is `J12BTPRD_PICKMTRL`.
            Assert.Contains(flows, f => (string)f["finterid"] == "J12FLOWPRD_PICKMTRL" && (string)f["fselbillentry"].Single()["fdestid"] == "J12BTPRD_PICKMTRL");
            Assert.Contains(WmsRows.Post(p, "SelBill/QueryStockStatus", new { })["data"], s => (string)s["fid"] == p + "ST");

            // Empty source type and source bill number ask for the location on its own, without a
            // source bill.
            var location = WmsRows.Post(p, "SelBill/QueryStockData", new { tranType = "STK_TRANSFERMANAGE", stockData = p + "S1", sourceTranType = "", sourceBillNO = "", orgID = p })["data"];
            Assert.Equal(p + "S1", (string)location["fstockid"]);
            // The location lists exactly one status, which is the one seeded with its type.
            Assert.Equal(p + "ST", (string)location["fstockstatusall"].Single()["fid"]);

            var scan = new { barCodeNum = p + "B", isExit = false, isHaveSource = false, sourceTranType = "", sourceEntryID = 0, sourceBillNO = "", tranType = "PRD_PICKMTRL", orgID = p };
            // The barcode lookup is posted twice, once for each field read. Both calls must return
            // material `p+"M"` and a base quantity of 5.
            Assert.Equal((p + "M", 5m), ((string)WmsRows.Post(p, "SelBill/QueryBarCode", scan)["data"]["fmaterialid"], (decimal)WmsRows.Post(p, "SelBill/QueryBarCode", scan)["data"]["fbaseqty"]));
        }

        [Fact]
        public void A_source_bill_is_listed_and_missing_parameters_or_barcodes_are_refused()
        {
            var p = WmsRows.Prefix("SelBill");
            // A barcode seeded with 0 and 0 is enough here, because the source test only needs
            // material `p+"M"` and organisation `p`.
            WmsRows.Barcode(p, 0, 0);
            TestDb.Run("INSERT INTO T_BD_BOM (UID,FINTERID,FBILLNO,FMATERIALID,FSTATUS,FDELETED,FCOMPANYID) VALUES (@p0,@p0,@p0,@p1,40,0,@p2)", p + "BOM", p + "M", p);
            // The source bill number passed is the material number, and the reply lists the BOM
            // seeded for that material.
            var source = WmsRows.Post(p, "SelBill/QuerySourceBillInfo", new { tranType = "SP_INSTOCK", sourceTranType = "SP_INSTOCK", sourceBillNO = p + "M", orgID = p })["data"];
            // `data[0]` holds a single line whose `forderbillno` is the BOM bill number.
            Assert.Equal(p + "BOM", (string)source[0].Single()["forderbillno"]);

            // Without `sourceBillNO` and `orgID`, the reply carries a status code of 400.
            Assert.Equal(400, (int)WmsRows.Post(p, "SelBill/QuerySourceBillInfo", new { tranType = "SP_INSTOCK" })["statuscode"]);
            // A barcode query that carries only the barcode is refused with a message.
            Assert.Contains("未定义的参数", (string)WmsRows.Post(p, "SelBill/QueryBarCode", new { barCodeNum = p + "B" })["message"]);
            var unknown = new { barCodeNum = p + "X", isExit = false, isHaveSource = false, sourceTranType = "", sourceEntryID = 0, sourceBillNO = "", tranType = "PRD_PICKMTRL", orgID = p };
            // The flow is seeded before the unknown barcode `p+"X"` is scanned. The `success` of
            // false therefore comes with the flow already in place.
            WmsRows.Flow(p, "PRD_PICKMTRL");
            Assert.False((bool)WmsRows.Post(p, "SelBill/QueryBarCode", unknown)["success"]);
        }

        [Fact]
        public void Source_lines_offer_what_is_left_after_earlier_stock_ins_and_returns_in_both_units()
        {
            var p = WmsRows.Prefix("SelBill");
            // `left` asks for the lines of source bill `p+"R"` and returns the remaining quantity
            // of its single line, first in the order unit and then in the base unit.
            System.Func<string, string, (decimal, decimal)> left = (tranType, sourceTranType) =>
            {
                var line = WmsRows.Post(p, "SelBill/QuerySourceBillInfo", new { tranType, sourceTranType, sourceBillNO = p + "R", orgID = p })["data"][0].Single();
                return ((decimal)line["freminanqty"], (decimal)line["fbasereminanqty"]);
            };

            TestDb.Run("INSERT INTO T_SUB_REQORDER (FINTERID,FBILLNO,FCOMPANYID,FSTATUS,FDELETED) VALUES (@p0,@p0,@p1,40,0)", p + "R", p);
            // The detail id is drawn at random between 1,000,000 and `int.MaxValue`, so repeated
            // runs are unlikely to reuse it. It links the PPBOM to the request line through
            // `FSUBREQENTRYID`.
            var reqEntry = new System.Random().Next(1000000, int.MaxValue);
            TestDb.Run("INSERT INTO T_SUB_REQORDERENTRY (FINTERID,FENTRYID,FDETAILID) VALUES (@p0,1,@p1)", p + "R", reqEntry.ToString());
            TestDb.Run("INSERT INTO T_SUB_PPBOM (FINTERID,FBILLNO,FSUBREQENTRYID) VALUES (@p0,@p0,@p1)", p + "P", reqEntry);
            TestDb.Run("INSERT INTO T_SUB_PPBOMENTRY (FINTERID,FENTRYID,FDETAILID,FMATERIALID,FMUSTQTY,FPICKEDQTY,FBASEPICKEDQTY) VALUES (@p0,1,@p1,@p2,10,10,20)", p + "P", p + "PE", p + "M");
            // Picked quantities are 10 and 20 in base units, and an earlier return took 4 and 8.
            // This leaves 10 − 4 = 6 and 20 − 8 = 12, which is what the next assertion expects.
            TestDb.Run("INSERT INTO T_SUB_RETURNMTRLENTRY (FINTERID,FSRCBILLNO,FMATERIALID,FACTUALQTY,FBASEUNITQTY) VALUES (@p0,@p1,@p2,4,8)", p + "X", p + "R", p + "M");
            Assert.Equal((6m, 12m), left("SUB_RETURNMTRL", "SUB_SUBREQORDER"));

            // The same bill number `p+"R"` is reused in a different table for each source type,
            // because each source type is read from its own table.
            TestDb.Run("INSERT INTO T_PRD_MORPT (UID,FINTERID,FBILLNO,FCOMPANYID,FDELETED,FSTATUS) VALUES (@p0,@p0,@p0,@p1,0,40)", p + "R", p);
            TestDb.Run("INSERT INTO T_PRD_MORPTENTRY (UID,FINTERID,FENTRYID,FDETAILID,FMATERIALID,FFINISHQTY,FBASEFINISHQTY,FSTOCKINSELQTY,FBASESTOCKINSELQTY,FMOENTRYID) VALUES (@p0,@p1,1,@p0,@p2,5,10,5,10,@p3)", p + "E", p + "R", p + "M", new System.Random().Next(1000000, int.MaxValue));
            // With finished and stock-in-selected quantities of 5 and 10, the production report
            // line offers 5 and 10.
            Assert.Equal((5m, 10m), left("PRD_RESTOCK", "PRD_MORPT"));

            TestDb.Run("INSERT INTO T_PUR_POORDER (FINTERID,FBILLNO,FCOMPANYID,FSTATUS,FDELETED) VALUES (@p0,@p0,@p1,40,0)", p + "R", p);
            // Ordered 10 (20 base) with 4 (8 base) already in stock and no returns gives 6 and 12.
            TestDb.Run("INSERT INTO T_PUR_POORDERENTRY (FINTERID,FENTRYID,FDETAILID,FMATERIALID,FQTY,FBASEUNITQTY,FINSTOCKQTY,FINSTOCKBASEQTY,FRECEIVEBASEQTY,FMRBQTY,FMRBBASEQTY) VALUES (@p0,1,@p1,@p2,10,20,4,8,14,0,0)", p + "R", p + "E", p + "M");
            Assert.Equal((6m, 12m), left("STK_INSTOCK", "PUR_PURCHASEORDER"));
        }

        [Fact]
        public void A_box_gives_each_barcode_in_it_its_own_stock_status_and_expiry_date()
        {
            var p = WmsRows.Prefix("SelBill");
            WmsRows.Flow(p, "PRD_PICKMTRL");
            WmsRows.Barcode(p, 1, 5);
            // `WmsRows.DatedBox` adds a box `p+"BOX"` whose contents the next scan expands into
            // `fboxinfo`.
            WmsRows.DatedBox(p);

            var scan = new { barCodeNum = p + "BOX", isExit = false, isHaveSource = false, sourceTranType = "", sourceEntryID = 0, sourceBillNO = "", tranType = "PRD_PICKMTRL", orgID = p };
            var inner = WmsRows.Post(p, "SelBill/QueryBarCode", scan)["data"]["fboxinfo"].Single();
            // The single barcode inside the box carries its own status `KCZT01_SYS` and its own
            // expiry date.
            Assert.Equal(("KCZT01_SYS", "2031-01-11"), ((string)inner["fstockstatusid"], (string)inner["fusefuldate"]));
        }

        [Fact]
        public void A_box_scanned_against_a_work_order_gives_each_barcode_in_it_its_own_work_order()
        {
            var p = WmsRows.Prefix("SelBill");
            WmsRows.Barcode(p, 1, 5);
            TestDb.Run("INSERT INTO T_BD_STOCKSTATUS (UID,FINTERID,FNUMBER,FNAME,FTYPE,FAVAILABLE) SELECT @p0,@p0,@p0,'available','KCZTLX01_SYS',1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BD_STOCKSTATUS WHERE FNUMBER=@p0)", "KCZT01_SYS");
            // This flow from `PRD_MO` to `PRD_FEEDMTRL` is deleted again after the call, because
            // its fixed id would otherwise stay behind for other tests.
            TestDb.Run("INSERT INTO T_BOS_SELBILL (UID,FINTERID,FNAME,FNUMBER,FSOURCETRANTYPE,FDESTTRANTYPE,FSTATUS,FISUSE,FDELETED,FDEFAULT,FISOPENSOURCE,FCOMPANYID) SELECT @p0,@p0,'J12 feed',@p0,'PRD_MO','PRD_FEEDMTRL',40,1,0,0,0,'' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILL WHERE FINTERID=@p0)", "J12FLOWPRD_FEEDMTRLMO");
            // Barcode `p+"B"` is marked as in a box, with `FKID` set to '2' to match the box row.
            TestDb.Run("UPDATE T_BD_BARCODERS SET FINBOX=1, FKID='2' WHERE FBARCODE=@p0", p + "B");
            // The box row points to work order `p+"MO"` and the inner barcode points to `p+"MO2"`.
            // The inner line should show its own order, not the box's order.
            TestDb.Run("INSERT INTO T_BD_BARCODERS2 (UID,FBARCODE,FMOID,FMOBILLNO,FMOENTRYID) VALUES (@p0,@p1,@p2,@p2,1),(@p3,@p4,@p5,@p5,1)", p + "Y", p + "BOX", p + "MO", p + "Y2", p + "B", p + "MO2");
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FQTY,FBASEQTY,FSTOCKSTATUS,FUNITID,FBASEUNITID,FCOMPANYID,FSTOCKID,FKID,FOWNERTYPEID,FOWNERID,FKEEPERTYPEID,FKEEPERID) VALUES (@p0,@p1,0,3,0,1,5,5,1,@p2,@p2,@p3,@p4,'2','ORG_Organizations',@p3,'ORG_Organizations',@p3)", p + "BOX", p + "M", p + "U", p, p + "S1");
            // The box content is an XML list holding one barcode, `p+"B"`, with a quantity of 5.
            TestDb.Run("INSERT INTO T_BD_BARCODERS4 (UID,FBARCODE,FBOXINFO) VALUES (@p0,@p0,@p1)", p + "BOX", "<BARCODE><DATA FBARCODE=\"" + p + "B\" FQTY=\"5\"/></BARCODE>");

            // The box is scanned against work order `p+"MO"` as its source.
            var scan = new { barCodeNum = p + "BOX", isExit = false, isHaveSource = true, sourceTranType = "PRD_MO", sourceEntryID = 0, sourceBillNO = p + "MO", tranType = "PRD_FEEDMTRL", orgID = p };
            var answer = WmsRows.Post(p, "SelBill/QueryBarCode", scan);
            // The shared flow row is deleted before the assertion, so a failed assertion does not
            // leave it behind.
            TestDb.Run("DELETE FROM T_BOS_SELBILL WHERE FINTERID=@p0", "J12FLOWPRD_FEEDMTRLMO");
            // The inner line's `fsrcbillno` must be `MO2`, taken from its own row, rather than the
            // box's `MO`.
            Assert.Equal(p + "MO2", (string)answer["data"]["fboxinfo"].Single()["fsrcbillno"]);
        }
    }
}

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
            TestDb.Run("INSERT INTO T_BD_STOCKSTATUS (UID,FINTERID,FNUMBER,FNAME,FTYPE) VALUES (@p0,@p0,@p0,'J12 status',@p1)", p + "ST", p + "TYPE");
            TestDb.Run("UPDATE T_BD_STOCK SET FSTOCKSTATUSTYPE=@p1 WHERE FINTERID=@p0", p + "S1", p + "TYPE");
            TestDb.Run("INSERT INTO T_BD_STOCKSTATUS (UID,FINTERID,FNUMBER,FNAME,FTYPE,FAVAILABLE) SELECT @p0,@p0,@p0,'available','KCZTLX01_SYS',1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BD_STOCKSTATUS WHERE FNUMBER=@p0)", "KCZT01_SYS");

            var flows = WmsRows.Get(p, "SelBill/QuerySelBill?orgID=" + p + "&fNO=PRD_PICKMTRL")["data"];
            Assert.Contains(flows, f => (string)f["finterid"] == "J12FLOWPRD_PICKMTRL" && (string)f["fselbillentry"].Single()["fdestid"] == "J12BTPRD_PICKMTRL");
            Assert.Contains(WmsRows.Post(p, "SelBill/QueryStockStatus", new { })["data"], s => (string)s["fid"] == p + "ST");

            var location = WmsRows.Post(p, "SelBill/QueryStockData", new { tranType = "STK_TRANSFERMANAGE", stockData = p + "S1", sourceTranType = "", sourceBillNO = "", orgID = p })["data"];
            Assert.Equal(p + "S1", (string)location["fstockid"]);
            Assert.Equal(p + "ST", (string)location["fstockstatusall"].Single()["fid"]);

            var scan = new { barCodeNum = p + "B", isExit = false, isHaveSource = false, sourceTranType = "", sourceEntryID = 0, sourceBillNO = "", tranType = "PRD_PICKMTRL", orgID = p };
            Assert.Equal((p + "M", 5m), ((string)WmsRows.Post(p, "SelBill/QueryBarCode", scan)["data"]["fmaterialid"], (decimal)WmsRows.Post(p, "SelBill/QueryBarCode", scan)["data"]["fbaseqty"]));
        }

        [Fact]
        public void A_source_bill_is_listed_and_missing_parameters_or_barcodes_are_refused()
        {
            var p = WmsRows.Prefix("SelBill");
            WmsRows.Barcode(p, 0, 0);
            TestDb.Run("INSERT INTO T_BD_BOM (UID,FINTERID,FBILLNO,FMATERIALID,FSTATUS,FDELETED,FCOMPANYID) VALUES (@p0,@p0,@p0,@p1,40,0,@p2)", p + "BOM", p + "M", p);
            var source = WmsRows.Post(p, "SelBill/QuerySourceBillInfo", new { tranType = "SP_INSTOCK", sourceTranType = "SP_INSTOCK", sourceBillNO = p + "M", orgID = p })["data"];
            Assert.Equal(p + "BOM", (string)source[0].Single()["forderbillno"]);

            Assert.Equal(400, (int)WmsRows.Post(p, "SelBill/QuerySourceBillInfo", new { tranType = "SP_INSTOCK" })["statuscode"]);
            Assert.Contains("未定义的参数", (string)WmsRows.Post(p, "SelBill/QueryBarCode", new { barCodeNum = p + "B" })["message"]);
            var unknown = new { barCodeNum = p + "X", isExit = false, isHaveSource = false, sourceTranType = "", sourceEntryID = 0, sourceBillNO = "", tranType = "PRD_PICKMTRL", orgID = p };
            WmsRows.Flow(p, "PRD_PICKMTRL");
            Assert.False((bool)WmsRows.Post(p, "SelBill/QueryBarCode", unknown)["success"]);
        }
    }
}

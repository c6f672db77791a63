/*
 * Posts stock transfers of barcode p+B from S1 to S2, built by Transfer on top of a WmsRows scan.
 * The tests check the inventory on both sides and the barcode's stock. When the material uses a
 * secondary unit, they also check the secondary quantity.
 */
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class STKTransferControllerTest
    {
        /// <summary>
        /// Transfer takes a scan aimed at S2 and adds the source side: stock S1, no location and
        /// status KCZT01_SYS. Owner p is set on both sides as an organisation. WmsRows.Request then
        /// wraps the scan as the request body.
        /// </summary>
        private static object Transfer(string p)
        {
            var scan = WmsRows.Scan(p, p + "S2");
            scan["FSRCSTOCKID"] = p + "S1";
            scan["FSRCSTOCKLOCID"] = "";
            scan["FSRCSTOCKSTATUSID"] = "KCZT01_SYS";
            scan["InOwnerID"] = p;
            scan["OutOwnerID"] = p;
            scan["InOwnerTypeID"] = "ORG_Organizations";
            scan["OutOwnerTypeID"] = "ORG_Organizations";
            return WmsRows.Request(p, scan);
        }

        [Fact]
        public void A_transfer_moves_the_stock_and_the_barcode_to_the_other_stock()
        {
            var p = WmsRows.Prefix("STKTransfer");
            WmsRows.Flow(p, "STK_TransferManage");
            WmsRows.Barcode(p, 1, 5);

            Assert.Contains("调拨成功", (string)WmsRows.Post(p, "STKTransfer/STKTransferSubmit", Transfer(p))["data"]);
            // The full 5 leaves S1 and arrives in S2.
            Assert.Equal((0m, 5m), (WmsRows.Stock(p, "S1"), WmsRows.Stock(p, "S2")));
            // The barcode row itself now points at S2.
            Assert.Equal(p + "S2", (string)TestDb.Run("SELECT FSTOCKID FROM T_BD_BARCODERS WHERE FBARCODE=@p0", p + "B").Rows[0][0]);
        }

        [Fact]
        public void A_barcode_not_in_stock_is_not_transferred()
        {
            var p = WmsRows.Prefix("STKTransfer");
            WmsRows.Flow(p, "STK_TransferManage");
            // The zeros leave the barcode out of stock, so the transfer is refused with 未处于入库状态.
            WmsRows.Barcode(p, 0, 0);
            Assert.Contains("未处于入库状态", (string)WmsRows.Post(p, "STKTransfer/STKTransferSubmit", Transfer(p))["message"]);
        }

        [Fact]
        public void The_secondary_quantity_leaves_the_one_stock_and_enters_the_other()
        {
            var p = WmsRows.Prefix("STKTransfer");
            WmsRows.Flow(p, "STK_TransferManage");
            WmsRows.Barcode(p, 1, 5);
            TestDb.Run("UPDATE T_BD_MATERIAL SET FISSECUNIT=1 WHERE FINTERID=@p0", p + "M");
            TestDb.Run("UPDATE T_STK_INVENTORY SET FSECUNITQTY=2 WHERE FINTERID=@p0", p + "I");
            // request is dynamic so the barcode list built by WmsRows.Request can be edited
            // without naming its type. It is cast back to object for Post.
            dynamic request = Transfer(p);
            request.barcodeList[0]["FSECUNITQTY"] = 2m;

            Assert.Contains("调拨成功", (string)WmsRows.Post(p, "STKTransfer/STKTransferSubmit", (object)request)["data"]);
            // Secondary quantities are summed per stock for the material, so split rows still add
            // up. S1 must end at 0 and S2 at 2.
            var sec = TestDb.Run("SELECT SUM(CASE WHEN FSTOCKID=@p1 THEN FSECUNITQTY ELSE 0 END), SUM(CASE WHEN FSTOCKID=@p2 THEN FSECUNITQTY ELSE 0 END) FROM T_STK_INVENTORY WHERE FMATERIALID=@p0", p + "M", p + "S1", p + "S2").Rows[0];
            Assert.Equal((0m, 2m), (System.Convert.ToDecimal(sec[0]), System.Convert.ToDecimal(sec[1])));
        }

        [Fact]
        public void A_barcode_sent_with_a_null_source_form_is_transferred()
        {
            var p = WmsRows.Prefix("STKTransfer");
            WmsRows.Flow(p, "STK_TransferManage");
            WmsRows.Barcode(p, 1, 5);
            dynamic request = Transfer(p);
            // Only the source form id is nulled, and the transfer must still succeed.
            request.barcodeList[0]["FSRCFORMID"] = null;

            Assert.Contains("调拨成功", (string)WmsRows.Post(p, "STKTransfer/STKTransferSubmit", (object)request)["data"]);
        }
    }
}

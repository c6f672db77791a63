/*
 * Tests the purchase receipt (STKInStockSubmit) and purchase return (PURRetStockSubmit) endpoints.
 * The WmsRows helpers seed the bill flows, a barcode and a scan, and post to the endpoints. Each
 * test receives a barcode and then returns it, checking the reply text and then the stock
 * quantity, the barcode state or the bill rows. The tests cover unit conversion, currency taken
 * from a source stock-in, disabled barcodes and scans with no source form.
 */
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class STKInStockControllerTest
    {
        [Fact]
        public void A_purchase_receipt_and_a_purchase_return_move_the_barcode_in_and_out()
        {
            var p = WmsRows.Prefix("STKInStock");
            // Flows for both bill types are set up before any post, because the same barcode is
            // received and then returned.
            WmsRows.Flow(p, "STK_INSTOCK");
            WmsRows.Flow(p, "PUR_MRB");
            WmsRows.Barcode(p, 0, 0);

            Assert.Contains("外购入库成功", (string)WmsRows.Post(p, "STKInStock/STKInStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            // Receiving puts 5 into store S1 and moves the barcode to state 1.
            Assert.Equal((5m, 1), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
            Assert.Contains("外购退料成功", (string)WmsRows.Post(p, "STKInStock/PURRetStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["data"]);
            // The return undoes both: the quantity goes back to 0 and the state back to 0.
            Assert.Equal((0m, 0), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }

        [Fact]
        public void A_return_of_a_material_stocked_in_another_unit_takes_the_quantity_off_in_that_unit()
        {
            var p = WmsRows.Prefix("STKInStock");
            WmsRows.Flow(p, "STK_INSTOCK");
            WmsRows.Flow(p, "PUR_MRB");
            WmsRows.Barcode(p, 0, 0, 12);
            // The material is kept in unit p+"DZ", while the barcode is scanned in p+"U".
            TestDb.Run("UPDATE T_BD_MATERIAL SET FSTOREUNITID=@p0 WHERE FINTERID=@p1", p + "DZ", p + "M");
            // The rate of U is 1/1 and that of DZ is 12/1, so 12 U equal 1 DZ.
            TestDb.Run("INSERT INTO T_BD_UNITCONVERTRATE (UID,FUNITID,FCURRENTUNITID,FMATERIALID,FCONVERTNUMERATOR,FCONVERTDENOMINATOR) VALUES (@p0,@p0,@p0,'',1,1),(@p1,@p1,@p1,'',12,1)", p + "U", p + "DZ");

            Assert.Contains("外购入库成功", (string)WmsRows.Post(p, "STKInStock/STKInStockSubmit", WmsRows.Request(p, WmsRows.Scan(p, null, 12)))["data"]);
            Assert.Contains("外购退料成功", (string)WmsRows.Post(p, "STKInStock/PURRetStockSubmit", WmsRows.Request(p, WmsRows.Scan(p, null, 12)))["data"]);
            // Receiving 12 and returning 12 leaves 0. The return removes the same amount, in the
            // stock unit, that the receipt added.
            Assert.Equal(0m, System.Convert.ToDecimal(TestDb.Run("SELECT FQTY FROM T_STK_INVENTORY WHERE FMATERIALID=@p0", p + "M").Rows[0][0]));
        }

        [Fact]
        public void A_return_against_a_stock_in_takes_its_currency()
        {
            var p = WmsRows.Prefix("STKInStock");
            // The flow row has a fixed id, and NOT EXISTS inserts it only once across runs and
            // across tests sharing that id.
            TestDb.Run("INSERT INTO T_BOS_SELBILL (UID,FINTERID,FNAME,FNUMBER,FSOURCETRANTYPE,FDESTTRANTYPE,FSTATUS,FISUSE,FDELETED,FDEFAULT,FCANSYNERP,FCHECKERPSTOCK,FCOMPANYID) SELECT @p0,@p0,'PUR_MRB',@p0,'STK_INSTOCK','PUR_MRB',40,1,0,0,1,1,'' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILL WHERE FINTERID=@p0)", "J12FLOWSTK_INSTOCKPUR_MRB");
            TestDb.Run("INSERT INTO T_BOS_SELBILLENTRY (UID,FINTERID,FSOURCEID,FDESTID,FDEFAULT) SELECT @p0,@p0,'J12BTSTK_INSTOCK','J12BTPUR_MRB',1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILLENTRY WHERE FINTERID=@p0)", "J12FLOWSTK_INSTOCKPUR_MRB");
            WmsRows.Barcode(p, 1, 5);
            // This stock-in bill, currency PRE001, is the source the return will point at.
            TestDb.Run("INSERT INTO T_STK_INSTOCK (UID,FINTERID,FBILLNO,FBILLTYPEID,FSTATUS,FDELETED,FCOMPANYID,FCURRENCYID) VALUES (@p0,@p0,@p0,'J12BTSTK_INSTOCK',40,0,@p1,'PRE001')", p + "IN", p);
            TestDb.Run("INSERT INTO T_STK_INSTOCKENTRY (UID,FINTERID,FENTRYID,FDETAILID,FMATERIALID,FUNITID,FREALQTY,FBASEUNITQTY,FLOT,FAUXPROPID) VALUES (@p0,@p1,1,@p0,@p2,@p3,5,5,'','')", p + "IND", p + "IN", p + "M", p + "U");
            var scan = WmsRows.Scan(p);
            // The scan names the stock-in as its source form and bill, so the return is built
            // against it.
            scan["FSRCFORMID"] = "STK_INSTOCK";
            scan["FSRCBILLNO"] = p + "IN";

            Assert.Contains("外购退料成功", (string)WmsRows.Post(p, "STKInStock/PURRetStockSubmit", WmsRows.Request(p, scan))["data"]);
            // The return bill takes its currency, PRE001, from that stock-in.
            Assert.Equal("PRE001", TestDb.Run("SELECT FCURRENCYID FROM T_PUR_MRB WHERE FCOMPANYID=@p0", p).Rows[0][0]);
        }

        [Fact]
        public void A_disabled_barcode_is_refused()
        {
            var p = WmsRows.Prefix("STKInStock");
            WmsRows.Flow(p, "STK_INSTOCK");
            WmsRows.Barcode(p, 0, 0);
            // FDELETED=1 disables the barcode, so the receipt is refused with a disabled message.
            TestDb.Run("UPDATE T_BD_BARCODERS SET FDELETED=1 WHERE FBARCODE=@p0", p + "B");
            Assert.Contains("已禁用", (string)WmsRows.Post(p, "STKInStock/STKInStockSubmit", WmsRows.Request(p, WmsRows.Scan(p)))["message"]);
        }

        [Fact]
        public void Barcodes_sent_with_a_null_source_form_are_received_and_returned_with_their_lines()
        {
            var p = WmsRows.Prefix("STKInStock");
            WmsRows.Flow(p, "STK_INSTOCK");
            WmsRows.Flow(p, "PUR_MRB");
            WmsRows.Barcode(p, 0, 0);
            var scan = WmsRows.Scan(p);
            // Both source fields are null, so the bills must be built from the barcode alone.
            scan["FSRCFORMID"] = null;
            scan["FSRCBILLNO"] = null;

            Assert.Contains("外购入库成功", (string)WmsRows.Post(p, "STKInStock/STKInStockSubmit", WmsRows.Request(p, scan))["data"]);
            // Exactly one entry line is written for the one barcode.
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_STK_INSTOCKENTRY E JOIN T_STK_INSTOCK H ON H.FINTERID=E.FINTERID WHERE H.FCOMPANYID=@p0", p).Rows.Count);
            Assert.Contains("外购退料成功", (string)WmsRows.Post(p, "STKInStock/PURRetStockSubmit", WmsRows.Request(p, scan))["data"]);
            Assert.Equal(1, TestDb.Run("SELECT * FROM T_PUR_MRBENTRY E JOIN T_PUR_MRB H ON H.FINTERID=E.FINTERID WHERE H.FCOMPANYID=@p0", p).Rows.Count);
            // After the receipt and the return, stock and state are back to 0.
            Assert.Equal((0m, 0), (WmsRows.Stock(p, "S1"), WmsRows.State(p)));
        }
    }
}

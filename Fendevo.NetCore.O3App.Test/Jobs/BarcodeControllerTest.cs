/*
 * Covers the barcode endpoints: split, box and unbox, merge, lookup, imports and the work-order
 * read. Each test takes a fresh prefix from BarcodeRows.Prefix, so its rows cannot clash with
 * those of other tests. BarcodeRows.Barcode seeds a loose barcode of the given quantity, which the
 * lookup test shows is tied to material p+"M". The tests then call the endpoints through a client
 * for that prefix and read T_BD_BARCODERS and its side tables to confirm quantities, origins and
 * flags.
 */
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class BarcodeControllerTest
    {
        [Fact]
        public void A_split_moves_the_split_quantity_to_a_new_barcode_of_the_same_origin()
        {
            var p = BarcodeRows.Prefix("Barcode");
            BarcodeRows.Barcode(p, p + "B", 10);
            // The STK_BARCODESPLIT numbering rule is shared by all tests. Selecting from DUAL with
            // WHERE NOT EXISTS inserts it only when no rule exists, so reruns do not add
            // duplicates.
            TestDb.Run("INSERT INTO SYS_BARCODEENTRY (FCLASSTYPEID,FENTRYID,FTYPE,FVALUE,ISSERIAL,FLENGHT) SELECT 'STK_BARCODESPLIT',1,'4','',0,6 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM SYS_BARCODEENTRY WHERE FCLASSTYPEID='STK_BARCODESPLIT')");
            var client = ProgramHost.Client(p);
            // SplitInfo lists the source with its full 10 and a blank barcode taking 3, and
            // RemainQty is 10 − 3 = 7. The answer's data holds exactly one new barcode.
            var answer = HostHttp.Post(client, "Barcode/SplitBarcode", new { Barcode = p + "B", RemainQty = 7, SplitInfo = new object[] { new { Barcode = p + "B", Qty = 10 }, new { Barcode = "", Qty = 3 } } });
            var newBarcode = (string)answer["data"].Single();
            Assert.Equal((7m, 3m), (BarcodeRows.Qty(p + "B"), BarcodeRows.Qty(newBarcode)));
            // FOBARCODE of the new barcode records the barcode it was split from.
            Assert.Equal(p + "B", (string)TestDb.Run("SELECT FOBARCODE FROM T_BD_BARCODERS WHERE FBARCODE=@p0", newBarcode).Rows[0][0]);
            // Splitting again with the same remainder 7 and split 3, now that the source holds 7,
            // is refused with the quantity-mismatch message.
            Assert.Contains("不等于条码数量", (string)HostHttp.Post(client, "Barcode/SplitBarcode", new { Barcode = p + "B", RemainQty = 7, SplitInfo = new object[] { new { Barcode = p + "B", Qty = 7 }, new { Barcode = "", Qty = 3 } } })["message"]);
        }

        [Fact]
        public void Unboxing_a_box_without_its_bottom_level_detail_asks_for_a_rescan()
        {
            var p = BarcodeRows.Prefix("Barcode");
            BarcodeRows.Barcode(p, p + "X", 5);
            // The barcode is marked as a box with FBARTYPE 3 but is given no T_BD_BARCODERS4
            // detail, so unboxing finds no bottom-level detail and asks for a rescan.
            TestDb.Run("UPDATE T_BD_BARCODERS SET FISBOX=1,FBARTYPE=3 WHERE FBARCODE=@p0", p + "X");
            var answer = HostHttp.Post(ProgramHost.Client(p), "Barcode/OutBox", new { BoxCode = p + "X", OrgId = p, OutBoxInfo = new object[0] });
            Assert.Equal("箱码底阶明细未找到，请重新扫描！", (string)answer["message"]);
        }

        [Fact]
        public void Barcodes_are_boxed_and_unboxed_and_merged()
        {
            var p = BarcodeRows.Prefix("Barcode");
            BarcodeRows.Barcode(p, p + "B1", 4);
            BarcodeRows.Barcode(p, p + "B2", 6);
            var client = ProgramHost.Client(p);
            // Boxing B1 (4) and B2 (6) into the new code p+X gives the box a quantity of 4 + 6 =
            // 10 and lists the children in FBOXINFO.
            HostHttp.Post(client, "Barcode/InBox", new { BoxCode = p + "X", IsMix = false, BoxCodeType = 1, InBoxInfo = new[] { new { Barcode = p + "B1", Qty = 4, BaseQty = 4 }, new { Barcode = p + "B2", Qty = 6, BaseQty = 6 } } });
            Assert.Equal(10m, BarcodeRows.Qty(p + "X"));
            Assert.Contains(p + "B2", (string)TestDb.Run("SELECT FBOXINFO FROM T_BD_BARCODERS4 WHERE FBARCODE=@p0", p + "X").Rows[0][0]);
            // B1 is already in box X, so boxing it into Y is refused.
            Assert.Contains("已装箱", (string)HostHttp.Post(client, "Barcode/InBox", new { BoxCode = p + "Y", InBoxInfo = new[] { new { Barcode = p + "B1", Qty = 4, BaseQty = 4 } } })["message"]);
            // The same merge that succeeds after unboxing is refused here, while both barcodes are
            // still boxed.
            Assert.Contains("不能合并", (string)HostHttp.Post(client, "Barcode/MergeBarcode", new { MergeInfo = new[] { new { Barcode = p + "B1", Qty = 10, BaseQty = 10 }, new { Barcode = p + "B2", Qty = 0, BaseQty = 0 } } })["message"]);

            // Unboxing is expected to delete the box row and clear FINBOX on both children. The
            // query matches either leftover condition, so zero rows proves both happened.
            HostHttp.Post(client, "Barcode/OutBox", new { BoxCode = p + "X", OrgId = p, OutBoxInfo = new object[0] });
            Assert.Equal(0, TestDb.Run("SELECT FBARCODE FROM T_BD_BARCODERS WHERE FBARCODE=@p0 OR (FBARCODE IN (@p1,@p2) AND FINBOX=1)", p + "X", p + "B1", p + "B2").Rows.Count);

            // Once loose, merging folds B2's 6 into B1: B1 ends at 10, B2 is flagged deleted, and
            // the answer returns the target barcode.
            Assert.Equal(p + "B1", (string)HostHttp.Post(client, "Barcode/MergeBarcode", new { MergeInfo = new[] { new { Barcode = p + "B1", Qty = 10, BaseQty = 10 }, new { Barcode = p + "B2", Qty = 0, BaseQty = 0 } } })["data"]);
            Assert.Equal((10m, true), (BarcodeRows.Qty(p + "B1"), System.Convert.ToBoolean(TestDb.Run("SELECT FDELETED FROM T_BD_BARCODERS WHERE FBARCODE=@p0", p + "B2").Rows[0][0])));
        }

        [Fact]
        public void A_lookup_checks_the_stock_state_for_the_bill_direction()
        {
            var p = BarcodeRows.Prefix("Barcode");
            BarcodeRows.Barcode(p, p + "B", 5);
            var client = ProgramHost.Client(p);
            // With billType 0 the lookup returns the material number and name. With billType 1 the
            // same in-stock barcode is refused as already in stock. With an orgId of another
            // organisation it is not found.
            var data = HostHttp.Get(client, "Barcode/GetBarcodeInfo?barcode=" + p + "B&billType=0&orgId=" + p)["data"];
            Assert.Equal((p + "M", p + "M", "J13 material"), ((string)data["fmaterialid"], (string)data["fitemnumber"], (string)data["fitemname"]));
            Assert.Contains("已在库", (string)HostHttp.Get(client, "Barcode/GetBarcodeInfo?barcode=" + p + "B&billType=1&orgId=" + p)["message"]);
            Assert.Contains("不存在", (string)HostHttp.Get(client, "Barcode/GetBarcodeInfo?barcode=" + p + "B&billType=0&orgId=" + p + "X")["message"]);
            TestDb.Run("UPDATE T_BD_BARCODERS SET FDELETED=1 WHERE FBARCODE=@p0", p + "B");
            Assert.Contains("已禁用", (string)HostHttp.Get(client, "Barcode/GetStockTakingBarcodeInfo?barcode=" + p + "B&orgId=" + p)["message"]);
        }

        [Fact]
        public void An_import_makes_barcodes_of_an_order_entry_and_refuses_a_missing_entry_or_a_known_barcode()
        {
            var p = BarcodeRows.Prefix("Barcode");
            BarcodeRows.Barcode(p, p + "B", 5);
            // The material's FBARTYPE 2 is expected to carry over to the barcode the import
            // creates.
            TestDb.Run("UPDATE T_BD_MATERIAL SET FBARTYPE=2 WHERE FINTERID=@p0", p + "M");
            TestDb.Run("INSERT INTO T_PUR_POORDER (FINTERID,FBILLNO,FSUPPLYID) VALUES (@p0,@p0,@p1)", p + "PO", p + "SUP");
            TestDb.Run("INSERT INTO T_PUR_POORDERENTRY (FINTERID,FENTRYID,FDETAILID,FMATERIALID,FLOT,FUNITID,FBASEUNITID) VALUES (@p0,1,@p1,@p2,'L1',@p3,@p3)", p + "PO", p + "POD", p + "M", p + "U");
            var client = ProgramHost.Client(p);
            // Import builds one line against PO entry number entry. Its FNO "3" is the row number
            // echoed back in error messages.
            object Import(int entry, string barcode) => new { TranType = "PUR_PURCHASEORDER", orgid = p, InBoxInfo = new[] { new { FBILLNO = p + "PO", FENTRYID = entry, Barcode = barcode, FNO = "3", Qty = 20 } } };
            Assert.Equal(p + "N", (string)HostHttp.Post(client, "Barcode/ImportBarCode", Import(1, p + "N"))["data"].Single());
            var barcode = TestDb.Run("SELECT FMATERIALID,FKID,FBARTYPE FROM T_BD_BARCODERS WHERE FBARCODE=@p0", p + "N").Rows[0];
            // The imported barcode takes quantity 20 from the line and the material from the PO
            // entry, gets FKID "1", and takes bar type 2 from the material.
            Assert.Equal((20m, p + "M", "1", 2), (BarcodeRows.Qty(p + "N"), (string)barcode[0], (string)barcode[1], System.Convert.ToInt32(barcode[2])));
            // T_BD_BARCODERS1 links the barcode to the PO detail line and to the supplier from the
            // PO header.
            var source = TestDb.Run("SELECT FPODETAILID,FSUPPLIERID FROM T_BD_BARCODERS1 WHERE FBARCODE=@p0", p + "N").Rows[0];
            Assert.Equal((p + "POD", p + "SUP"), ((string)source[0], (string)source[1]));
            // Entry 2 does not exist, so the message names row 3, the bill and the entry.
            Assert.Equal("第3行：单据[" + p + "PO]分录[2]不存在！", (string)HostHttp.Post(client, "Barcode/ImportBarCode", Import(2, p + "N2"))["message"]);
            // Importing p+"B", which already exists, is refused.
            Assert.Contains("已存在", (string)HostHttp.Post(client, "Barcode/ImportBarCode", Import(1, p + "B"))["message"]);
        }

        [Fact]
        public void A_stock_taking_import_counts_the_barcodes_in_their_scheme_once_it_is_submitted()
        {
            var p = BarcodeRows.Prefix("Barcode");
            BarcodeRows.Barcode(p, p + "B", 5);
            // The scheme starts at FSTATUS 10, and the import is refused until the status is
            // raised to 20.
            TestDb.Run("INSERT INTO T_STK_STOCKSCHEME (FINTERID,FBILLNO,FSTATUS,FALLOWADDMATERIAL) VALUES (@p0,@p0,10,1)", p + "PD");
            var client = ProgramHost.Client(p);
            object Import(string barcode) => new { orgid = p, InBoxInfo = new[] { new { FBILLNO = p + "PD", Barcode = barcode, FNO = "2", Qty = 4 } } };
            Assert.Equal("第2行：盘点失败，当前盘点方案【" + p + "PD】未提交!!", (string)HostHttp.Post(client, "Barcode/ImportStockTakingBarCode", Import(p + "B"))["message"]);
            TestDb.Run("UPDATE T_STK_STOCKSCHEME SET FSTATUS=20 WHERE FINTERID=@p0", p + "PD");
            Assert.Equal("盘点成功", (string)HostHttp.Post(client, "Barcode/ImportStockTakingBarCode", Import(p + "B"))["data"].Single());
            // The counted row in ENTRY3 keeps the barcode's own 5 as FQTY and the imported 4 as
            // FADJUSTQTY, in the barcode's stock p+"S".
            Assert.Equal((5m, 4m, p + "S"), ((decimal)TestDb.Run("SELECT FQTY FROM T_STK_STOCKSCHEMEENTRY3 WHERE FINTERID=@p0", p + "PD").Rows[0][0],
                (decimal)TestDb.Run("SELECT FADJUSTQTY FROM T_STK_STOCKSCHEMEENTRY3 WHERE FINTERID=@p0", p + "PD").Rows[0][0],
                (string)TestDb.Run("SELECT FSTOCKID FROM T_STK_STOCKSCHEMEENTRY3 WHERE FINTERID=@p0", p + "PD").Rows[0][0]));
            // An unknown barcode is reported with the line's row number, 2.
            Assert.Equal("第2行：条码[" + p + "X]不存在！", (string)HostHttp.Post(client, "Barcode/ImportStockTakingBarCode", Import(p + "X"))["message"]);
        }

        [Fact]
        public void A_work_order_is_read_with_the_material_of_its_entry()
        {
            var p = BarcodeRows.Prefix("Barcode");
            BarcodeRows.Barcode(p, p + "B", 5);
            // GetMESWorkOrderInfo takes the work-order bill number in its barcode parameter and
            // returns the material of the order's entry.
            TestDb.Run("INSERT INTO T_PRD_MO (FINTERID,FBILLNO,FDELETED) VALUES (@p0,@p0,0)", p + "MO");
            TestDb.Run("INSERT INTO T_PRD_MOENTRY (FINTERID,FENTRYID,FMATERIALID) VALUES (@p0,1,@p1)", p + "MO", p + "M");
            var client = ProgramHost.Client(p);
            Assert.Equal(p + "M", (string)HostHttp.Get(client, "Barcode/GetMESWorkOrderInfo?barcode=" + p + "MO")["data"].Single()["fmaterialid"]);
            Assert.Contains("不存在", (string)HostHttp.Get(client, "Barcode/GetMESWorkOrderInfo?barcode=" + p + "NO")["message"]);
        }
    }
}

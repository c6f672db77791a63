/*
 * Tests the print-service endpoints against rows that Rows seeds under a fresh prefix: a material,
 * a 3-unit barcode of company p, and a DT printer config p+DT with three element rows. The label
 * test reads the elements back in insert order. The others check refusals and the barcode print
 * data.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class PrintServicesControllerTest
    {
        private static string Rows()
        {
            // The first 8 hex digits of a new GUID keep each test's keys apart.
            var p = "J13PRT" + Guid.NewGuid().ToString("N").Substring(0, 8);
            TestDb.User(p);
            TestDb.Run("INSERT INTO T_BD_MATERIAL (FINTERID,FNUMBER,FNAME) VALUES (@p0,@p0,'J13 label bolt')", p + "M");
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FCOMPANYID,FDELETED,FQTY) VALUES (@p0,@p1,@p2,0,3)", p + "B", p + "M", p);
            TestDb.Run("INSERT INTO T_BAS_BTPRINTER (FINTERID,FNUMBER,FNAME,FCOMPANYID,FTYPE,FSTATUS,FDELETED,FPRINTCOUNT,FWIDTH,FHEIGHT,FORIENTATION) VALUES (@p0,@p0,'DT',@p1,'DT',40,0,1,60,40,0)", p + "DT", p);
            // The first element binds FMATERIALNAME. The second uses its fixed value because
            // FISDEFAULTVALUE=1. The third, of type 6, has neither, so its fieldvalue comes back
            // null.
            TestDb.Run("INSERT INTO T_BAS_BTPRINTER_ENTRY_DT (FINTERID,FELEMENTTYPE,FX,FY,FBINDINGFIELD,FISDEFAULTVALUE,FFIELDVALUE) VALUES (@p0,3,1,2,'FMATERIALNAME',0,NULL),(@p0,3,1,20,NULL,1,'fixed'),(@p0,6,0,0,NULL,0,NULL)", p + "DT");
            return p;
        }

        [Fact]
        public void A_DT_label_config_binds_each_text_to_the_barcode_row_or_its_fixed_value()
        {
            var p = Rows();
            var answer = HostHttp.Post(ProgramHost.Client(p), "PrintServices/QueryBluetoothByBill", new { BarcodeList = new[] { p + "B" }, OrgId = p, PrinterBrand = "DT", ConfigNumber = p + "DT" });
            var elements = answer["data"]["printconfig"]["configdetails"].Single()["elementconfigs"];
            Assert.Equal(new[] { "J13 label bolt", "fixed", null }, elements.Select(e => (string)e["fieldvalue"]));
            Assert.Equal(new[] { 3, 3, 6 }, elements.Select(e => (int)e["elementtype"]));
        }

        [Fact]
        public void Labels_for_another_organisation_or_an_unknown_config_are_refused()
        {
            var p = Rows();
            var client = ProgramHost.Client(p);
            // OrgId p+X differs from the barcode's company and an unknown config number matches
            // nothing, so both are refused. QueryBluetooth finds nothing for TSC and only p+DT for
            // DT.
            Assert.Contains("与当前组织不同", (string)HostHttp.Post(client, "PrintServices/QueryBluetoothByBill", new { BarcodeList = new[] { p + "B" }, OrgId = p + "X", PrinterBrand = "DT", ConfigNumber = p + "DT" })["message"]);
            Assert.Contains("未找到指定的蓝牙打印机配置", (string)HostHttp.Post(client, "PrintServices/QueryBluetoothByBill", new { BarcodeList = new[] { p + "B" }, OrgId = p, PrinterBrand = "DT", ConfigNumber = p + "NO" })["message"]);
            Assert.Contains("未取得蓝牙打印机配置", (string)HostHttp.Get(client, "PrintServices/QueryBluetooth?orgId=" + p + "&printerBrand=TSC")["message"]);
            Assert.Equal(p + "DT", (string)HostHttp.Get(client, "PrintServices/QueryBluetooth?orgId=" + p + "&printerBrand=DT")["data"].Single()["fnumber"]);
        }

        [Fact]
        public void The_barcode_print_data_joins_the_material()
        {
            var p = Rows();
            // With DBAias and UserID given, the answer has errcode 0 and material number p+M for
            // the barcode.
            var answer = HostHttp.Post(ProgramHost.Client(p), "PrintServices/GetPrintBarcodeInfo", new { DBAias = "ERP", UserID = p, FBarcode = new[] { p + "B" } });
            Assert.Equal((0, p + "M"), ((int)answer["errcode"], (string)answer["data"].Single()["fmanumber"]));
        }

        [Fact]
        public void The_barcode_print_data_is_read_from_the_logged_in_account()
        {
            var p = Rows();
            // Without DBAias and UserID, the same result comes from the account of the logged-in
            // client p.
            var answer = HostHttp.Post(ProgramHost.Client(p), "PrintServices/GetPrintBarcodeInfo", new { FBarcode = new[] { p + "B" } });
            Assert.Equal((0, p + "M"), ((int)answer["errcode"], (string)answer["data"].Single()["fmanumber"]));
        }
    }
}

/*
 * Drives the WIPInventory endpoints over HTTP with a client signed in as J10WIUSER, and checks
 * both the JSON replies and the rows they leave in TestDb. The fixture holds two schemes of
 * organisation J10WIORG: J10WI-1 (FSTATUS 20) with one entry for barcode J10WIB1, and J10WI-2
 * (FSTATUS 40), which the service refuses as audited. J10WIB1 and J10WIB2 both start in stock
 * J10WISTK, and J10WISTK2 is the transfer target. Every key starts with J10WI, so the deletes
 * clear only this fixture.
 */
using System;
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>WIPBarCode/WIPInventoryController (api/WIPInventory): WIP count schemes, their barcodes and the transfer.</summary>
    public class WIPInventoryControllerTest
    {
        private const string User = "J10WIUSER";

        /// <summary>
        /// xUnit builds a new instance for every test, so the fixture is deleted and reinserted
        /// before each one. The second test checks that J10WIB2 is still in J10WISTK, and that
        /// check depends on this reset undoing any transfer made by the first test.
        /// </summary>
        public WIPInventoryControllerTest()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM T_SFC_WIPINVENTORY WHERE FINTERID LIKE 'J10WI%'");
            TestDb.Run("INSERT INTO T_SFC_WIPINVENTORY (FINTERID,FPLANNO,FPLANNAME,FSTATUS,FSTOCKID,FISCHECK,FCOMPANYID) VALUES ('J10WI1','J10WI-1','open',20,'J10WISTK',1,'J10WIORG'),('J10WI2','J10WI-2','audited',40,'J10WISTK',0,'J10WIORG')");
            TestDb.Run("DELETE FROM T_SFC_WIPINVENTORYENTRY WHERE FINTERID LIKE 'J10WI%'");
            TestDb.Run("INSERT INTO T_SFC_WIPINVENTORYENTRY (FINTERID,FDETAILID,FENTRYID,FBARCODE,FACCOUNTQTY,FSTOCKID) VALUES ('J10WI1','J10WI1A',1,'J10WIB1',5,'J10WISTK')");
            TestDb.Run("DELETE FROM T_SFC_BARCODEWIP WHERE FWIPCODE LIKE 'J10WI%'");
            TestDb.Run("INSERT INTO T_SFC_BARCODEWIP (FINTERID,FWIPCODE,FQTY,FMOBILLNO,FSTOCKID) VALUES ('J10WIW1','J10WIB1',6,'J10WI-MO','J10WISTK'),('J10WIW2','J10WIB2',3,'J10WI-MO','J10WISTK')");
            TestDb.Run("DELETE FROM T_BD_STOCK WHERE FINTERID LIKE 'J10WI%'");
            TestDb.Run("INSERT INTO T_BD_STOCK (FINTERID,FNUMBER,FNAME) VALUES ('J10WISTK','J10WI-WH','wip store'),('J10WISTK2','J10WI-WH2','line side')");
        }

        [Fact]
        public void Barcode_is_read_against_the_scheme_and_moved_by_the_transfer()
        {
            var client = ProgramHost.Client(User);
            var scheme = HostHttp.Get(client, "WIPInventory/GetWIPScheme?sourceBillNO=J10WI-1&orgID=J10WIORG")["data"];
            Assert.Equal("wip store", (string)scheme["fstockname"]);
            Assert.Equal("J10WIB1", (string)Assert.Single(scheme["wipinventoryentry"])["fbarcode"]);

            var code = HostHttp.Post(client, "WIPInventory/GetWIPBarcode", new { sourceBillNO = "J10WI-1", barCodeNum = "J10WIB1", orgID = "J10WIORG" })["data"];
            // fqty is the barcode's own quantity from T_SFC_BARCODEWIP (6), and fadjustqty is the
            // scheme entry's FACCOUNTQTY (5). The two seed values differ, so each field shows
            // which table it was read from.
            Assert.Equal(new[] { 6m, 5m }, new[] { (decimal)code["fqty"], (decimal)code["fadjustqty"] });
            // a barcode not yet in the scheme has no book quantity
            Assert.Equal(0m, (decimal)HostHttp.Post(client, "WIPInventory/GetWIPBarcode", new { sourceBillNO = "J10WI-1", barCodeNum = "J10WIB2", orgID = "J10WIORG" })["data"]["fadjustqty"]);

            var moved = HostHttp.Post(client, "WIPInventory/UpdateWIPBarcode", new { sourceBillNO = "J10WI-1", orgID = "J10WIORG", barcodeList = new[] { new { FBARCODE = "J10WIB2", FQTY = 3, FSTOCKID = "J10WISTK2", FSTOCKLOCID = "" } } });
            Assert.Equal("提交成功", (string)moved["data"]);
            Assert.Equal("J10WISTK2", TestDb.Run("SELECT FSTOCKID FROM T_SFC_BARCODEWIP WHERE FWIPCODE='J10WIB2'").Rows[0][0]);
            var entries = HostHttp.Get(client, "WIPInventory/GetWIPScheme?sourceBillNO=J10WI-1&orgID=J10WIORG")["data"]["wipinventoryentry"];
            Assert.Equal(new[] { "J10WIB1", "J10WIB2" }, entries.Select(e => (string)e["fbarcode"]));
            // The moved barcode's stock name is the name of J10WISTK2, looked up again after the
            // transfer.
            Assert.Equal("line side", (string)entries[1]["fstockname"]);
        }

        [Fact]
        public void Audited_or_unknown_schemes_and_barcodes_are_refused()
        {
            var client = ProgramHost.Client(User);
            // The messages are compared word for word, so rewording them in the controller breaks
            // these asserts. A known plan number under another organisation is reported as not
            // found.
            Assert.Equal("盘点方案【J10WI-2】已审核", (string)HostHttp.Get(client, "WIPInventory/GetWIPScheme?sourceBillNO=J10WI-2&orgID=J10WIORG")["message"]);
            Assert.Equal("盘点方案【J10WI-1】信息未找到", (string)HostHttp.Get(client, "WIPInventory/GetWIPScheme?sourceBillNO=J10WI-1&orgID=J10WIOTHER")["message"]);
            Assert.Equal("条码【J10WINONE】信息未找到", (string)HostHttp.Post(client, "WIPInventory/GetWIPBarcode", new { sourceBillNO = "J10WI-1", barCodeNum = "J10WINONE", orgID = "J10WIORG" })["message"]);
            Assert.Equal("传参信息错误，组织为空", (string)HostHttp.Post(client, "WIPInventory/GetWIPBarcode", new { sourceBillNO = "J10WI-1", barCodeNum = "J10WIB1" })["message"]);
            // Only the second barcode is unknown, so this checks that a failing later item refuses
            // the whole list.
            var refused = HostHttp.Post(client, "WIPInventory/UpdateWIPBarcode", new { sourceBillNO = "J10WI-1", orgID = "J10WIORG", barcodeList = new[] { new { FBARCODE = "J10WIB2", FQTY = 3, FSTOCKID = "J10WISTK2" }, new { FBARCODE = "J10WINONE", FQTY = 1, FSTOCKID = "J10WISTK2" } } });
            Assert.Equal("条码【J10WINONE】信息未找到", (string)refused["message"]);
            // the transfer is one transaction: the first barcode is not moved either
            Assert.Equal("J10WISTK", TestDb.Run("SELECT FSTOCKID FROM T_SFC_BARCODEWIP WHERE FWIPCODE='J10WIB2'").Rows[0][0]);
        }
    }
}

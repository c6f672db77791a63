/*
 * Tests the product barcode check as a logged-in user. SubmitSave stores one row per
 * inner/middle/outer set, and CheckBarcode compares the codes of one set.
 */
using System;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class ProductBarcodeCheckControllerTest
    {
        [Fact]
        public void Submitted_code_sets_are_saved_for_the_user()
        {
            var p = "J13PBC" + Guid.NewGuid().ToString("N").Substring(0, 8);
            TestDb.User(p);
            // The second set has a null middle code and is still saved. Ordered by inner code, it
            // is row 1 with status 40.
            var answer = HostHttp.Post(ProgramHost.Client(p), "ProductBarcodeCheck/SubmitSave", new[] { new { Inner = p + "A", Middle = p + "A", Outer = p + "A" }, new { Inner = p + "B", Middle = (string)null, Outer = p + "B" } });
            Assert.True((bool)answer["data"]);
            var rows = TestDb.Run("SELECT FBARCODEINNER,FBARCODEOUTER,FSTATUS FROM T_PRD_BARCODECHECK WHERE C_USER=@p0 ORDER BY FBARCODEINNER", p);
            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal((p + "B", 40), ((string)rows.Rows[1]["FBARCODEOUTER"], Convert.ToInt32(rows.Rows[1]["FSTATUS"])));
        }

        [Fact]
        public void The_check_accepts_only_identical_codes_and_needs_inner_and_outer()
        {
            var client = ProgramHost.Client("J13PBCUSER");
            TestDb.User("J13PBCUSER");
            // Only identical codes pass, and case counts: X1 against x1 is refused. A differing
            // middle code is refused, and so is an empty inner code.
            Assert.True((bool)HostHttp.Post(client, "ProductBarcodeCheck/CheckBarcode", new { Inner = "X1", Outer = "X1" })["data"]);
            Assert.Contains("内屏条码和外包装条码为不同条码", (string)HostHttp.Post(client, "ProductBarcodeCheck/CheckBarcode", new { Inner = "X1", Outer = "x1" })["message"]);
            Assert.Contains("中包装条码", (string)HostHttp.Post(client, "ProductBarcodeCheck/CheckBarcode", new { Inner = "X1", Middle = "X2", Outer = "X1" })["message"]);
            Assert.Contains("必录", (string)HostHttp.Post(client, "ProductBarcodeCheck/CheckBarcode", new { Inner = "", Outer = "X1" })["message"]);
        }
    }
}

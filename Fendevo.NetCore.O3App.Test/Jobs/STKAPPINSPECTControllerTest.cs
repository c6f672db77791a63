/*
 * Tests the STKAPPINSPECT endpoints over HTTP against the test database. Each test seeds rows
 * under a fresh key prefix, builds a client for that prefix, calls the endpoints, and checks both
 * the JSON reply (data, message, success) and the rows left behind. Order() builds the shared
 * starting point for several tests: operators, one barcode in lot L1, and a QC order for 20 of the
 * material. Many keys and texts contain a single quote. This checks that ids, bill numbers,
 * organisations, file names and notes holding a quote are still found, read and stored unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class STKAPPINSPECTControllerTest
    {
        [Fact]
        public void An_uploaded_test_file_goes_to_the_file_server_and_is_numbered_per_order()
        {
            // The prefix is "J13INS" plus the first 8 hex digits of a new GUID, so every run gets
            // keys that no earlier run has used.
            var p = "J13INS" + Guid.NewGuid().ToString("N").Substring(0, 8);
            TestDb.User(p);
            // Points FileServerUrl at the test file server. The upload then lands under
            // /tmp/apserver-files/TestFile, where the file is read back further down.
            HostHttp.Parameter("SYS_DEPARAMETERS", "FileServerUrl", HostHttp.FileServerUrl);
            var client = ProgramHost.Client(p);
            // Both uploads use the same FINTERID, so the rows must be numbered 1 and 2 within that
            // order. The second file name carries a quote in its extension.
            for (var i = 0; i < 2; i++)
            {
                var form = new MultipartFormDataContent { { new StringContent(p), "FINTERID" }, { new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", i == 0 ? "report.txt" : "report.o'b" } };
                Assert.Equal("上传成功", (string)JObject.Parse(client.PostAsync("STKAPPINSPECT/UploadTestFile", form).Result.Content.ReadAsStringAsync().Result)["data"]);
            }
            // Sorting by FENTRYID lets row 0 be the first upload and row 1 the second.
            var rows = TestDb.Run("SELECT FENTRYID,FNAME,FFILENAME,FDATEFILENAME FROM T_BD_QM_CL_FILE WHERE FINTERID=@p0 ORDER BY FENTRYID", p);
            Assert.Equal(new[] { 1, 2 }, rows.Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r["FENTRYID"])));
            // FNAME keeps the name as uploaded, while FFILENAME is the name the file was stored
            // under.
            Assert.Equal("report.txt", rows.Rows[0]["FNAME"]);
            Assert.EndsWith(".o'b", (string)rows.Rows[1]["FFILENAME"]);
            // The stored file sits at root/FDATEFILENAME/FFILENAME. Reading the bytes back proves
            // the content reached the file server unchanged.
            var stored = Path.Combine("/tmp/apserver-files/TestFile", (string)rows.Rows[0]["FDATEFILENAME"], (string)rows.Rows[0]["FFILENAME"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(stored));
            // This form has no "file" part, so the endpoint must answer with its empty-upload
            // message instead of a data value.
            var empty = new MultipartFormDataContent { { new StringContent(p), "FINTERID" } };
            Assert.Contains("上传文件为空", client.PostAsync("STKAPPINSPECT/UploadTestFile", empty).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void A_test_value_is_judged_against_the_standard()
        {
            var p = "J13INS" + Guid.NewGuid().ToString("N").Substring(0, 8);
            TestDb.User(p);
            // Two QC orders share material p+"M". The second id holds a quote and is used at the
            // endpoint call further down.
            TestDb.Run("INSERT INTO T_BD_QM_CL (FINTERID,FMATERIALID) VALUES (@p0,@p1),(@p2,@p1)", p, p + "M", p + "O'B");
            var client = ProgramHost.Client(p);
            // Only the standard is URL-escaped, because its brackets need it. FUNITID and
            // FTOOLUNITID are both "U", so the standard and the tool use the same unit.
            Func<string, string, bool> judge = (std, value) => (bool)HostHttp.Get(client, "STKAPPINSPECT/ValueIsQualified?FQCSTD=" + Uri.EscapeDataString(std) + "&TestValue=" + value + "&FUNITID=U&FTOOLUNITID=U&FINTERID=" + p)["data"];
            // Expected results: 15 lies in [10~20], so true; 25 lies outside, so false. For ">=5",
            // 5 passes, so the bound is inclusive. For "<5", 5 fails.
            Assert.Equal(new[] { true, false, true, false }, new[] { judge("[10~20]", "15"), judge("[10~20]", "25"), judge(">=5", "5"), judge("<5", "5") });
            // %5B and %5D are the escaped brackets of [10~20]. The order id with a quote must
            // still be looked up.
            Assert.True((bool)HostHttp.Get(client, "STKAPPINSPECT/ValueIsQualified?FQCSTD=%5B10~20%5D&TestValue=15&FUNITID=U&FTOOLUNITID=U&FINTERID=" + Uri.EscapeDataString(p + "O'B"))["data"]);
            // Without FUNITID and FTOOLUNITID the reply carries a message, not a data value, so
            // the unit check runs before any judging.
            Assert.Contains("检验标准单位为空", (string)HostHttp.Get(client, "STKAPPINSPECT/ValueIsQualified?FQCSTD=1&TestValue=1&FINTERID=" + p)["message"]);
        }

        [Fact]
        public void An_empty_field_is_refused_by_name()
        {
            var client = ProgramHost.Client(BarcodeRows.Prefix("STKAPPINSPECT"));
            // Each pair is a query with one required parameter left empty, plus the fragment
            // expected in the refusal message naming that field.
            foreach (var (query, message) in new[] { ("GetBDInformation?fType=", "基本资料类型为空"), ("GetAQL?fType=", "检验水平类型为空"), ("ValueIsQualified?FQCSTD=1&TestValue=&FUNITID=U&FTOOLUNITID=U&FINTERID=X", "测试值为空"),
                ("InStockInspectionList?fType=2&PageNumber=&BarNumber=10", "页码信息为空"), ("InspectionItems?finterID=", "检验单内码为空") })
                Assert.Contains(message, (string)HostHttp.Get(client, "STKAPPINSPECT/" + query)["message"]);
        }

        [Fact]
        public void Full_inspection_samples_the_whole_lot_and_lookups_filter_by_their_keys()
        {
            var p = "J13INS" + Guid.NewGuid().ToString("N").Substring(0, 8);
            TestDb.User(p);
            // The tools fall into three groups: p+"T" in group p, p+"U" in group 'other', and
            // p+"V" in the group with a quote. A lookup by group must return only its own tool.
            TestDb.Run("INSERT INTO T_BD_CHECKTOOL (FINTERID,FNUMBER,FNAME,FGROUPID) VALUES (@p0,@p0,'caliper',@p1),(@p2,@p2,'gauge','other'),(@p3,@p3,'rule',@p4)", p + "T", p, p + "U", p + "V", p + "O'B");
            var client = ProgramHost.Client(p);
            // A lot of 50 at level 9 with AQL 1.0 gets a sample size of 50. The whole lot is
            // inspected.
            Assert.Equal(50m, (decimal)HostHttp.Get(client, "STKAPPINSPECT/GetACRE?FMQTY=50&FQCLEV=9&FAQL=1.0")["data"]["fsampleqty"]);
            // With a quantity of zero there is nothing to sample, so a message comes back instead.
            Assert.Contains("送检数量为0", (string)HostHttp.Get(client, "STKAPPINSPECT/GetACRE?FMQTY=0&FQCLEV=9&FAQL=1.0")["message"]);
            Assert.Equal(p + "T", (string)HostHttp.Get(client, "STKAPPINSPECT/GetBDInformation?fType=1&fGroupID=" + p)["data"].Single()["fnumber"]);
            Assert.Equal(p + "V", (string)HostHttp.Get(client, "STKAPPINSPECT/GetBDInformation?fType=1&fGroupID=" + Uri.EscapeDataString(p + "O'B"))["data"].Single()["fnumber"]);
            // Item p+"I" names instrument group p+"G" and belongs to the company with a quote.
            // Item p+"I2" has an empty instrument.
            TestDb.Run("INSERT INTO T_QM_INSPECTITEM (FINTERID,FNUMBER,FTESTLEVEL,FCOMPANYID,FTESTINSTRUMENT) VALUES (@p0,@p0,'9',@p1,@p2),(@p3,@p3,'9',@p1,'')", p + "I", p + "O'B", p + "G", p + "I2");
            TestDb.Run("INSERT INTO SYS_BASEDATAGROUP (FINTERID,FNAME) VALUES (@p0,'calipers')", p + "G");
            // Instrument p+"T1" is in group p+"G"; p+"T2" has no group.
            TestDb.Run("INSERT INTO T_QM_INSPECTINSTRUMENT (FINTERID,FNUMBER,FNAME,FGROUPID) VALUES (@p0,@p0,'caliper',@p1),(@p2,@p2,'eye','')", p + "T1", p + "G", p + "T2");
            var testItems = HostHttp.Get(client, "STKAPPINSPECT/GetTestItems?FMQTY=20&FINTERID=" + p + "&orgID=" + Uri.EscapeDataString(p + "O'B"))["data"];
            // Level 9 again samples the whole lot: FMQTY 20 gives a sample of 20.
            Assert.Equal(20m, (decimal)testItems.Single(r => (string)r["fqcitemnumber"] == p + "I")["fsampleqty"]);
            // Item I's tool list is filtered to its instrument group, so only T1 appears.
            Assert.Equal(new[] { p + "T1" }, testItems.Single(r => (string)r["fqcitemnumber"] == p + "I")["toollist"].Select(t => (string)t["fnumber"]));
            // Contains, not Equal: an item with no instrument group gets a list that includes the
            // ungrouped T2, and it may hold others.
            Assert.Contains(p + "T2", testItems.Single(r => (string)r["fqcitemnumber"] == p + "I2")["toollist"].Select(t => (string)t["fnumber"]));
            // The AQL list of type 7 is expected to have exactly 16 entries.
            Assert.Equal(16, HostHttp.Get(client, "STKAPPINSPECT/GetAQL?fType=7")["data"].Count());
        }

        /// <summary>QC order p+Q (number p+QN, type 2 from an out-stock apply) for 20 of material p+M lot L1 in organisation p.</summary>
        private static string Order()
        {
            var p = BarcodeRows.Prefix("STKAPPINSPECT");
            BarcodeRows.Operators(p);
            // This barcode is the one scanned and saved in the tests that start from Order().
            BarcodeRows.Barcode(p, p + "B", 5);
            // Lot L1 matches the FLOT of the QC order inserted next, so the barcode starts out
            // matching the order.
            TestDb.Run("UPDATE T_BD_BARCODERS SET FLOT='L1' WHERE FBARCODE=@p0", p + "B");
            // FDEPTID and FINSPECTID start empty. The submit test later checks that saving fills
            // them. FLAUTYPE '2' and the STK_OutStockApply source mark the order type.
            TestDb.Run("INSERT INTO T_BD_QM_CL (FINTERID,FBILLNO,FMATERIALID,FLOT,FMQTY,FLAUTYPE,FSRCFORMID,FCOMPANYID,FSTATUS,FQCSTATE,FQCRESULT,FDEPTID,FINSPECTID,C_YMD) VALUES (@p0,@p1,@p2,'L1',20,'2','STK_OutStockApply',@p3,0,'1','1','','',NOW())", p + "Q", p + "QN", p + "M", p);
            // Callers derive every key (p+"Q", p+"QN", p+"M", p+"B") from this returned prefix.
            return p;
        }

        [Fact]
        public void A_scanned_barcode_must_belong_to_the_orders_material_and_lot()
        {
            var p = Order();
            var client = ProgramHost.Client(p);
            Assert.True((bool)HostHttp.Get(client, "STKAPPINSPECT/TestBarcode?FINTERID=" + p + "Q&FBARCODE=" + p + "B&orgID=" + p)["data"]);
            // The material stays the same and only the lot changes. The mismatch message therefore
            // shows that the lot is part of the match.
            TestDb.Run("UPDATE T_BD_BARCODERS SET FLOT='L2' WHERE FBARCODE=@p0", p + "B");
            Assert.Contains("物料与检验物料不匹配", (string)HostHttp.Get(client, "STKAPPINSPECT/TestBarcode?FINTERID=" + p + "Q&FBARCODE=" + p + "B&orgID=" + p)["message"]);
            // With an unknown organisation, p+"X", the barcode or order is reported as not
            // existing.
            Assert.Contains("不存在", (string)HostHttp.Get(client, "STKAPPINSPECT/TestBarcode?FINTERID=" + p + "Q&FBARCODE=" + p + "B&orgID=" + p + "X")["message"]);
        }

        [Fact]
        public void Saved_test_values_are_judged_and_the_order_goes_to_the_inspector_listing_it()
        {
            var p = Order();
            // Two more orders go to the same company, dated one and two days back. With Order()'s
            // current one, that makes three to page through.
            TestDb.Run("INSERT INTO T_BD_QM_CL (FINTERID,FBILLNO,FLAUTYPE,FCOMPANYID,FSTATUS,FDEPTID,FINSPECTID,C_YMD) VALUES (@p0,@p0,'2',@p1,0,'','',NOW()-INTERVAL 1 DAY),(@p2,@p2,'2',@p1,0,'','',NOW()-INTERVAL 2 DAY)", p + "Q2", p, p + "Q3");
            var client = ProgramHost.Client(p);
            // BarNumber=1 makes each page hold one order, so page n is the nth order in list
            // order.
            Func<int, string> page = n => (string)HostHttp.Get(client, "STKAPPINSPECT/InStockInspectionList?fType=2&orgID=" + p + "&PageNumber=" + n + "&BarNumber=1")["data"].Single()["fbillno"];
            // Page 1 is the newest order (QN, dated now) and page 3 the oldest (Q3, two days
            // back). The list runs newest first.
            Assert.Equal(new[] { p + "QN", p + "Q3" }, new[] { page(1), page(3) });
            // This pre-existing item row is named in deletedItem below. Only two FNOTE rows remain
            // afterwards, which shows it was removed.
            TestDb.Run("INSERT INTO T_BD_QM_CL_ITEM (FINTERID,FDETAILID) VALUES (@p0,@p1)", p + "Q", p + "O'B");
            // The item has two test values: 15, inside [10~20], and 25, outside. Both arrive
            // marked "1" by the client.
            var item = new { FDETAILID = "", FQCITEMID = p + "I", FQCMETHOD = "2", FQCSTD = "[10~20]", FAC = 0, FRE = 1, FSAMPLEQTY = 2, FQCCOUNT = 1, FQCLEV = "9", FAQL = "1.0", FUNITID = "", FTOOLUNITID = "", FTOOLID = "", FGROUPID = "", FSTDATA = "", FQCRESULT = "1", FNOTE = "O'Brien",
                testValue = new[] { new { FBARCODE = p + "B", FQCVALUE = "15", FQCRESULT = "1" }, new { FBARCODE = p + "B", FQCVALUE = "25", FQCRESULT = "1" } } };
            // The same item is sent twice, so two item rows with two test values each must be
            // written.
            Assert.Equal("暂存成功", (string)HostHttp.Post(client, "STKAPPINSPECT/InspectionItemsSubmit", new { FINTERID = p + "Q", orgID = p, FSTATUS = "10", FFILENO = "O'B-1", deletedItem = new[] { new { FDETAILID = p + "O'B" } }, scarpNum = new object[0], repair = new[] { item, item } })["data"]);
            var order = TestDb.Run("SELECT FSYSQCRESULT,FINSPECTID,FDEPTID,FSTATUS,FFILENO FROM T_BD_QM_CL WHERE FINTERID=@p0", p + "Q").Rows[0];
            // FSYSQCRESULT comes out as "3". The inspector and department, empty after Order(),
            // are now p+"ZJY" and p+"D". FSTATUS 10 and the quoted FFILENO are stored as sent.
            Assert.Equal(("3", p + "ZJY", p + "D", 10, "O'B-1"), ((string)order[0], (string)order[1], (string)order[2], Convert.ToInt32(order[3]), (string)order[4]));
            // Sequence numbers restart for each item row. Each row gets "1-1" and "2-1" for its
            // two values, in the order they were sent.
            Assert.Equal(new[] { "1-1 15", "2-1 25", "1-1 15", "2-1 25" }, TestDb.Run("SELECT CONCAT(FQCSEQ,' ',FQCVALUE) FROM T_BD_QM_CL_ITEM_ITEMS WHERE FINTERID=@p0 ORDER BY FBODYID,FENTRYID", p + "Q").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
            Assert.Equal(new[] { "O'Brien", "O'Brien" }, TestDb.Run("SELECT FNOTE FROM T_BD_QM_CL_ITEM WHERE FINTERID=@p0", p + "Q").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
            // A submit with no items is refused with the empty-items message and writes nothing
            // further.
            Assert.Contains("项目明细为空", (string)HostHttp.Post(client, "STKAPPINSPECT/InspectionItemsSubmit", new { FINTERID = p + "Q", orgID = p, FSTATUS = "10", deletedItem = new object[0], scarpNum = new object[0], repair = new object[0] })["message"]);
        }

        [Fact]
        public void An_order_whose_id_number_organisation_and_barcode_hold_a_quote_is_found_read_and_saved()
        {
            var p = BarcodeRows.Prefix("STKAPPINSPECT");
            // o carries a quote and serves as the organisation, as the prefix of the order id and
            // bill number, and of one barcode.
            var o = p + "O'B";
            BarcodeRows.Operators(p);
            BarcodeRows.Barcode(p, o + "B", 5);
            BarcodeRows.Barcode(p, p + "B2", 5);
            // Staff p+"ZJY2" is tied to company o. The order below names p+"ZJY2" as its
            // inspector.
            TestDb.Run("INSERT INTO T_BD_OPERATORENTRY (FINTERID,FDETAILID,FSTAFFID,FCOMPANYID) VALUES (@p0,@p1,@p2,@p3)", p + "OPZJY", p + "ZJY2", p + "F", o);
            TestDb.Run("INSERT INTO T_BD_QM_CL (FINTERID,FBILLNO,FLAUTYPE,FCOMPANYID,FSTATUS,FDEPTID,FINSPECTID,FMQTY,C_YMD) VALUES (@p0,@p1,'2',@p2,0,'',@p3,20,NOW())", o + "Q", o + "QN", o, p + "ZJY2");
            var client = ProgramHost.Client(p);
            // The bill-number filter fNO holds a quote and must still match exactly one order.
            Assert.Equal(o + "QN", (string)HostHttp.Get(client, "STKAPPINSPECT/InStockInspectionList?fType=2&orgID=" + Uri.EscapeDataString(o) + "&fNO=" + Uri.EscapeDataString(o + "QN") + "&PageNumber=1&BarNumber=10")["data"].Single()["fbillno"]);
            var head = HostHttp.Get(client, "STKAPPINSPECT/InspectionItems?finterID=" + Uri.EscapeDataString(o + "Q") + "&orgID=" + Uri.EscapeDataString(o))["data"].Single();
            // fismodify comes back true for this order read by this user.
            Assert.Equal((o + "QN", true), ((string)head["fbillno"], (bool)head["fismodify"]));
            var item = new { FDETAILID = "", FQCMETHOD = "1", FQCSTD = "", FAC = 0, FRE = 1, FSAMPLEQTY = 1, FQCCOUNT = 1, FUNITID = "", FTOOLUNITID = "", testValue = new[] { new { FBARCODE = o + "B", FQCVALUE = "15", FQCRESULT = "1" } } };
            // scarpNum lists two barcodes, one with a quote. Both must get rows linked to the
            // order.
            Assert.Equal("暂存成功", (string)HostHttp.Post(client, "STKAPPINSPECT/InspectionItemsSubmit", new { FINTERID = o + "Q", orgID = o, FSTATUS = "10", deletedItem = new object[0], scarpNum = new[] { new { FBARCODE = o + "B", FSCRAPQTY = 0, FBADQTY = 0 }, new { FBARCODE = p + "B2", FSCRAPQTY = 0, FBADQTY = 0 } }, repair = new[] { item } })["data"]);
            var barcodes = TestDb.Run("SELECT B.FINSPECTID,Q.FQTY FROM T_BD_QM_CL_BARCODE Q JOIN T_BD_BARCODERS B ON B.FBARCODE=Q.FBARCODE WHERE Q.FINTERID=@p0", o + "Q").Rows.Cast<System.Data.DataRow>();
            // Both barcodes, each created with 5, are recorded with quantity 5 and have FINSPECTID
            // set to p+"E".
            Assert.Equal(new[] { (p + "E", 5m), (p + "E", 5m) }, barcodes.Select(r => ((string)r[0], Convert.ToDecimal(r[1]))));
        }

        [Fact]
        public void Each_item_row_is_judged_and_given_tools_on_its_own()
        {
            var p = Order();
            TestDb.Run("INSERT INTO SYS_BASEDATAGROUP (FINTERID,FNAME) VALUES (@p0,'calipers')", p + "G");
            TestDb.Run("INSERT INTO T_QM_INSPECTINSTRUMENT (FINTERID,FNUMBER,FNAME,FGROUPID) VALUES (@p0,@p0,'caliper',@p1),(@p2,@p2,'eye','')", p + "T1", p + "G", p + "T2");
            var client = ProgramHost.Client(p);
            // The client marks the value 15 as result "2", although 15 lies inside [10~20].
            var item = new { FDETAILID = "", FQCMETHOD = "1", FQCSTD = "[10~20]", FAC = 0, FRE = 1, FSAMPLEQTY = 1, FQCCOUNT = 1, FUNITID = "", FTOOLUNITID = "", testValue = new[] { new { FBARCODE = p + "B", FQCVALUE = "15", FQCRESULT = "2" } } };
            Assert.Equal("暂存成功", (string)HostHttp.Post(client, "STKAPPINSPECT/InspectionItemsSubmit", new { FINTERID = p + "Q", orgID = p, FSTATUS = "10", deletedItem = new object[0], scarpNum = new object[0], repair = new[] { item, item } })["data"]);
            // Each of the two item rows is judged on its own and stores "0", and the order head
            // stores "2".
            Assert.Equal(new[] { "0", "0" }, TestDb.Run("SELECT FSYSQCRESULT FROM T_BD_QM_CL_ITEM WHERE FINTERID=@p0 ORDER BY FENTRYID", p + "Q").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
            Assert.Equal("2", (string)TestDb.Run("SELECT FSYSQCRESULT FROM T_BD_QM_CL WHERE FINTERID=@p0", p + "Q").Rows[0][0]);
            // Only the first item row gets the instrument group p+"G", so the two rows must now
            // get different tool lists.
            TestDb.Run("UPDATE T_BD_QM_CL_ITEM SET FQCTOOLID=@p0 WHERE FINTERID=@p1 AND FENTRYID=1", p + "G", p + "Q");
            var items = HostHttp.Get(client, "STKAPPINSPECT/InspectionItems?finterID=" + p + "Q&orgID=" + p)["data"].Single()["body1"];
            // Row 0, filtered by group p+"G", lists only T1. Row 1 has no group and includes the
            // ungrouped T2.
            Assert.Equal(new[] { p + "T1" }, items[0]["toollist"].Select(t => (string)t["fnumber"]));
            Assert.Contains(p + "T2", items[1]["toollist"].Select(t => (string)t["fnumber"]));
        }

        [Fact]
        public void A_user_without_an_employee_cannot_list_orders()
        {
            var p = BarcodeRows.Prefix("STKAPPINSPECT");
            // BarcodeRows.Operators is never called for this prefix, so listing orders is refused
            // with the message about no bound employee.
            Assert.Contains("未绑定职员信息", (string)HostHttp.Get(ProgramHost.Client(p), "STKAPPINSPECT/InStockInspectionList?fType=2&orgID=" + p + "&PageNumber=1&BarNumber=10")["message"]);
        }

        [Fact]
        public void A_submitted_inspection_writes_its_entry_and_qc_order_and_sets_the_barcode_to_inspection()
        {
            var p = BarcodeRows.Prefix("STKAPPINSPECT");
            BarcodeRows.Barcode(p, p + "B", 5);
            // Stock on hand is 10 of p+"M" in store p+"S" with status KCZT01_SYS. That caps how
            // much can be sent to inspection.
            TestDb.Run("INSERT INTO T_STK_INVENTORY (FINTERID,FCOMPANYID,FSTOCKORGID,FMATERIALID,FSTOCKID,FSTOCKSTATUSID,FBASEUNITID,FQTY,FBASEUNITQTY,FKEEPERTYPEID,FKEEPERID,FOWNERTYPEID,FOWNERID) VALUES (@p0,@p1,@p1,@p2,@p3,'KCZT01_SYS',@p4,10,10,'ORG_Organizations',@p1,'ORG_Organizations',@p1)", p + "INV", p, p + "M", p + "S", p + "U");
            TestDb.Run("INSERT INTO T_BD_MATERIALCHECKITEM (FINTERID,FMATERIALID) VALUES (@p0,@p1)", p + "MC", p + "M");
            // Inside the SQL literal, a doubled quote stands for a single one, so the file name is
            // stored as O'Brien drawing.
            TestDb.Run("INSERT INTO T_BD_MCHECKTYPEFILE (FINTERID,FENTRYID,FNAME,FDESCRIPTION) VALUES (@p0,1,'O''Brien drawing','O''Brien')", p + "MC");
            var client = ProgramHost.Client(p);
            Func<decimal, JToken> submit = qty => HostHttp.Post(client, "STKAPPINSPECT/SubmitSTKAPPInspect", new { OrgId = p, DepId = p + "D", Reason = 1, BarcodeList = new[] { new {
                FBARCODE = p + "B", FID = p + "M", FMATERIALID = p + "M", FITEMNAME = "J13 material", FSTOCKID = p + "S", FUNITID = p + "U", FBASEUNITID = p + "U", FQTY = qty, FBASEQTY = qty,
                FSTOCKSTATUSID = "KCZT01_SYS", FKEEPERTYPEID = "ORG_Organizations", FKEEPERID = p, FOWNERTYPEID = "ORG_Organizations", FOWNERID = p } } });
            // Asking for 12 when 10 are on hand is refused. The single-row checks below show that
            // this refusal wrote no order.
            Assert.Contains("库存量不足", (string)submit(12)["message"]);
            Assert.True((bool)submit(5)["success"]);
            var entry = TestDb.Run("SELECT E.FQTY,E.FSTOCKID,H.FSTATUS FROM T_QM_STKAPPINSPECT H JOIN T_QM_STKAPPINSPECTENTRY E ON E.FINTERID=H.FINTERID WHERE H.FCOMPANYID=@p0", p).Rows.Cast<System.Data.DataRow>().Single();
            // The one entry keeps the quantity 5 and the store p+"S", and its head has status 40.
            Assert.Equal((5m, p + "S", 40), (Convert.ToDecimal(entry[0]), (string)entry[1], Convert.ToInt32(entry[2])));
            // One QC order is created for the 5 sent. It gets FLAUTYPE "3", not the "2" used by
            // Order().
            Assert.Equal((5m, "3"), TestDb.Run("SELECT FMQTY,FLAUTYPE FROM T_BD_QM_CL WHERE FCOMPANYID=@p0", p).Rows.Cast<System.Data.DataRow>().Select(r => (Convert.ToDecimal(r[0]), Convert.ToString(r[1]))).Single());
            // After submitting, the barcode's stock status moves from KCZT01_SYS to KCZT03_SYS.
            Assert.Equal("KCZT03_SYS", (string)TestDb.Run("SELECT FSTOCKSTATUSID FROM T_BD_BARCODERS WHERE FBARCODE=@p0", p + "B").Rows[0][0]);
            // The material's check file is copied under the new QC order's id, quote intact.
            Assert.Equal("O'Brien drawing", (string)TestDb.Run("SELECT F.FNAME FROM T_BD_MCHECKTYPEFILE F JOIN T_BD_QM_CL Q ON Q.FINTERID=F.FINTERID WHERE Q.FCOMPANYID=@p0", p).Rows[0][0]);
        }
    }
}

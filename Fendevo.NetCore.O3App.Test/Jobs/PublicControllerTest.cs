/*
 * Tests Public/OpenWin, which opens the lookup bound to a field of a form. The constructor seeds
 * form J9PU_FORM with two lookup fields, form J9PU_LOOKUP whose SQL lists stations, and two
 * stations. Every J9PU row is deleted before it is inserted, because the constructor runs before
 * each test.
 */
using System.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class PublicControllerTest
    {
        private const string User = "J9PUUSER";

        public PublicControllerTest()
        {
            TestDb.User(User);
            TestDb.Run("DELETE FROM SYS_BILLTEMPLATE WHERE FINTERID LIKE 'J9PU%'");
            TestDb.Run("INSERT INTO SYS_BILLTEMPLATE (FINTERID,FNUMBER) VALUES ('J9PUF','J9PU_FORM'),('J9PUL','J9PU_LOOKUP')");
            TestDb.Run("DELETE FROM SYS_BILLTEMPLATEENTRY WHERE FINTERID LIKE 'J9PU%'");
            // The lookup's SQL keeps to the J9PU stations, and FORDERKEY sorts them by number
            // descending, which is why J9PU02 comes before J9PU01.
            TestDb.Run("INSERT INTO SYS_BILLTEMPLATEENTRY (FINTERID,FDETAILID,FSTYPE,FSQL,FORDERKEY) VALUES ('J9PUL','J9PULD',2,'SELECT FINTERID,FNUMBER,FNAME FROM T_BD_ESOPSTATION WHERE FINTERID LIKE ''J9PU%''','FNUMBER DESC')");
            TestDb.Run("DELETE FROM SYS_BILLTEMPLATEENTRY2 WHERE FINTERID LIKE 'J9PU%'");
            // FSTATIONNUMBER opens J9PU_LOOKUP and, through its FWINSETVAR pairs, sets FSTATIONID
            // and FSTATIONNUMBER from the picked row. FLOSTNUMBER points at J9PU_NOFORM, which has
            // no template row.
            TestDb.Run(@"INSERT INTO SYS_BILLTEMPLATEENTRY2 (FINTERID,FBODYID,FHEADCAPTION,FFIELDNAMEAS,FISVISIBLE,FSHOWINDEX,FLOOKUPCTLTYPE,FLOOKUPCLASSID,FWINSETVAR) VALUES
                ('J9PUF','J9PUFD','Station','FSTATIONNUMBER',1,1,3,'J9PU_LOOKUP','FSTATIONID=FINTERID;FSTATIONNUMBER=FNUMBER'),
                ('J9PUF','J9PUFD','Lost','FLOSTNUMBER',1,2,3,'J9PU_NOFORM','FLOSTNUMBER=FNUMBER'),
                ('J9PUL','J9PULD','Code','FNUMBER',1,1,0,NULL,NULL),('J9PUL','J9PULD','Name','FNAME',1,2,0,NULL,NULL),('J9PUL','J9PULD','Id','FINTERID',0,3,0,NULL,NULL)");
            TestDb.Run("DELETE FROM T_BD_ESOPSTATION WHERE FINTERID LIKE 'J9PU%'");
            TestDb.Run("INSERT INTO T_BD_ESOPSTATION (FINTERID,FNUMBER,FNAME) VALUES ('J9PUS1','J9PU01','one'),('J9PUS2','J9PU02','two')");
        }

        [Fact]
        public void A_lookup_field_opens_its_form_with_mappings_rows_and_the_values_to_set()
        {
            var client = ProgramHost.Client(User);
            var all = HostHttp.Post(client, "Public/OpenWin", new { PrgKey = "J9PU_FORM", openWinNumber = "FSTATIONNUMBER", filterValue = "" })["data"];
            // Only the two visible lookup columns are mapped, in FSHOWINDEX order; the hidden Id
            // column is left out.
            Assert.Equal(new[] { "code", "name" }, all["mappingrelation"].Select(m => ((Newtonsoft.Json.Linq.JObject)m).Properties().Single().Name));
            Assert.Equal(new[] { "J9PU02", "J9PU01" }, all["table"].Select(r => (string)r["fnumber"]));
            Assert.Equal(new[] { "FSTATIONID=FINTERID", "FSTATIONNUMBER=FNUMBER" }, all["setvalue"].Select(s => (string)s["billobject"] + "=" + (string)s["tableobject"]));

            // filterValue J9PU01 narrows the rows to station J9PUS1.
            var filtered = HostHttp.Post(client, "Public/OpenWin", new { PrgKey = "J9PU_FORM", openWinNumber = "FSTATIONNUMBER", filterValue = "J9PU01" })["data"];
            Assert.Equal(new[] { "J9PUS1" }, filtered["table"].Select(r => (string)r["finterid"]));
        }

        [Fact]
        public void An_unknown_field_or_form_is_refused()
        {
            var client = ProgramHost.Client(User);
            // A field with no lookup row and a field whose lookup form has no template are both
            // refused through message.
            Assert.Equal("开窗参数不存在", (string)HostHttp.Post(client, "Public/OpenWin", new { PrgKey = "J9PU_FORM", openWinNumber = "FNONE" })["message"]);
            Assert.Equal("表单J9PU_NOFORM不存在", (string)HostHttp.Post(client, "Public/OpenWin", new { PrgKey = "J9PU_FORM", openWinNumber = "FLOSTNUMBER" })["message"]);
        }
    }
}

/*
 * Seeds prefixed rows for the WMS document job tests and calls the running program as the prefix's
 * user. A test takes a fresh prefix, seeds material, stocks, barcode and inventory with Barcode
 * (and DatedBox or Flow when needed), builds bodies with Scan and Request, and posts them. It then
 * reads the result back with Stock and State. Keys are the prefix plus a fixed suffix (M, U, S1,
 * S2, B, BOX, I), and the organisation, owner and keeper are the prefix itself, so tests never
 * share rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>
    /// Rows the WMS document jobs read (stock flow, material, stocks, barcode, stock) under one
    /// prefix per test, and calls on the started program. The organisation is the prefix itself.
    /// </summary>
    internal static class WmsRows
    {
        /// <summary>A new prefix, which is also the login user the calls of this test sign in as.</summary>
        public static string Prefix(string controller)
        {
            // Takes up to six leading characters of the controller name plus six hex digits of a
            // new GUID. For example, "WIPInventory" gives J12WIPInv followed by six hex digits, so
            // a prefix is at most fifteen characters.
            var p = "J12" + controller.Substring(0, Math.Min(6, controller.Length)) + Guid.NewGuid().ToString("N").Substring(0, 6);
            TestDb.User(p);
            return p;
        }

        /// <summary>The stock flow without source for the transaction type (one for all these tests), synchronised to the ERP at once.</summary>
        public static void Flow(string p, string tranType)
        {
            // Both inserts run only when no row with that FINTERID exists, and the key depends on
            // the transaction type alone. Each flow is therefore created once and then shared by
            // every test of that type; repeat calls change nothing.
            TestDb.Run("INSERT INTO T_BOS_SELBILL (UID,FINTERID,FNAME,FNUMBER,FSOURCETRANTYPE,FDESTTRANTYPE,FSTATUS,FISUSE,FDELETED,FDEFAULT,FCANSYNERP,FCHECKERPSTOCK,FCOMPANYID) SELECT @p0,@p0,@p1,@p0,'',@p1,40,1,0,1,1,1,'' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILL WHERE FINTERID=@p0)", "J12FLOW" + tranType.ToUpper(), tranType);
            TestDb.Run("INSERT INTO T_BOS_SELBILLENTRY (UID,FINTERID,FSOURCEID,FDESTID,FDEFAULT) SELECT @p0,@p0,'',@p1,1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BOS_SELBILLENTRY WHERE FINTERID=@p0)", "J12FLOW" + tranType.ToUpper(), "J12BT" + tranType.ToUpper());
        }

        /// <summary>Box p+BOX (material p+M, no expiry date) holding barcode p+B2 of material p+M2 (spec SPEC2, 10-day shelf life, made 2031-01-01, in stock with status KCZT01_SYS).</summary>
        public static void DatedBox(string p)
        {
            TestDb.Run("INSERT INTO T_BD_STOCKSTATUS (UID,FINTERID,FNUMBER,FNAME,FTYPE,FAVAILABLE) SELECT @p0,@p0,@p0,'available','KCZTLX01_SYS',1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BD_STOCKSTATUS WHERE FNUMBER=@p0)", "KCZT01_SYS");
            TestDb.Run("INSERT INTO T_BD_MATERIAL (FINTERID,FNUMBER,FNAME,FSPECIFICATION,FSTOREUNITID,FBASEUNITID,FISKFPERIOD,FKFPERIOD,FKFUNIT,FSTATUS,FDELETED,FCOMPANYID) VALUES (@p0,@p0,'J12 dated','SPEC2',@p1,@p1,1,10,0,40,0,@p2)", p + "M2", p + "U", p);
            // Two rows share one column list: p+B2 is the boxed barcode (FINBOX 1) of p+M2 with
            // status KCZT01_SYS and FKFDATE set, and p+BOX is the box itself (FISBOX 1) of p+M.
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FQTY,FBASEQTY,FSTOCKSTATUS,FUNITID,FBASEUNITID,FCOMPANYID,FSTOCKID,FSTOCKSTATUSID,FKFDATE,FOWNERTYPEID,FOWNERID,FKEEPERTYPEID,FKEEPERID) VALUES (@p0,@p1,0,2,1,0,5,5,1,@p2,@p2,@p3,@p4,'KCZT01_SYS','2031-01-01','ORG_Organizations',@p3,'ORG_Organizations',@p3),(@p5,@p6,0,3,0,1,5,5,1,@p2,@p2,@p3,@p4,'','','ORG_Organizations',@p3,'ORG_Organizations',@p3)", p + "B2", p + "M2", p + "U", p, p + "S1", p + "BOX", p + "M");
            // The box row is then given a NULL FKFDATE, so only the inner barcode carries a date.
            TestDb.Run("UPDATE T_BD_BARCODERS SET FKFDATE=NULL WHERE FBARCODE=@p0", p + "BOX");
            // The box contents are XML naming p+B2 with quantity 5, the same as that barcode's
            // FQTY.
            TestDb.Run("INSERT INTO T_BD_BARCODERS4 (UID,FBARCODE,FBOXINFO) VALUES (@p0,@p0,@p1)", p + "BOX", "<BARCODE><DATA FBARCODE=\"" + p + "B2\" FQTY=\"5\"/></BARCODE>");
        }

        /// <summary>Material p+M (unit p+U, made in house), stocks p+S1 and p+S2, and barcode p+B with its stock state and the quantity in stock.</summary>
        public static void Barcode(string p, int stockStatus, decimal inStock, decimal qty = 5)
        {
            TestDb.Run("INSERT INTO T_BD_MATERIAL (FINTERID,FNUMBER,FNAME,FSTOREUNITID,FBASEUNITID,FISBATCHMANAGE,FISKFPERIOD,FISSECUNIT,FSTATUS,FDELETED,FERPCLSID,FSUITE,FCOMPANYID) VALUES (@p0,@p0,'J12 material',@p1,@p1,0,0,0,40,0,2,0,@p2)", p + "M", p + "U", p);
            TestDb.Run("INSERT INTO T_BD_STOCK (UID,FINTERID,FNUMBER,FNAME,FISOPENLOCATION,FISVIRTUAL,FCOMPANYID,FDELETED,FSTOCKSTATUSTYPE,FDEFSTOCKSTATUSID,FDEFRECEIVESTATUSID) VALUES (@p0,@p0,@p0,'J12 stock',0,0,@p1,0,'KCZTLX01_SYS','KCZT01_SYS','KCZT01_SYS'),(@p2,@p2,@p2,'J12 stock',0,0,@p1,0,'KCZTLX01_SYS','KCZT01_SYS','KCZT01_SYS')", p + "S1", p, p + "S2");
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FQTY,FBASEQTY,FBARCODESTATUS,FSTOCKSTATUS,FUNITID,FBASEUNITID,FCOMPANYID,FSTOCKID,FSTOCKLOCID,FSTOCKSTATUSID,FOWNERTYPEID,FOWNERID,FKEEPERTYPEID,FKEEPERID) VALUES (@p0,@p1,0,2,0,0,@p2,@p2,1,@p3,@p4,@p4,@p5,@p6,'','KCZT01_SYS','ORG_Organizations',@p5,'ORG_Organizations',@p5)", p + "B", p + "M", qty, stockStatus, p + "U", p, p + "S1");
            // An inStock of zero or less writes no inventory row, so Stock then reports 0 for
            // p+S1.
            if (inStock > 0)
            {
                TestDb.Run("INSERT INTO T_STK_INVENTORY (UID,FINTERID,FMATERIALID,FSTOCKID,FSTOCKLOCID,FLOT,FAUXPROPID,FBASEUNITID,FSTOCKUNITID,FSECUNITID,FQTY,FBASEUNITQTY,FSECUNITQTY,FKEEPERTYPEID,FKEEPERID,FOWNERTYPEID,FOWNERID,FSTOCKSTATUSID,FCOMPANYID,FSTOCKORGID,FISVIRTUAL) VALUES (@p0,@p0,@p1,@p2,'','','',@p3,@p3,'',@p4,@p4,0,'ORG_Organizations',@p5,'ORG_Organizations',@p5,'KCZT01_SYS',@p5,@p5,0)", p + "I", p + "M", p + "S1", p + "U", inStock, p);
            }
        }

        /// <summary>The barcode p+B as the handheld sends it, in stock p+S1 (or the given stock).</summary>
        public static Dictionary<string, object> Scan(string p, string stock = null, decimal qty = 5)
        {
            // A stock argument replaces p+S1 to send the barcode from another stock, for example
            // p+S2. FSRCINFO is an empty anonymous object, so it serialises as an empty JSON
            // object.
            return new Dictionary<string, object>
            {
                ["FBARCODE"] = p + "B", ["FMATERIALID"] = p + "M", ["FITEMNUMBER"] = p + "M", ["FQTY"] = qty, ["FBASEQTY"] = qty,
                ["FUNITID"] = p + "U", ["FBASEUNITID"] = p + "U", ["FSTOCKID"] = stock ?? p + "S1", ["FSTOCKLOCID"] = "", ["FSTOCKSTATUSID"] = "KCZT01_SYS",
                ["FKEEPERTYPEID"] = "ORG_Organizations", ["FKEEPERID"] = p, ["FOWNERTYPEID"] = "ORG_Organizations", ["FOWNERID"] = p,
                ["FSRCFORMID"] = "", ["FSRCBILLNO"] = "", ["FDEPTID"] = p + "D", ["FCUSTID"] = p + "C", ["FLOT"] = "", ["FAUXPROPID"] = "", ["FSRCINFO"] = new { }
            };
        }

        public static object Request(string p, params Dictionary<string, object>[] scans)
        {
            return new { orgID = p, InOrgID = p, FDate = "2031-03-04", barcodeList = scans };
        }

        public static decimal Stock(string p, string stock)
        {
            // stock is a suffix such as S1. SUM over no rows gives DBNull, which is returned as 0.
            var t = TestDb.Run("SELECT SUM(FBASEUNITQTY) FROM T_STK_INVENTORY WHERE FMATERIALID=@p0 AND FSTOCKID=@p1", p + "M", p + stock);
            return t.Rows[0][0] is DBNull ? 0 : Convert.ToDecimal(t.Rows[0][0]);
        }

        public static int State(string p)
        {
            // Reads FSTOCKSTATUS of p+B. Rows[0] throws when the barcode is missing, so Barcode
            // must run first.
            return Convert.ToInt32(TestDb.Run("SELECT FSTOCKSTATUS FROM T_BD_BARCODERS WHERE FBARCODE=@p0", p + "B").Rows[0][0]);
        }

        public static JToken Post(string p, string url, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // Blocks on the task results and parses the body whatever the HTTP status, so error
            // replies are read as well. Each call takes a client signed in as p.
            return Lower(JToken.Parse(ProgramHost.Client(p).PostAsync(url, content).Result.Content.ReadAsStringAsync().Result));
        }

        public static JToken Get(string p, string url)
        {
            return Lower(JToken.Parse(ProgramHost.Client(p).GetStringAsync(url).Result));
        }

        private static JToken Lower(JToken token)
        {
            switch (token)
            {
                case JObject o:
                    // Names are lower-cased recursively and values are left alone, so
                    // {"Data":{"FQty":5}} becomes {"data":{"fqty":5}}. Tests can then index
                    // lower-case keys whatever casing the server uses. Two names that differ only
                    // by case would make the JObject constructor throw.
                    return new JObject(o.Properties().Select(x => new JProperty(x.Name.ToLowerInvariant(), Lower(x.Value))));
                case JArray a:
                    return new JArray(a.Select(Lower));
                default:
                    return token;
            }
        }
    }
}

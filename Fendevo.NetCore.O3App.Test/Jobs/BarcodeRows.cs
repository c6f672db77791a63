using System;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>
    /// Rows for the Barcode, PickInventory, CallMaterial and STKAPPINSPECT tests, under one prefix per
    /// test: the prefix is the login user, its organisation and the start of every key.
    /// </summary>
    internal static class BarcodeRows
    {
        public static string Prefix(string controller)
        {
            var p = "J13" + controller.Substring(0, Math.Min(5, controller.Length)) + Guid.NewGuid().ToString("N").Substring(0, 8);
            TestDb.User(p, p + "E");
            return p;
        }

        /// <summary>The user's employee p+E, staff p+F and its warehouse keeper (WHY) p+WHY and inspector (ZJY) p+ZJY in organisation p.</summary>
        public static void Operators(string p)
        {
            TestDb.Run("UPDATE SYS_LOGINUSER SET PATYPE='1' WHERE USER_ID=@p0", p);
            TestDb.Run("INSERT INTO T_HR_EMPINFO (FINTERID,FSTAFFID,FNUMBER,FSALDEPTID,FCOMPANYID) VALUES (@p0,@p1,@p0,@p2,@p3)", p + "E", p + "F", p + "D", p);
            TestDb.Run("INSERT INTO T_BD_STAFF (FINTERID,FEMPINFOID) VALUES (@p0,@p1)", p + "F", p + "E");
            foreach (var type in new[] { "WHY", "ZJY" })
            {
                TestDb.Run("INSERT INTO T_BD_OPERATOR (FINTERID,FOPERATORTYPE) VALUES (@p0,@p1)", p + "OP" + type, type);
                TestDb.Run("INSERT INTO T_BD_OPERATORENTRY (FINTERID,FDETAILID,FSTAFFID,FCOMPANYID) VALUES (@p0,@p1,@p2,@p3)", p + "OP" + type, p + type, p + "F", p);
            }
        }

        /// <summary>Material p+M with unit p+U, stock p+S, and an in-stock loose barcode of that material.</summary>
        public static void Barcode(string p, string barcode, decimal qty)
        {
            TestDb.Run("INSERT INTO T_BD_MATERIAL (FINTERID,FNUMBER,FNAME,FSTOREUNITID,FBASEUNITID) SELECT @p0,@p0,'J13 material',@p1,@p1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BD_MATERIAL WHERE FINTERID=@p0)", p + "M", p + "U");
            TestDb.Run("INSERT INTO T_BD_UNIT (FINTERID,FNUMBER,FNAME) SELECT @p0,@p0,'pcs' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BD_UNIT WHERE FINTERID=@p0)", p + "U");
            TestDb.Run("INSERT INTO T_BD_STOCK (FINTERID,FNUMBER,FNAME,FISOPENLOCATION,FCOMPANYID) SELECT @p0,@p0,'J13 stock',0,@p1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM T_BD_STOCK WHERE FINTERID=@p0)", p + "S", p);
            TestDb.Run("INSERT INTO T_BD_BARCODERS (FBARCODE,FMATERIALID,FDELETED,FBARTYPE,FINBOX,FISBOX,FISMIX,FQTY,FBASEQTY,FSTOCKSTATUS,FUNITID,FBASEUNITID,FCOMPANYID,FSTOCKID,FSTOCKSTATUSID,FKEEPERTYPEID,FKEEPERID,FOWNERTYPEID,FOWNERID) VALUES (@p0,@p1,0,2,0,0,0,@p2,@p2,1,@p3,@p3,@p4,@p5,'KCZT01_SYS','ORG_Organizations',@p4,'ORG_Organizations',@p4)", barcode, p + "M", qty, p + "U", p, p + "S");
        }

        public static decimal Qty(string barcode)
        {
            return Convert.ToDecimal(TestDb.Run("SELECT FQTY FROM T_BD_BARCODERS WHERE FBARCODE=@p0", barcode).Rows[0][0]);
        }
    }
}

/*
 * Static helpers for building pick-material entries from scanned barcodes: copying a source
 * barcode's ownership and location fields onto a box barcode, matching barcodes,
 * source-and-department groups and head keys, finding a head's barcode list, and generating an
 * INSERT for one pick entry. The caller owns the running entry counter, passed by ref so
 * consecutive rows get increasing FENTRYID values, and owns the SQL list, which is only filled
 * here and executed elsewhere. String values are escaped through MySqlHelper.EscapeString before
 * being placed inside quotes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared.Utils;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary> 
    /// 服务层 
    /// </summary> 
    public partial class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
        /// <summary>
        /// 将原条码信息复制到新条码，并标记为箱码
        /// </summary>
        private static void CopyBarCodeInfo(BarCodeMsg<BD_BARCODERS2> target, BarCodeMsg<BD_BARCODERS2> barCodeMsg)
        {
            // An existing FSRCINFO instance is kept; one is created only when missing, so later
            // code can read it without a null check.
            if (target.FSRCINFO == null)
            {
                target.FSRCINFO = new BD_BARCODERS2();
            }
            target.FISBOX = 1;
            // Only identity, party and location fields are copied; the target keeps its own
            // FBARCODE, quantities and dates.
            target.FID = barCodeMsg.FID;
            target.FPRODUCTID = barCodeMsg.FPRODUCTID;
            target.FPRODUCTNO = barCodeMsg.FPRODUCTNO;
            target.FSUPPLYID = barCodeMsg.FSUPPLYID;
            target.FDEPTID = barCodeMsg.FDEPTID;
            target.FCUSTID = barCodeMsg.FCUSTID;
            target.FSTOCKID = barCodeMsg.FSTOCKID;
            target.FSTOCKLOCID = barCodeMsg.FSTOCKLOCID;
            target.FSTOCKSTATUSID = barCodeMsg.FSTOCKSTATUSID;
        }

        private static bool IsSameBarCode(BarCodeMsg<BD_BARCODERS2> o, BarCodeMsg<BD_BARCODERS2> barCodeMsg)
        {
            // String equality with == is ordinal and case-sensitive, and two null barcodes count
            // as equal.
            return o.FBARCODE == barCodeMsg.FBARCODE;
        }

        private static void SetBarCode(BarCodeMsg<BD_BARCODERS2> p, string newBarCode)
        {
            p.FBARCODE = newBarCode;
        }

        /// <summary>
        /// 条码是否属于按来源单据和部门分组的组
        /// </summary>
        private static bool IsInGroup(BarCodeMsg<BD_BARCODERS2> g, string srcFormId, string deptId)
        {
            // Both values must match exactly; a null source form or department matches only a null
            // argument.
            return g.FSRCFORMID == srcFormId && g.FDEPTID == deptId;
        }

        private static bool IsHeadEntry(KeyValuePair<string, List<BarCodeMsg<BD_BARCODERS2>>> p, KeyValuePair<string, HEAD> head)
        {
            // Ordinal, case-sensitive key comparison; dictionary keys are never null, so Equals
            // cannot throw here.
            return p.Key.Equals(head.Key);
        }

        /// <summary>
        /// 取表头对应的条码清单，没有时返回空集合
        /// </summary>
        private static List<BarCodeMsg<BD_BARCODERS2>> FindHeadEntries(Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> entry2Dictionary, KeyValuePair<string, HEAD> head)
        {
            // Keys are compared with ordinal Equals while scanning entries in order, so the first
            // equal key's list is returned.
            if (entry2Dictionary.Any(o => o.Key.Equals(head.Key)))
            {
                return entry2Dictionary.First(o => o.Key.Equals(head.Key)).Value;
            }
            // The fresh list is not stored in the dictionary, so items added to it by the caller
            // are not kept there.
            return new List<BarCodeMsg<BD_BARCODERS2>>();
        }

        /// <summary>
        /// 生成领料明细插入语句并加入待执行集合，返回明细ID
        /// </summary>
        private static string AddPickMtrlEntrySql(BarCodeMsg<BD_BARCODERS2> o, KeyValuePair<string, HEAD> head, ref int entryID, List<string> exeSqlStrList)
        {
            // This ID is returned so the caller can link related rows to this entry; the UID
            // column gets a separate GUID.
            string materialDetailId = Guid.NewGuid().ToString();
            // A date column and its value are added together only when the value parses as a date,
            // so both lists stay the same length: with neither date valid there are 25 columns and
            // 25 values, with both valid 27 of each.
            bool hasKfDate = CheckDateTime.IsDate(o.FKFDATE.ToStringEx());
            bool hasUsefulDate = CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx());

            // FQTY fills both FACTUALQTY and FAPPQTY, and FDEPTID goes into FWORKSHOPID. The
            // counter is post-incremented, so with entryID 1 this row gets FENTRYID 1 and the
            // caller's counter becomes 2.
            string sqlStr = "INSERT INTO T_SP_PICKMTRLENTRY(\r\n"
                + "         UID\r\n"
                + "        ,FINTERID\r\n"
                + "        ,FENTRYID\r\n"
                + "        ,FDETAILID\r\n"
                + "        ,FPRODUCTID\r\n"
                + "        ,FPRODUCTNO\r\n"
                + "        ,FKEEPERTYPEID\r\n"
                + "        ,FKEEPERID\r\n"
                + "        ,FOWNERTYPEID\r\n"
                + "        ,FOWNERID\r\n"
                + "        ,FMATERIALID\r\n"
                + "        ,FLOT\r\n"
                + "        ,FAUXPROPID\r\n"
                + "        ,FSTOCKID\r\n"
                + "        ,FSTOCKLOCID\r\n"
                + "        ,FUNITID\r\n"
                + "        ,FBASEUNITID\r\n"
                + "        ,FSECUNITID\r\n"
                + "        ,FACTUALQTY\r\n"
                + "        ,FAPPQTY\r\n"
                + "        ,FBASEUNITQTY\r\n"
                + "        ,FSECUNITQTY\r\n"
                + "        ,FSUPPLYID\r\n"
                + "        ,FWORKSHOPID\r\n"
                + "        ,FSTOCKSTATUSID\r\n"
                + (hasKfDate ? "   ,FKFDATE\r\n" : "")
                + (hasUsefulDate ? "   ,FUSEFULDATE\r\n" : "")
                + "         )\r\nVALUES(\r\n"
                + "      '" + Guid.NewGuid().ToString() + "',\r\n"
                + "      '" + SqlValue(head.Key) + "',\r\n"
                + "      " + (entryID++).ToString() + ",\r\n"
                + "      '" + materialDetailId + "',\r\n"
                + "      '" + SqlValue(o.FPRODUCTID) + "',\r\n"
                + "      '" + SqlValue(o.FPRODUCTNO) + "',\r\n"
                + "      '" + SqlValue(o.FKEEPERTYPEID) + "',\r\n"
                + "      '" + SqlValue(o.FKEEPERID) + "',\r\n"
                + "      '" + SqlValue(o.FOWNERTYPEID) + "',\r\n"
                + "      '" + SqlValue(o.FOWNERID) + "',\r\n"
                + "      '" + SqlValue(o.FMATERIALID) + "',\r\n"
                + "      '" + SqlValue(o.FLOT) + "',\r\n"
                + "      '" + SqlValue(o.FAUXPROPID) + "',\r\n"
                + "      '" + SqlValue(o.FSTOCKID) + "',\r\n"
                + "      '" + SqlValue(o.FSTOCKLOCID) + "',\r\n"
                + "      '" + SqlValue(o.FUNITID) + "',\r\n"
                + "      '" + SqlValue(o.FBASEUNITID) + "',\r\n"
                + "      '" + SqlValue(o.FSECUNITID) + "',\r\n"
                + "      " + o.FQTY.ToString() + ",\r\n"
                + "      " + o.FQTY.ToString() + ",\r\n"
                + "      " + o.FBASEQTY.ToString() + ",\r\n"
                + "      " + o.FSECUNITQTY.ToString() + ",\r\n"
                + "      '" + SqlValue(o.FSUPPLYID) + "',\r\n"
                + "      '" + SqlValue(o.FDEPTID) + "',\r\n"
                + "      '" + SqlValue(o.FSTOCKSTATUSID) + "'\r\n"
                + (hasKfDate ? ", '" + o.FKFDATE + "'\r\n" : "")
                + (hasUsefulDate ? ", '" + o.FUSEFULDATE + "'\r\n" : "")
                + "       );\r\n";
            // The statement is only queued; nothing reaches the database until the caller runs the
            // list.
            exeSqlStrList.Add(sqlStr);
            return materialDetailId;
        }

        private static string SqlValue(string value)
        {
            // Null is passed through unchanged, and string concatenation renders it as empty, so a
            // null field is written as '' rather than SQL NULL.
            return value == null ? null : MySqlHelper.EscapeString(value);
        }
    }
}

/*
 * Turns the bills assembled by the in-stock submit into SQL text. For each header key it writes
 * one T_SP_INSTOCKENTRY row per totalled stock line and one T_SP_INSTOCKENTRY1 row per individual
 * barcode, linking each barcode row to its total through FBODYID. It also gathers a status record
 * for every barcode and box code it writes, and appends the CheckBill.UpdateBarStatus statements
 * for them. Nothing is executed here: the caller adds the returned statements to its transaction,
 * and a null return with errMessage set signals failure.
 */
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 简单生产入库服务实现
    /// </summary>
    public partial class SimpleProductionService : ServiceBase<Domain.Interface.BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {        
      
        #region 新增简单生产入库单分录/SaveSimpleProductionInstock(dicHead, barCodeDic, dicEntry2)
        /// <summary>
        /// 新增简单生产入库单
        /// </summary>
        /// <param name="dicHead">主体数据DIC[FINTERID, Model]</param>
        /// <param name="barCodeDic">分录数据DIC[FINTERID, SubList]</param>
        /// <param name="dicEntry2">物料明细数据DIC[FINTERID, SubList]</param>
        /// <returns>单据ID</returns>
        public string[] SaveSimpleProductionInstock(Dictionary<string, HEAD> dicHead, Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> barCodeDic, Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry2, out string errMessage)
        {            
            //定义条目ID顺序
            int entryID = 1;
            errMessage = string.Empty;
            // entryID is declared once for the whole call and never reset, so numbering runs on
            // across both tables and all headers; for example, two total rows then three barcode
            // rows get 1, 2, then 3, 4, 5.
            string strSQL = string.Empty;
            List<string> exeSqlList = new List<string>();
            // Keyed by barcode text; the first row that reaches a barcode decides its stock,
            // location, box flag and status.
            Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();
            try
            {
                foreach (KeyValuePair<string, HEAD> sub in dicHead)
                {
                    #region 分录明细拼接SQL(2)

                    // Totals must be written before the barcode rows of the same header, because
                    // this loop is what sets FBODYID on the matching barcode rows.
                    if (barCodeDic.Any(o => o.Key.Equals(sub.Key)))
                    {
                        barCodeDic.First(o => o.Key.Equals(sub.Key)).Value.ForEach(o => {

                            #region 生成物料明细表主键
                            // This id becomes FDETAILID of the total row and FBODYID of every
                            // barcode row it covers.
                            string materialDetailId = Guid.NewGuid().ToString();
                            #endregion

                            #region 分录行内容SQL拼写
                            // FKFDATE and FUSEFULDATE are added to both the column list and the
                            // value list under the same IsDate test, so the two lists stay the
                            // same length; a missing or unparsable date leaves the column out.
                            // FMUSTQTY and FREALQTY both take FQTY, and both base quantity columns
                            // take FBASEQTY.
                            strSQL = @"INSERT INTO T_SP_INSTOCKENTRY(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FPRODUCTID
        ,FPRODUCTNO
        ,FKEEPERTYPEID
        ,FKEEPERID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FMATERIALID
        ,FLOT
        ,FAUXPROPID
        ,FWORKSHOPID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FUNITID
        ,FBASEUNITID
        ,FSECUNITID
        ,FMUSTQTY
        ,FREALQTY
        ,FBASEREALQTY
        ,FBASEMUSTQTY
        ,FSECUNITQTY
        ,FSTOCKSTATUSID
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? @"   ,FKFDATE
" : "") + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? @"   ,FUSEFULDATE
" : "") + @"         )
VALUES(
      '" + Guid.NewGuid().ToString() + @"',
      '" + EscapeSqlValue(sub.Key) + @"',
      " + entryID++ + @",
      '" + materialDetailId + @"',
      '" + EscapeSqlValue(o.FSRCID) + @"',
      '" + EscapeSqlValue(o.FID) + @"',
      '" + EscapeSqlValue(o.FKEEPERTYPEID) + @"',
      '" + EscapeSqlValue(o.FKEEPERID) + @"',
      '" + EscapeSqlValue(o.FOWNERTYPEID) + @"',
      '" + EscapeSqlValue(o.FOWNERID) + @"',
      '" + EscapeSqlValue(o.FMATERIALID) + @"',
      '" + EscapeSqlValue(o.FLOT) + @"',
      '" + EscapeSqlValue(o.FAUXPROPID) + @"',
      '" + EscapeSqlValue(o.FDEPTID) + @"',
      '" + EscapeSqlValue(o.FSTOCKID) + @"',
      '" + EscapeSqlValue(o.FSTOCKLOCID) + @"',
      '" + EscapeSqlValue(o.FUNITID) + @"',
      '" + EscapeSqlValue(o.FBASEUNITID) + @"',
      '" + EscapeSqlValue(o.FSECUNITID) + @"',
      " + o.FQTY + @",
      " + o.FQTY + @",
      " + o.FBASEQTY + @",
      " + o.FBASEQTY + @",
      " + o.FSECUNITQTY + @",
      '" + EscapeSqlValue(o.FSTOCKSTATUSID) + @"'
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? @", '" + EscapeSqlValue(o.FKFDATE) + @"'
" : "") + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? @", '" + EscapeSqlValue(o.FUSEFULDATE) + @"'
" : "") + @"       );
";
                            exeSqlList.Add(strSQL);
                            #endregion

                            //整合到对应的物料和库存状态下
                            if (dicEntry2.Any(x => x.Key.Equals(sub.Key)))
                            {
                                // A barcode row matches a total when sixteen stock fields agree;
                                // FITEMNUMBER and FSECUNITID are not compared, so when several
                                // totals match, the last one processed leaves its id in FBODYID.
                                dicEntry2.First(x => x.Key.Equals(sub.Key)).Value.Where(p => p.FKEEPERTYPEID == o.FKEEPERTYPEID
                                                       && p.FKEEPERID == o.FKEEPERID
                                                       && p.FOWNERTYPEID == o.FOWNERTYPEID
                                                       && p.FOWNERID == o.FOWNERID
                                                       && p.FID == o.FID
                                                       && p.FDEPTID == o.FDEPTID
                                                       && p.FMATERIALID == o.FMATERIALID
                                                       && p.FUNITID == o.FUNITID
                                                       && p.FBASEUNITID == o.FBASEUNITID
                                                       && p.FLOT == o.FLOT
                                                       && p.FAUXPROPID == o.FAUXPROPID
                                                       && p.FKFDATE == o.FKFDATE
                                                       && p.FUSEFULDATE == o.FUSEFULDATE                                          
                                                       && p.FSTOCKSTATUSID == o.FSTOCKSTATUSID
                                                       && p.FSTOCKID == o.FSTOCKID
                                                       && p.FSTOCKLOCID == o.FSTOCKLOCID)
                                .ForEach(p => p.FBODYID = materialDetailId);
                            }
                        });
                    }

                    if (dicEntry2.Any(o => o.Key.Equals(sub.Key)))
                    {
                        // One detail row per stocked barcode, with a new GUID as FDETAILID and
                        // FBODYID taken from the totals loop; a row that no total matched keeps
                        // whatever FBODYID it already had.
                        dicEntry2.First(o => o.Key.Equals(sub.Key)).Value.ForEach(o => {
                            //插入物料明细表信息
                            strSQL = @"INSERT INTO T_SP_INSTOCKENTRY1(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FBODYID
        ,FTYPEID
        ,FPRODUCTID
        ,FPRODUCTNO
        ,FKEEPERTYPEID
        ,FKEEPERID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FMATERIALID
        ,FLOT
        ,FAUXPROPID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FUNITID
        ,FBASEUNITID
        ,FSECUNITID
        ,FQTY
        ,FBASEUNITQTY
        ,FSECUNITQTY
        ,FISBOX
        ,FBOXBARCODE
        ,FBARCODE
        ,FBARTYPE
        ,FSTOCKSTATUSID
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? @"   ,FKFDATE
" : "") + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? @"   ,FUSEFULDATE
" : "") + @"         )
VALUES(
      '" + Guid.NewGuid().ToString() + @"',
      '" + EscapeSqlValue(sub.Key) + @"',
      " + entryID++ + @",
      '" + Guid.NewGuid().ToString() + @"',
      '" + EscapeSqlValue(o.FBODYID) + @"',
      2,
      '" + EscapeSqlValue(o.FSRCID) + @"',
      '" + EscapeSqlValue(o.FID) + @"',
      '" + EscapeSqlValue(o.FKEEPERTYPEID) + @"',
      '" + EscapeSqlValue(o.FKEEPERID) + @"',
      '" + EscapeSqlValue(o.FOWNERTYPEID) + @"',
      '" + EscapeSqlValue(o.FOWNERID) + @"',
      '" + EscapeSqlValue(o.FMATERIALID) + @"',
      '" + EscapeSqlValue(o.FLOT) + @"',
      '" + EscapeSqlValue(o.FAUXPROPID) + @"',
      '" + EscapeSqlValue(o.FSTOCKID) + @"',
      '" + EscapeSqlValue(o.FSTOCKLOCID) + @"',
      '" + EscapeSqlValue(o.FUNITID) + @"',
      '" + EscapeSqlValue(o.FBASEUNITID) + @"',
      '" + EscapeSqlValue(o.FSECUNITID) + @"',
      " + o.FQTY + @",
      " + o.FBASEQTY + @",
      " + o.FSECUNITQTY + @",
      " + o.FISBOX + @",
      '" + EscapeSqlValue(o.FBOXBARCODE) + @"',
      '" + EscapeSqlValue(o.FBARCODE) + @"',
      " + o.FBARTYPE + @",
      '" + EscapeSqlValue(o.FSTOCKSTATUSID) + @"'
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? @", '" + EscapeSqlValue(o.FKFDATE) + @"'
" : "") + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? @", '" + EscapeSqlValue(o.FUSEFULDATE) + @"'
" : "") + @"       );
";
                            exeSqlList.Add(strSQL);
                            // The barcode is recorded once; for box contents (FISBOX 1) the box
                            // code is recorded too, taking the values of the first content row
                            // seen.
                            if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                            {
                                updateBarcodeList.Add(o.FBARCODE, new TBarStatus()
                                {
                                    FSTOCKID = o.FSTOCKID,
                                    FSTOCKLOCID = o.FSTOCKLOCID,
                                    FISBOX = o.FISBOX == 1,
                                    FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                });
                            }
                            if (o.FISBOX == 1 && !updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                            {
                                updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus()
                                {
                                    FSTOCKID = o.FSTOCKID,
                                    FSTOCKLOCID = o.FSTOCKLOCID,
                                    FISBOX = o.FISBOX == 1,
                                    FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                });
                            }
                        });
                    }
                    #endregion
                }
                // Status updates follow all inserts and are tagged with the in-stock transaction
                // type.
                return exeSqlList.Concat(CheckBill.UpdateBarStatus("SP_INSTOCK", updateBarcodeList)).ToArray();
            }
            catch (Exception exp)
            {
                // Any exception discards the statements built so far; the caller checks for null
                // and reports errMessage.
                errMessage = exp.Message;
                return null;
            }

        }
        #endregion

        /// <summary>
        /// SQL文本值转义
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            // Null becomes an empty string and single quotes are doubled, so a'b becomes a''b and
            // stays inside its quoted literal.
            return value == null ? string.Empty : value.ToString().Replace("'", "''");
        }
    }
}

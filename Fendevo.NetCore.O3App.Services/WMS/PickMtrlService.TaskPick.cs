/*
 * Turns scanned production barcodes into a list of SQL statements and a barcode status map,
 * without running anything against the database. CreateTaskPick makes one head per FID. It merges
 * non-empty barcodes that share the same key fields into detail entries with summed quantities,
 * and gives each merged group a new body GUID. That GUID feeds an UPDATE of T_PRD_PICKMTRL1 and
 * one T_PRD_RETURNMTRLENTRY1 insert per barcode, while every barcode and box barcode gets a status
 * record. The caller gets the statements in EXECUTE and the status map as JSON in Body, and must
 * run them itself; ToSqlValue quotes every embedded string.
 */
using Fendevo.Data.EntityFramework;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Repositories.Basic;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared.Utils;
using Fendevo.NetCore.O3App.Repositories.WMS;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
        #region 生产任务单生成拣货箱
        /// <summary>
        /// 生产任务单生成拣货箱
        /// </summary>
        /// <param name="v"></param>
        public TSSResult<string> CreateTaskPick(List<BarCodeMsg<BD_BARCODERS2>> v)
        {
            // The result always reports Code "0" because no path here sets a failure, so problems
            // surface only as exceptions from the calls below.
            var re = new TSSResult<string>();
            string sqlStr = null;
            // Return-entry line number shared by all heads and never reset per FID, so two heads
            // with 3 and 2 barcodes give rows FENTRYID 1 to 5 in order.
            int entryId = 1;
            // One HEAD per FID, filled from the first barcode of that FID; later barcodes of the
            // same FID do not change its keeper or owner values.
            Dictionary<string, HEAD> heads = new Dictionary<string, HEAD>();
            // Holds the first barcode seen for each key, which then carries the running quantity
            // total; group holds every barcode for that key in input order.
            Dictionary<string, BarCodeMsg<BD_BARCODERS2>> detail = new Dictionary<string, BarCodeMsg<BD_BARCODERS2>>();
            Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> group = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
            //反写条码状态
            Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();
            #region 构造数据
            // Fields that together define one merged detail row: the template built from them
            // below reads "{FID}|{FMATERIALID}|...|{USETRANSTATUS}", and barcodes that render to
            // the same string through ToFormat are merged.
            string[] orderStart = new string[] { "FID", "FMATERIALID", "FAUXPROPID", "FM", "FUNITID", "FBASEUNITID", "FKFDATE", "FUSEFULDATE", "FSTOCKSTATUSID", "FSTOCKID", "FLOT", "FSTOCKLOCID", "FPPBOMDETAILID", "FNAME", "FWORKSHOP", "FTEAM", "FBASICNOBILLNO", "FMPSBILLNO", "FMPSID", "FMPSDETAILID", "SN", "RESERVE", "USETRANORDERSTATUS", "USETRANNEXTSTATUS", "USETRANSTATUS" };

            // GroupBy keeps the order in which each FID first appears, so heads are built in input
            // order.
            IEnumerable<IGrouping<string, BarCodeMsg<BD_BARCODERS2>>> mm = v.GroupBy(w => w.FID);
            foreach (var head1 in mm)
            {
                heads[head1.Key] = new HEAD()
                {
                    FKEEPERID = head1.First().FKEEPERID,
                    FKEEPERTYPEID = head1.First().FKEEPERTYPEID,
                    FOWNERID = head1.First().FOWNERID,
                    FOWNERTYPEID = head1.First().FOWNERTYPEID,
                    UID = head1.First().FID
                };
                // Grouping by FPPBOMDETAILID only orders the walk; that field is also part of the
                // merge key, so merging does not depend on this grouping.
                IEnumerable<IGrouping<string, BarCodeMsg<BD_BARCODERS2>>> mm1 = head1.GroupBy(w => w.FPPBOMDETAILID);
                foreach (var body in mm1)
                {
                    foreach (var o in body)
                    {
                        //构造detail、group
                        var orderListString = string.Join("|", orderStart.Select(item => "{" + item + "}"));
                        // Empty boxes (FIsEmpty == 1) stay out of detail and group and are not
                        // given a body GUID here, yet the return-entry loop below still writes a
                        // row and a status record for them.
                        if (o.FIsEmpty != 1)
                        {
                            var key = orderListString.ToFormat(o);

                            if (!detail.ContainsKey(key))
                            {
                                //有就只设置FQty,改为使用直接匹对
                                //先判断是不是已存在
                                detail.Add(key, o);
                                group[key] = new List<BarCodeMsg<BD_BARCODERS2>>();
                                // The first barcode for a key becomes the accumulator: its FQTY is
                                // reset to its own FBASEQTY and later matches add theirs, so base
                                // quantities 5, 3 and 2 leave FQTY 10 on it. The same object sits
                                // in v, so its return-entry row carries the summed FQTY.
                                o.FQTY = o.FBASEQTY;

                                //建立列表对应的关系
                                group[key].Add(o);
                            }
                            else
                            {
                                // Same as detail[key], since the key is known to exist on this
                                // branch.
                                var keydata = detail.FirstOrDefault(w => w.Key == key).Value;
                                keydata.FQTY += o.FBASEQTY;
                                group[key].Add(o);

                            }
                        }
                    }

                }
            }


            #endregion
            List<string> exeSqlStrList = new List<string>();

            //写entry数据
            foreach (var o in detail)
            {
                // Merged entries are queued first, then heads, then the link updates and return
                // entries; the text each entry and head contributes comes from its ToString.
                exeSqlStrList.Add(o.Value.ToString());
            }
            //写head数据
            foreach (var o in heads)
            {
                exeSqlStrList.Add(o.Value.ToString());
            }

            //反写SONO
            int i = 1;
            foreach (var o in group)
            {
                // One new GUID per merged group, stamped on every member as FBODYID so the return
                // entries below carry the same value this UPDATE writes into FSRCBODYID.
                string materialDetailId = Guid.NewGuid().ToStringEx(); ;
                o.Value.ForEach(w => w.FBODYID = materialDetailId);
                // Values come from the group's first barcode: {0} and {10} are its FID, {3} the
                // new GUID, {6} its box flag as 1 or 0, and {9} the running group number. Stock,
                // location, BOM detail and stock status are all part of the merge key, so they are
                // equal for every member.
                exeSqlStrList.Add(string.Format(@"UPDATE T_PRD_PICKMTRL1
									SET FSRCBODYID = '{3}'
									WHERE UID='{0}' 
                                    AND FSTOCKID = '{4}'
                                    AND FSTOCKLOCID = '{5}'
                                    AND FISBOX = {6}
                                    AND FPPBOMDETAILID = '{7}'
                                    AND FSTOCKSTATUSID = '{8}' 
                                    AND FENTRYID = {9} 
                                    AND FTOID = '{10}' ", ToSqlValue(o.Value[0].FID), ToSqlValue(o.Value[0].FID), ToSqlValue(o.Value[0].FMATERIALID), materialDetailId,
                                                ToSqlValue(o.Value[0].FSTOCKID), ToSqlValue(o.Value[0].FSTOCKLOCID), (o.Value[0].FISBOX == 1 ? 1 : 0), ToSqlValue(o.Value[0].FPPBOMDETAILID), ToSqlValue(o.Value[0].FSTOCKSTATUSID), i, ToSqlValue(o.Value[0].FID)));
                // i counts merged groups from 1 in enumeration order, so the second group updates
                // the row whose FENTRYID is 2.
                i++;

            }

            //写退料明细
            foreach (var head in heads)
            {
                // Every barcode of this FID is written in input order, empty boxes included, and
                // entryId keeps rising across heads.
                v.Where(w => w.FID == head.Key).ToList().ForEach(barcode =>
                {
                    sqlStr = @"INSERT INTO T_PRD_RETURNMTRLENTRY1
                               (
                                   UID,
                                   FBODYID,
                                   FINTERID,
                                   FENTRYID,
                                   FDETAILID,
                                   FTYPEID,
                                   FSRCFORMID,
                                   FSRCID,
                                   FSRCBILLNO,
                                   FSRCENTRYID,
                                   FSRCDETAILID,
                                   FMOID,
                                   FMOBILLNO,
                                   FMOENTRYSEQ,
                                   FMOENTRYID,
                                   FPPBOMID,
                                   FPPBOMBILLNO,
                                   FPPBOMENTRYSEQ,
                                   FPPBOMENTRYID,
                                   FMATERIALID,
                                   FLOT,
                                   FAUXPROPID,
                                   FSTOCKID,
                                   FSTOCKLOCID,
                                   FUNITID,
                                   FBASEUNITID,
                                   FQTY,
                                   FBASEUNITQTY,
                                   FISBOX,
                                   FBARCODE,
                                   FSUPPLYID,
                                   FSECUNITID,
                                   FSECUNITQTY,
                                   FKEEPERID,
                                   FKEEPERTYPEID,
                                   FOWNERID,
                                   FOWNERTYPEID,
                                   FBARTYPE,
                                   FBOXBARCODE,
                                   FSTOCKSTATUSID";
                    // Date columns are added only when FKFDATE reads as a date, and the same test
                    // guards the values at the end, so column and value counts stay equal.
                    if (CheckDateTime.IsDate(barcode.FKFDATE.ToStringEx()))
                    {
                        sqlStr += ",FKFDATE,FUSEFULDATE";
                    }
                    // Forty values, {0} to {39}: {0} and {4} are fresh GUIDs, {2} is the head FID,
                    // {3} the shared line number and {5} the fixed FTYPEID 2; unquoted slots hold
                    // numbers and are written without ToSqlValue.
                    sqlStr += string.Format(@")
                                   VALUES
                                   (
                                   '{0}',
                                   '{1}',
                                   '{2}',
                                   '{3}',
                                   '{4}',
                                    {5},
                                   '{6}',
                                   '{7}',
                                   '{8}',
                                    {9},
                                   '{10}',
                                   '{11}',
                                   '{12}',
                                    {13},
                                   '{14}',
                                   '{15}',
                                   '{16}',
                                    {17},
                                   '{18}',
                                   '{19}',
                                   '{20}',
                                   '{21}',
                                   '{22}',
                                   '{23}',
                                   '{24}',
                                   '{25}',
                                    {26},
                                    {27},
                                    {28},
                                   '{29}',
                                   '{30}',
                                   '{31}',
                                    {32},
                                   '{33}',
                                   '{34}',
                                   '{35}',
                                   '{36}',
                                   '{37}',
                                   '{38}',
                                   '{39}'",
                        Guid.NewGuid().ToStringEx(),
                        ToSqlValue(barcode.FBODYID),
                        ToSqlValue(head.Key),
                        entryId++,
                        Guid.NewGuid().ToStringEx(),
                        2,
                        ToSqlValue(barcode.FSRCFORMID),
                        ToSqlValue(barcode.FSRCID),
                        ToSqlValue(barcode.FSRCBILLNO),
                        barcode.FSRCENTRYID,
                        ToSqlValue(barcode.FSRCDETAILID),
                        ToSqlValue(barcode.FSRCINFO.FMOID),
                        ToSqlValue(barcode.FSRCINFO.FMOBILLNO),
                        barcode.FSRCINFO.FMOENTRYID,
                        ToSqlValue(barcode.FSRCINFO.FMODETAILID),
                        ToSqlValue(barcode.FSRCINFO.FPPBOMID),
                        ToSqlValue(barcode.FSRCINFO.FPPBOMBILLNO),
                        barcode.FSRCINFO.FPPBOMENTRYID,
                        ToSqlValue(barcode.FSRCINFO.FPPBOMDETAILID),
                        ToSqlValue(barcode.FMATERIALID),
                        ToSqlValue(barcode.FLOT),
                        ToSqlValue(barcode.FAUXPROPID),
                        ToSqlValue(barcode.FSTOCKID),
                        ToSqlValue(barcode.FSTOCKLOCID),
                        ToSqlValue(barcode.FUNITID),
                        ToSqlValue(barcode.FBASEUNITID),
                        barcode.FQTY,
                        barcode.FBASEQTY,
                        barcode.FISBOX,
                        ToSqlValue(barcode.FBARCODE),
                        ToSqlValue(barcode.FSUPPLYID),
                        ToSqlValue(barcode.FSECUNITID),
                        barcode.FSECUNITQTY,
                        ToSqlValue(barcode.FKEEPERID),
                        ToSqlValue(barcode.FKEEPERTYPEID),
                        ToSqlValue(barcode.FOWNERID),
                        ToSqlValue(barcode.FOWNERTYPEID),
                        ToSqlValue(barcode.FBARTYPE),
                        ToSqlValue(barcode.FBOXBARCODE),
                        ToSqlValue(barcode.FSTOCKSTATUSID));
                    if (CheckDateTime.IsDate(barcode.FKFDATE.ToStringEx()))
                    {
                        // FUSEFULDATE is written whenever FKFDATE passes the date test, with no
                        // test of its own.
                        sqlStr += ",'" + ToSqlValue(barcode.FKFDATE) + "','" + ToSqlValue(barcode.FUSEFULDATE) + "'";
                    }
                    sqlStr += ")";
                    exeSqlStrList.Add(sqlStr);

                    //反写条码状态，不管是空箱还是li箱都要反写;只在关键改变的地方反写值
                    if (!updateBarcodeList.ContainsKey(barcode.FBARCODE))
                    {
                        updateBarcodeList.Add(barcode.FBARCODE, new TBarStatus()
                        {
                            FSTOCKID = barcode.FSTOCKID,
                            FSTOCKLOCID = barcode.FSTOCKLOCID,
                            FISBOX = barcode.FISBOX == 1,
                            FSTOCKSTATUSID = barcode.FSTOCKSTATUSID
                        });
                    }
                    //刻绝箱这个条码 都记录
                    if (barcode.FISBOX == 1 && !updateBarcodeList.ContainsKey(barcode.FBOXBARCODE))
                    {
                        updateBarcodeList.Add(barcode.FBOXBARCODE, new TBarStatus()
                        {
                            FSTOCKID = barcode.FSTOCKID,
                            FSTOCKLOCID = barcode.FSTOCKLOCID,
                            FISBOX = barcode.FISBOX == 1,
                            FSTOCKSTATUSID = barcode.FSTOCKSTATUSID
                        });
                    }
                });
            }
            // Nothing has run yet: EXECUTE holds the statements in build order and Body holds the
            // status map serialized by JsonHelper, both for the caller to apply.
            re.Code = "0";
            re.Message = "生成成功";
            re.Body = JsonHelper.ObjectToJSON(updateBarcodeList);
            re.EXECUTE = exeSqlStrList;
            return re;

        }
        #endregion

        /// <summary>
        /// SQL 字符串值转义
        /// </summary>
        private static string ToSqlValue(object value)
        {
            // Doubles each single quote so the value fits inside a '...' SQL literal, e.g. a'b
            // becomes a''b; the surrounding quotes come from the caller's template.
            return value.ToStringEx().Replace("'", "''");
        }
    }

    #region 返回参数
    /// <summary>
    /// 返回参数
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class TSSResult<T>
    {
        /// <summary>
        /// 状态码
        /// </summary>
        public string Code { set; get; }
        /// <summary>
        /// 消息
        /// </summary>
        public string Message { set; get; }
        /// <summary>
        /// 返回对象
        /// </summary>
        public T Body { set; get; }
        /// <summary>
        /// SQL
        /// </summary>
        public List<string> EXECUTE { get; set; }
    }
    #endregion
}

/*
 * Turns the barcode rows of a production bill into SQL INSERT statements for two entry tables: raw
 * materials go to T_SP_INSTOCKENTRY and finished products to T_SP_INSTOCKENTRY1. Both methods
 * first fill missing keeper, owner and department IDs on each head row from the bill head, then
 * group messages by material ID. They then generate one insert per message in the group whose key
 * equals the bill key, numbering FENTRYID from 1. Each call builds its own argument object and
 * dictionaries, so the two methods share only the SqlText helper and the private argument class.
 */
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Entity.Public;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories.Public;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Repositories.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.ActionResult;
using Fendevo.NetCore.O3App.Shared.AttributeManager;
using Fendevo.NetCore.O3App.Shared.ClientSession;
using Fendevo.NetCore.O3App.Shared.Utils;
using Fendevo.NetCore.O3App.Shared.WCFClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Services;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Services.WMS.ServiceInterface;
using static Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Services.RedisMessageQueue;
using System.ServiceModel;
using System.Net.Mail;
using Fendevo.NetCore.O3App.Infrastructure.Utillity;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    public partial class SimpleProductionService : ServiceBase<Domain.Interface.BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
        /// <summary>
        /// Holds the working state of one bill pass: bill number, account object, collected SQL
        /// statements and the statement being built. Each method creates its own instance, so
        /// nothing carries over between calls.
        /// </summary>
        private class SimpleProductionArgs
        {
            public int billNo { get; set; }
            public int entryID { get; set; }
            public Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry2 { get; set; }
            public Dictionary<string, List<BarCodeMsg<BD_BARCODERS_2>>> dicEntryBox { get; set; }

            /// <summary>
            /// Receives one INSERT statement per processed message, in the order the messages are
            /// visited.
            /// </summary>
            public List<string> exeSqlList { get; set; }
            public string detailID { get; set; }
            /// <summary>
            /// Holds the statement built most recently; it is overwritten for each message before
            /// being appended to exeSqlList.
            /// </summary>
            public string strSQL { get; set; }

            public Dictionary<string, Repositories.WMS.TBarStatus> updateBarcodeList { get; set; }

            public EASAccount easAccount { get; set; }

            public BarCodeMsg<BD_BARCODERS2> barMsgOne { get; set; }
        }

        /// <summary>
        /// Turns a value into text for a quoted SQL literal. Null becomes an empty string and each
        /// single quote is doubled, so a'b becomes a''b and the closing quote stays where the query
        /// expects it.
        /// </summary>
        private static string SqlText(object value)
        {
            return (value?.ToString() ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// 单据表体2更新-【原材料】
        /// </summary>
        public KeyValuePair<string, HEAD> ProductionBody2Sort(KeyValuePair<string, HEAD> sub, List<BarCodeMsg<BD_BARCODERS2>> list)
        {
            // The grouping below fills the local dicEntry2, not simplePro.dicEntry2; from this
            // object only exeSqlList and strSQL are used further on.
            SimpleProductionArgs simplePro = new SimpleProductionArgs();
            simplePro.dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
            simplePro.billNo = sub.Value.FID;
            simplePro.easAccount = new EASAccount();
            simplePro.exeSqlList = new List<string>();
            // Groups messages by material ID; a material that appears on several rows gets one
            // list holding one message per row, in row order.
            Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
            Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();

            /************分录-begin************/
            int entryID = 1;
            //1) 单据内容的分发
            if (sub.Value.FReportData.BD_BARCODERS2.Count > 0)
                foreach (var body2 in sub.Value.FReportData.BD_BARCODERS2)
                {
                    // A row with no keeper takes the head department as keeper, along with the
                    // head's department type. The row object is changed in place, so the caller
                    // sees these defaults through sub.Value.
                    if (string.IsNullOrEmpty(body2.FKEEPERID))
                    {
                        body2.FKEEPERTYPEID = sub.Value.FDeptType;
                        body2.FKEEPERID = sub.Value.FDept;
                    }
                    // The owner gets the same default, decided independently of the keeper; a
                    // missing department ID later falls back to the head department without
                    // touching any type field.
                    if (string.IsNullOrEmpty(body2.FOWNERID))
                    {
                        body2.FOWNERTYPEID = sub.Value.FDeptType;
                        body2.FOWNERID = sub.Value.FDept;
                    }
                    if (string.IsNullOrEmpty(body2.FDEPTID)) body2.FDEPTID = sub.Value.FDept;
                    // For stock types "1" and "2" this empty message is what gets grouped, and no
                    // stock lookup is made.
                    var msg = new BarCodeMsg<BD_BARCODERS2>();
                    if (!(sub.Value.FSTOCKTYPID == "1" || sub.Value.FSTOCKTYPID == "2"))
                    {
                        // The filter must match the row on every stock dimension. Each value
                        // passes through SqlText, so a null date becomes '' and then matches stock
                        // rows whose date is NULL through ISNULL(...,'').
                        var queryText = $"WHERE FKEEPERTYPEID = '{SqlText(body2.FKEEPERTYPEID)}' AND FKEEPERID = '{SqlText(body2.FKEEPERID)}' AND FOWNERTYPEID = '{SqlText(body2.FOWNERTYPEID)}' AND FOWNERID  = '{SqlText(body2.FOWNERID)}' AND FID = '{SqlText(body2.FID)}' AND FDEPTID = '{SqlText(body2.FDEPTID)}' AND FMATERIALID = '{SqlText(body2.FMATERIALID)}' AND FUNITID = '{SqlText(body2.FUNITID)}' AND FBASEUNITID = '{SqlText(body2.FBASEUNITID)}' AND FLOT = '{SqlText(body2.FLOT)}' AND FAUXPROPID = '{SqlText(body2.FAUXPROPID)}' AND ISNULL(FKFDATE,'')='{SqlText(body2.FKFDATE)}' AND ISNULL(FUSEFULDATE,'')='{SqlText(body2.FUSEFULDATE)}' and FSTOCKSTATUSID = '{SqlText(body2.FSTOCKSTATUSID)}' AND FSTOCKID = '{SqlText(body2.FSTOCKID)}' AND FSTOCKLOCID = '{SqlText(body2.FSTOCKLOCID)}'";

                        // A null result stops the whole pass with an insufficient-stock exception
                        // naming the material; rows processed before it keep their in-place
                        // defaults.
                        msg = MsgBarcode(queryText, 0);
                        if (msg == null)
                        {
                            throw new Exception(string.Format("物料:[{0}]库存不足!", body2.FMATERIALID));
                        }
                    }
                    // Rows for materials M1, M2 and M1 produce M1 with two messages and M2 with
                    // one.
                    if (dicEntry2.ContainsKey(body2.FMATERIALID))
                        dicEntry2[body2.FMATERIALID].Add(msg);
                    else
                    dicEntry2.Add(body2.FMATERIALID,
                        new List<BarCodeMsg<BD_BARCODERS2>>() { msg }
                    );
                }

            //2)需要更新的单据整齐分录
            if (dicEntry2.Any(o => o.Key.Equals(sub.Key)))
                dicEntry2.First(o => o.Key.Equals(sub.Key)).Value.ForEach(o =>
                {
                    // Only the group whose material ID equals sub.Key reaches here; if no key
                    // matches, no statements are produced. This GUID becomes the row's FDETAILID
                    // and is also the FBODYID stamped on matching messages below.
                    string materialDetailId = Guid.NewGuid().ToString();
                    // FENTRYID takes entryID and then increments it, so three messages get 1, 2
                    // and 3. The must-quantity and real-quantity columns both receive FQTY, and
                    // both base columns receive FBASEQTY. FKFDATE and FUSEFULDATE join the column
                    // list and the value list under the same IsDate test, which keeps the two
                    // lists the same length; a non-date value leaves its column out entirely.
                    simplePro.strSQL = @"INSERT INTO T_SP_INSTOCKENTRY(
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
      '" + sub.Key + @"',
      " + entryID++ + @",
      '" + materialDetailId + @"',
      '" + o.FSRCID + @"',
      '" + o.FID + @"',
      '" + o.FKEEPERTYPEID + @"',
      '" + o.FKEEPERID + @"',
      '" + o.FOWNERTYPEID + @"',
      '" + o.FOWNERID + @"',
      '" + o.FMATERIALID + @"',
      '" + o.FLOT + @"',
      '" + o.FAUXPROPID + @"',
      '" + o.FDEPTID + @"',
      '" + o.FSTOCKID + @"',
      '" + o.FSTOCKLOCID + @"',
      '" + o.FUNITID + @"',
      '" + o.FBASEUNITID + @"',
      '" + o.FSECUNITID + @"',
      " + o.FQTY + @",
      " + o.FQTY + @",
      " + o.FBASEQTY + @",
      " + o.FBASEQTY + @",
      " + o.FSECUNITQTY + @",
      '" + o.FSTOCKSTATUSID + @"'
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? ", '" + o.FKFDATE + @"'
" : "") + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? ", '" + o.FUSEFULDATE + @"'
" : "") + @"       );
";
                    simplePro.exeSqlList.Add(simplePro.strSQL);
                    // This check always passes here, because the enclosing loop only runs when the
                    // key exists.
                    if (dicEntry2.Any(o => o.Key.Equals(sub.Key)))
                    {
                        // Selects every message in the same group that equals the current one on
                        // the sixteen fields used in the stock filter, so the current message
                        // always matches itself. Dates are compared as stored, without the IsDate
                        // test.
                        List<BarCodeMsg<BD_BARCODERS2>> fsub = dicEntry2.First(o => o.Key.Equals(sub.Key)).Value.Where(b => b.FKEEPERTYPEID == o.FKEEPERTYPEID && b.FKEEPERID == o.FKEEPERID && b.FOWNERTYPEID == o.FOWNERTYPEID && b.FOWNERID == o.FOWNERID && b.FID == o.FID && b.FDEPTID == o.FDEPTID && b.FMATERIALID == o.FMATERIALID && b.FUNITID == o.FUNITID && b.FBASEUNITID == o.FBASEUNITID && b.FLOT == o.FLOT && b.FAUXPROPID == o.FAUXPROPID && b.FKFDATE == o.FKFDATE && b.FUSEFULDATE == o.FUSEFULDATE && b.FSTOCKSTATUSID == o.FSTOCKSTATUSID && b.FSTOCKID == o.FSTOCKID && b.FSTOCKLOCID == o.FSTOCKLOCID).ToList();
                        // A later message with the same dimensions overwrites the GUID set by an
                        // earlier one, so duplicates end up pointing at the last detail row
                        // generated.
                        fsub.ForEach(o => o.FBODYID = materialDetailId);
                    }
                });
            /************分录-end**************/
            return new KeyValuePair<string, HEAD>(sub.Key, sub.Value);
        }

        /// <summary>
        /// 单据表体1更新-【成品】
        /// </summary>
        public KeyValuePair<string, HEAD> ProductionBody1Sort(KeyValuePair<string, HEAD> sub, List<BarCodeMsg<BD_BARCODERS2>> list)
        {
            // Setup mirrors the raw-material pass; this pass additionally records barcode status
            // changes in the local updateBarcodeList.
            SimpleProductionArgs simplePro = new SimpleProductionArgs();
            simplePro.dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
            simplePro.billNo = sub.Value.FID;
            simplePro.easAccount = new EASAccount();
            simplePro.exeSqlList = new List<string>();
            Dictionary<string, List<BarCodeMsg<BD_BARCODERS_2>>> dicEntryBox = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS_2>>>();
            Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
            // Maps each barcode to the stock, location, status and box flag it should take; the
            // first registration of a code wins.
            Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();

            /************分录-begin************/
            int entryID = 1;
            //1) 单据内容的分发
            if (sub.Value.FReportData.BD_BARCODERS2.Count > 0)
                foreach (var body2 in sub.Value.FReportData.BD_BARCODERS2)
                {
                    // Applies the same keeper, owner and department defaults as
                    // ProductionBody2Sort, again in place on the head's rows.
                    if (string.IsNullOrEmpty(body2.FKEEPERID))
                    {
                        body2.FKEEPERTYPEID = sub.Value.FDeptType;
                        body2.FKEEPERID = sub.Value.FDept;
                    }
                    if (string.IsNullOrEmpty(body2.FOWNERID))
                    {
                        body2.FOWNERTYPEID = sub.Value.FDeptType;
                        body2.FOWNERID = sub.Value.FDept;
                    }
                    if (string.IsNullOrEmpty(body2.FDEPTID)) body2.FDEPTID = sub.Value.FDept;
                    var brm = new BarCodeMsg<BD_BARCODERS2>();

                    // Unlike the raw-material pass, no stock query is made. Each row becomes a
                    // message that carries only its stock and location IDs, replacing the empty
                    // one created just above, and is grouped by material ID.
                    brm = new BarCodeMsg<BD_BARCODERS2>() { FSTOCKID = body2.FSTOCKID, FSTOCKLOCID = body2.FSTOCKLOCID };
                    if (dicEntry2.ContainsKey(body2.FMATERIALID))
                        dicEntry2[body2.FMATERIALID].Add(brm);
                    else
                    dicEntry2.Add(body2.FMATERIALID,
                        new List<BarCodeMsg<BD_BARCODERS2>>() { brm }
                    );
                }

            //2)需要更新的单据整齐分录
            if (dicEntry2.Any(o => o.Key.Equals(sub.Key)))
                dicEntry2.First(o => o.Key.Equals(sub.Key)).Value.ForEach(o =>
                {
                    // Inserts one finished-product entry per message, with FTYPEID fixed at 2, a
                    // fresh GUID for FDETAILID and the message's own FBODYID. Numeric fields such
                    // as FISBOX and FBARTYPE go in unquoted through ToString. The date columns
                    // follow the same paired IsDate rule as the raw-material insert.
                    simplePro.strSQL = @"INSERT INTO T_SP_INSTOCKENTRY1(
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
      '" + sub.Key + @"',
      " + entryID++ + @",
      '" + Guid.NewGuid().ToString() + @"',
      '" + o.FBODYID + @"',
      2,
      '" + o.FSRCID + @"',
      '" + o.FID + @"',
      '" + o.FKEEPERTYPEID + @"',
      '" + o.FKEEPERID + @"',
      '" + o.FOWNERTYPEID + @"',
      '" + o.FOWNERID + @"',
      '" + o.FMATERIALID + @"',
      '" + o.FLOT + @"',
      '" + o.FAUXPROPID + @"',
      '" + o.FSTOCKID + @"',
      '" + o.FSTOCKLOCID + @"',
      '" + o.FUNITID + @"',
      '" + o.FBASEUNITID + @"',
      '" + o.FSECUNITID + @"',
      " + o.FQTY.ToString() + @",
      " + o.FBASEQTY.ToString() + @",
      " + o.FSECUNITQTY.ToString() + @",
      " + o.FISBOX.ToString() + @",
      '" + o.FBOXBARCODE + @"',
      '" + o.FBARCODE + @"',
      " + o.FBARTYPE.ToString() + @",
      '" + o.FSTOCKSTATUSID + @"'
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? ", '" + o.FKFDATE + @"'
" : "") + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? ", '" + o.FUSEFULDATE + @"'
" : "") + @"       );
";
                    simplePro.exeSqlList.Add(simplePro.strSQL);

                    //表体条码的状态更新
                    if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                    {
                        // Each item barcode is registered once, so a later message with the same
                        // barcode keeps the first one's location and status. ContainsKey throws
                        // ArgumentNullException for a null key, so a message with a null FBARCODE
                        // ends the pass.
                        updateBarcodeList.Add(o.FBARCODE,
                            new TBarStatus()
                            {
                                FSTOCKID = o.FSTOCKID,
                                FSTOCKLOCID = o.FSTOCKLOCID,
                                FISBOX = o.FISBOX == 1 ? true : false,
                                FSTOCKSTATUSID = o.FSTOCKSTATUSID
                            }
                        );
                    }
                    //表头箱码的状态更新
                    if (o.FISBOX == 1)
                    {
                        // For box rows (FISBOX == 1) the box barcode is registered as well. It
                        // shares the dictionary with item barcodes, so a box code already added as
                        // an item code is not added again.
                        if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                        {
                            updateBarcodeList.Add(o.FBOXBARCODE,
                                new TBarStatus()
                                {
                                    FSTOCKID = o.FSTOCKID,
                                    FSTOCKLOCID = o.FSTOCKLOCID,
                                    FISBOX = o.FISBOX == 1 ? true : false,
                                    FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                }
                            );
                        }
                    }
                });
            /************分录-end**************/

            return new KeyValuePair<string, HEAD>(sub.Key, sub.Value);
        }
    }
}

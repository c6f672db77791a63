/*
 * Four ways to submit simple production records from scanned barcodes: pick material, return
 * material, put into stock and take out of stock. The pick, return and in-stock methods share one
 * path. They resolve and validate the barcodes through CommonValid, merge the eligible ones into
 * summed detail lines, require a single source form and department, pass the lines to PushDown,
 * and turn its HEAD results into a RetMessage. The out-of-stock method skips barcode handling. It
 * looks up the bill-flow rows for the organization and hands the request to the repository. The
 * three injected dependencies are set once in the constructor and only read afterwards.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 简单生产服务类
    /// </summary>
    [MapTo(typeof(ISimpleProductionService), ServiceLifetime.Transient)]
    public partial class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService, IService<BaseEntity>
    {
        /// <summary>
        /// Passed to the base class and Init. Used directly only by SimpleOutStockSubmit, which
        /// hands it the whole request.
        /// </summary>
        private readonly ISimpleProductionRepository _simpleProductionRepository;
        /// <summary>
        /// Used only by SimpleOutStockSubmit, to load the bill-flow rows for an organization and
        /// transaction type.
        /// </summary>
        private readonly ISelBillRepository _selBillRepository;
        /// <summary>
        /// Handed to CommonValid.ValidBarcode, which turns the scanned barcode strings into
        /// BarCodeMsg records.
        /// </summary>
        private readonly IBarcodeService _barcodeService;

        public SimpleProductionService(ISimpleProductionRepository simpleProductionRepository, ISelBillRepository selBillRepository, IBarcodeService barcodeService) : base(simpleProductionRepository)
        {
            // Both repositories go through Init, and the simple production repository also goes to
            // the base constructor. The barcode service is only stored.
            Init(simpleProductionRepository);
            Init(selBillRepository);

            this._simpleProductionRepository = simpleProductionRepository;
            this._selBillRepository = selBillRepository;
            this._barcodeService = barcodeService;
        }

        /// <summary>
        /// 简单生产提交(领料)(SimpleProductionPickDll)
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SimplePickMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // A null or empty barcode list is rejected before any lookup. The request itself must
            // not be null, because its list is read without a check.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            }
            // Repeated scans of the same card count once, so ["A","A","B"] becomes ["A","B"] and a
            // card's quantity is not summed twice.
            List<string> barcodes = request.barcodeList.Select(o => o.FBARCODE).Distinct().ToList();

            //验证标识卡存在
            var vResult = CommonValid.ValidBarcode(this._barcodeService, barcodes, out List<BarCodeMsg<BD_BARCODERS2>> barcodeList);
            // Each check returns its failing RetMessage at once, so later checks see only barcodes
            // that passed earlier ones. ValidBarcode fills barcodeList through its out parameter,
            // and every later step works on that list rather than on request.barcodeList.
            if (vResult.Status == 0)
            {
                return vResult;
            }
            //验证必须是生产类型的标识卡
            vResult = CommonValid.BarcodeTypeCheck(barcodeList, 2);
            // The type check uses code 2, the same FBARTYPE value the aggregation filter keeps.
            if (vResult.Status == 0)
            {
                return vResult;
            }
            //验证标识卡有效期
            vResult = CommonValid.CheckBarcodeDate(barcodeList);
            if (vResult.Status == 0)
            {
                return vResult;
            }
            //组装物料明细
            List<BarCodeMsg<BD_BARCODERS2>> detailList = barcodeList
                .Where(o => o.FBARTYPE == 2 && o.FQTY < o.FADJUSTQTY)
                .GroupBy(b => new
                {
                    b.FUSEFULDATE,//有效期
                    b.FSTOCKSTATUSID,//库存状态
                    b.FKEEPERTYPEID,//保管者类型
                    b.FKEEPERID,//保管者
                    b.FOWNERTYPEID,//货主类型
                    b.FOWNERID,//货主
                    b.FID,
                    b.FPRODUCTID,
                    b.FPRODUCTNO,
                    b.FSRCFORMID,
                    b.FSRCBILLNO,
                    b.FSRCID,
                    b.FDEPTID,
                    b.FMATERIALID,
                    b.FITEMNUMBER,
                    b.FKFDATE,
                    b.FSTOCKID,
                    b.FSTOCKLOCID,
                    b.FUNITID,
                    b.FBASEUNITID,
                    b.FSECUNITID,
                    b.FLOT,
                    b.FAUXPROPID
                })
                .Select(g => new BarCodeMsg<BD_BARCODERS2>
                {
                    FUSEFULDATE = g.Key.FUSEFULDATE,
                    FSTOCKSTATUSID = g.Key.FSTOCKSTATUSID,
                    FKEEPERTYPEID = g.Key.FKEEPERTYPEID,
                    FKEEPERID = g.Key.FKEEPERID,
                    FOWNERTYPEID = g.Key.FOWNERTYPEID,
                    FOWNERID = g.Key.FOWNERID,
                    FID = g.Key.FID,
                    FPRODUCTID = g.Key.FPRODUCTID,
                    FPRODUCTNO = g.Key.FPRODUCTNO,
                    FSRCFORMID = g.Key.FSRCFORMID,
                    FSRCBILLNO = g.Key.FSRCBILLNO,
                    FSRCID = g.Key.FSRCID,
                    FDEPTID = g.Key.FDEPTID,
                    FSRCINFO = new BD_BARCODERS2(),
                    FMATERIALID = g.Key.FMATERIALID,
                    FITEMNUMBER = g.Key.FITEMNUMBER,
                    FKFDATE = g.Key.FKFDATE,
                    FSTOCKID = g.Key.FSTOCKID,
                    FSTOCKLOCID = g.Key.FSTOCKLOCID,
                    FUNITID = g.Key.FUNITID,
                    FBASEUNITID = g.Key.FBASEUNITID,
                    FSECUNITID = g.Key.FSECUNITID,
                    FLOT = g.Key.FLOT,
                    FAUXPROPID = g.Key.FAUXPROPID,
                    FQTY = g.Sum(q => q.FQTY),
                    FBASEQTY = g.Sum(q => q.FBASEQTY),
                    FSECUNITQTY = g.Sum(q => q.FSECUNITQTY)
                })
                .ToList();
            //简单生产领料单继承源单关系，非多对一
            if (detailList.Any(o => o.FSRCFORMID.IsNullOrWhiteSpace()))
            {
                // detailList above keeps only barcodes with FBARTYPE 2 and FQTY below FADJUSTQTY.
                // It groups them on stock, owner, keeper, source, material, lot and unit fields
                // and sums FQTY, FBASEQTY and FSECUNITQTY per group. For example, two cards with
                // identical keys and FQTY 3 and 5 become one line with FQTY 8. Each line gets a
                // fresh empty FSRCINFO. A single line without a source form id fails the whole
                // submission.
                return new RetMessage { Status = 0, Message = "简单生产领料单上游源单信息未找到，请联系管理员检查！" };
            }
            // Counts the distinct (FSRCFORMID, FDEPTID) pairs. Lines from one source form but two
            // departments give a count of 2 and are rejected. The projection after GroupBy does
            // not change the count.
            if (detailList.GroupBy(b => new { b.FSRCFORMID, b.FDEPTID }).Select(g => new
            {
                g.Key.FSRCFORMID,
                g.Key.FDEPTID
            }).Count() > 1)
            {
                return new RetMessage { Status = 0, Message = "提交信息仅可选单个货单、单个部门" };
            }
            // An empty detailList passes both checks above, because Any on it is false and its
            // pair count is 0. It is caught here instead, for example when every card has FQTY at
            // or above FADJUSTQTY.
            if (detailList.Count <= 0)
            {
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            }
            string formId = detailList[0].FORMID;
            // The first line's FORMID stands for the whole batch. The single-source,
            // single-department rule above lets one call cover every line.
            var result = await PushDown(formId, detailList);
            var e = result as IEnumerable<KeyValuePair<string, HEAD>>;
            // Success needs every returned HEAD to have FISSYNTOERP set. If any entry is false,
            // the failure message is returned.
            if (e.All(o => o.Value.FISSYNTOERP))
            {
                // The bill numbers of all generated HEADs are joined with commas into the success
                // text.
                return new RetMessage { Status = 1, Message = $"生成领料单({e.Select(o => o.Value.FBILLNO).ToJoinStr(",")})成功" };
            }
            // The failure reason is taken from the JSON form of the whole PushDown result through
            // SerializeObject("Message"), not from the individual HEAD entries.
            return new RetMessage { Status = 0, Message = "生成领料单失败，原因：" + result.ToJson().SerializeObject("Message") };
        }

        /// <summary>
        /// 简单生产提交(退料)(SimpleProductionReturnMtrlDll)
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SimpleReturnMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // Same guard as the pick flow: a null or empty list returns Status 0 before any
            // barcode lookup.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            }
            // Duplicate barcode strings collapse to one, so a card scanned twice is resolved and
            // summed once.
            List<string> barcodes = request.barcodeList.Select(o => o.FBARCODE).Distinct().ToList();

            //验证标识卡存在
            var vResult = CommonValid.ValidBarcode(this._barcodeService, barcodes, out List<BarCodeMsg<BD_BARCODERS2>> barcodeList);
            // The return flow runs the same three checks as picking, in the same order: existence,
            // type 2, then expiry date.
            if (vResult.Status == 0)
            {
                return vResult;
            }
            //验证必须是生产类型的标识卡
            vResult = CommonValid.BarcodeTypeCheck(barcodeList, 2);
            if (vResult.Status == 0)
            {
                return vResult;
            }
            //验证标识卡有效期
            vResult = CommonValid.CheckBarcodeDate(barcodeList);
            if (vResult.Status == 0)
            {
                return vResult;
            }
            //组装物料明细
            List<BarCodeMsg<BD_BARCODERS2>> detailList = barcodeList
                .Where(o => o.FBARTYPE == 2 && o.FQTY < o.FADJUSTQTY)
                .GroupBy(b => new
                {
                    b.FUSEFULDATE,//有效期
                    b.FSTOCKSTATUSID,//库存状态
                    b.FKEEPERTYPEID,//保管者类型
                    b.FKEEPERID,//保管者
                    b.FOWNERTYPEID,//货主类型
                    b.FOWNERID,//货主
                    b.FID,
                    b.FPRODUCTID,
                    b.FPRODUCTNO,
                    b.FSRCFORMID,
                    b.FSRCBILLNO,
                    b.FSRCID,
                    b.FDEPTID,
                    b.FMATERIALID,
                    b.FITEMNUMBER,
                    b.FKFDATE,
                    b.FSTOCKID,
                    b.FSTOCKLOCID,
                    b.FUNITID,
                    b.FBASEUNITID,
                    b.FSECUNITID,
                    b.FLOT,
                    b.FAUXPROPID
                })
                .Select(g => new BarCodeMsg<BD_BARCODERS2>
                {
                    FUSEFULDATE = g.Key.FUSEFULDATE,
                    FSTOCKSTATUSID = g.Key.FSTOCKSTATUSID,
                    FKEEPERTYPEID = g.Key.FKEEPERTYPEID,
                    FKEEPERID = g.Key.FKEEPERID,
                    FOWNERTYPEID = g.Key.FOWNERTYPEID,
                    FOWNERID = g.Key.FOWNERID,
                    FID = g.Key.FID,
                    FPRODUCTID = g.Key.FPRODUCTID,
                    FPRODUCTNO = g.Key.FPRODUCTNO,
                    FSRCFORMID = g.Key.FSRCFORMID,
                    FSRCBILLNO = g.Key.FSRCBILLNO,
                    FSRCID = g.Key.FSRCID,
                    FDEPTID = g.Key.FDEPTID,
                    FSRCINFO = new BD_BARCODERS2(),
                    FMATERIALID = g.Key.FMATERIALID,
                    FITEMNUMBER = g.Key.FITEMNUMBER,
                    FKFDATE = g.Key.FKFDATE,
                    FSTOCKID = g.Key.FSTOCKID,
                    FSTOCKLOCID = g.Key.FSTOCKLOCID,
                    FUNITID = g.Key.FUNITID,
                    FBASEUNITID = g.Key.FBASEUNITID,
                    FSECUNITID = g.Key.FSECUNITID,
                    FLOT = g.Key.FLOT,
                    FAUXPROPID = g.Key.FAUXPROPID,
                    FQTY = g.Sum(q => q.FQTY),
                    FBASEQTY = g.Sum(q => q.FBASEQTY),
                    FSECUNITQTY = g.Sum(q => q.FSECUNITQTY)
                })
                .ToList();
            //简单生产回库单继承源单关系，非多对一
            if (detailList.Any(o => o.FSRCFORMID.IsNullOrWhiteSpace()))
            {
                // As in picking, detailList holds type-2 cards with FQTY below FADJUSTQTY, merged
                // on the same key fields with the three quantities summed. A line with a blank
                // FSRCFORMID stops the return.
                return new RetMessage { Status = 0, Message = "简单生产回库单上游源单信息未找到，请联系管理员检查！" };
            }
            // Return lines must share one source form and one department, or the submission is
            // refused.
            if (detailList.GroupBy(b => new { b.FSRCFORMID, b.FDEPTID }).Select(g => new
            {
                g.Key.FSRCFORMID,
                g.Key.FDEPTID
            }).Count() > 1)
            {
                return new RetMessage { Status = 0, Message = "提交信息仅可选单个货单、单个部门" };
            }
            // Catches the case where filtering removed every card, since the two checks above
            // accept an empty list.
            if (detailList.Count <= 0)
            {
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            }
            string formId = detailList[0].FORMID;
            // PushDown receives the merged lines and the first line's FORMID, as in the other
            // barcode flows.
            var result = await PushDown(formId, detailList);
            var e = result as IEnumerable<KeyValuePair<string, HEAD>>;
            // Reports success only when every generated HEAD has FISSYNTOERP set. The success text
            // lists their FBILLNO values.
            if (e.All(o => o.Value.FISSYNTOERP))
            {
                return new RetMessage { Status = 1, Message = $"生成回库单({e.Select(o => o.Value.FBILLNO).ToJoinStr(",")})成功" };
            }
            return new RetMessage { Status = 0, Message = "生成回库单失败，原因：" + result.ToJson().SerializeObject("Message") };
        }

        /// <summary>
        /// 简单生产提交(入库)(SimpleProductionInStockDll)
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SimpleInStockSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // Empty input is refused up front, the same as in the other submit methods.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            }
            // Barcodes are de-duplicated before lookup, so repeated scans add no extra quantity.
            List<string> barcodes = request.barcodeList.Select(o => o.FBARCODE).Distinct().ToList();

            //验证标识卡存在
            var vResult = CommonValid.ValidBarcode(this._barcodeService, barcodes, out List<BarCodeMsg<BD_BARCODERS2>> barcodeList);
            // Stops if any barcode cannot be resolved. barcodeList then feeds the checks that
            // follow.
            if (vResult.Status == 0)
            {
                return vResult;
            }
            //验证标识平台最新卡的物料信息要与标识卡中的一致
            vResult = CommonValid.IfConsistent(barcodeList);
            // Only the in-stock flow runs IfConsistent. It sits between the existence check and
            // the type check, so material mismatches are reported before type or date errors.
            if (vResult.Status == 0)
            {
                return vResult;
            }
            //验证必须是生产类型的标识卡
            vResult = CommonValid.BarcodeTypeCheck(barcodeList, 2);
            // Same type-2 requirement as the pick and return flows.
            if (vResult.Status == 0)
            {
                return vResult;
            }
            //验证标识卡有效期
            vResult = CommonValid.CheckBarcodeDate(barcodeList);
            if (vResult.Status == 0)
            {
                return vResult;
            }
            //组装物料明细
            List<BarCodeMsg<BD_BARCODERS2>> detailList = barcodeList
                .Where(o => o.FBARTYPE == 2 && o.FQTY < o.FADJUSTQTY)
                .GroupBy(b => new
                {
                    b.FUSEFULDATE,//有效期
                    b.FSTOCKSTATUSID,//库存状态
                    b.FKEEPERTYPEID,//保管者类型
                    b.FKEEPERID,//保管者
                    b.FOWNERTYPEID,//货主类型
                    b.FOWNERID,//货主
                    b.FID,
                    b.FPRODUCTID,
                    b.FPRODUCTNO,
                    b.FSRCFORMID,
                    b.FSRCBILLNO,
                    b.FSRCID,
                    b.FDEPTID,
                    b.FMATERIALID,
                    b.FITEMNUMBER,
                    b.FKFDATE,
                    b.FSTOCKID,
                    b.FSTOCKLOCID,
                    b.FUNITID,
                    b.FBASEUNITID,
                    b.FSECUNITID,
                    b.FLOT,
                    b.FAUXPROPID
                })
                .Select(g => new BarCodeMsg<BD_BARCODERS2>
                {
                    FUSEFULDATE = g.Key.FUSEFULDATE,
                    FSTOCKSTATUSID = g.Key.FSTOCKSTATUSID,
                    FKEEPERTYPEID = g.Key.FKEEPERTYPEID,
                    FKEEPERID = g.Key.FKEEPERID,
                    FOWNERTYPEID = g.Key.FOWNERTYPEID,
                    FOWNERID = g.Key.FOWNERID,
                    FID = g.Key.FID,
                    FPRODUCTID = g.Key.FPRODUCTID,
                    FPRODUCTNO = g.Key.FPRODUCTNO,
                    FSRCFORMID = g.Key.FSRCFORMID,
                    FSRCBILLNO = g.Key.FSRCBILLNO,
                    FSRCID = g.Key.FSRCID,
                    FDEPTID = g.Key.FDEPTID,
                    FSRCINFO = new BD_BARCODERS2(),
                    FMATERIALID = g.Key.FMATERIALID,
                    FITEMNUMBER = g.Key.FITEMNUMBER,
                    FKFDATE = g.Key.FKFDATE,
                    FSTOCKID = g.Key.FSTOCKID,
                    FSTOCKLOCID = g.Key.FSTOCKLOCID,
                    FUNITID = g.Key.FUNITID,
                    FBASEUNITID = g.Key.FBASEUNITID,
                    FSECUNITID = g.Key.FSECUNITID,
                    FLOT = g.Key.FLOT,
                    FAUXPROPID = g.Key.FAUXPROPID,
                    FQTY = g.Sum(q => q.FQTY),
                    FBASEQTY = g.Sum(q => q.FBASEQTY),
                    FSECUNITQTY = g.Sum(q => q.FSECUNITQTY)
                })
                .ToList();
            //简单生产入库单继承源单关系，多对一
            if (detailList.Any(o => o.FSRCFORMID.IsNullOrWhiteSpace()))
            {
                // The grouping above matches the other two barcode flows: type 2, FQTY below
                // FADJUSTQTY, summed quantities per key. A missing source form id on any line
                // rejects the in-stock submission.
                return new RetMessage { Status = 0, Message = "简单生产入库单上游源单信息未找到，请联系管理员检查！" };
            }
            // In-stock lines are also limited to one (FSRCFORMID, FDEPTID) pair.
            if (detailList.GroupBy(b => new { b.FSRCFORMID, b.FDEPTID }).Select(g => new
            {
                g.Key.FSRCFORMID,
                g.Key.FDEPTID
            }).Count() > 1)
            {
                return new RetMessage { Status = 0, Message = "提交信息仅可选单个货单、单个部门" };
            }
            // Reached with an empty list when no card passed the quantity filter.
            if (detailList.Count <= 0)
            {
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            }
            string formId = detailList[0].FORMID;
            var result = await PushDown(formId, detailList);
            var e = result as IEnumerable<KeyValuePair<string, HEAD>>;
            // Success requires FISSYNTOERP on every returned HEAD. Otherwise the serialized reason
            // is returned.
            if (e.All(o => o.Value.FISSYNTOERP))
            {
                return new RetMessage { Status = 1, Message = $"生成入库单({e.Select(o => o.Value.FBILLNO).ToJoinStr(",")})成功" };
            }
            return new RetMessage { Status = 0, Message = "生成入库单失败，原因：" + result.ToJson().SerializeObject("Message") };
        }

        /// <summary>
        /// 简单生产提交(出库)(SimpleProductionOutStockDll)
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SimpleOutStockSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // This flow checks only for an empty list. It runs no CommonValid checks and no
            // aggregation here.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            }
            // Fixed transaction type used both to look up bill-flow rows and to tag the request.
            string tranType = "SP_OUTSTOCK";
            var e = await this._selBillRepository.QuerySelBill(request.orgID, tranType);
            // A null or empty lookup result means no bill flow is set up for request.orgID, and
            // the method returns Status 0.
            if (e == null || e.Count <= 0)
            {
                return new RetMessage { Status = 0, Message = "简单生产退库对应的出入库流程信息未找到" };
            }
            // TranType is written onto the caller's request object before it goes to the
            // repository, so the repository sees "SP_OUTSTOCK".
            request.TranType = tranType;
            // The repository's RetMessage is returned unchanged, together with the bill-flow rows
            // loaded above.
            return await this._simpleProductionRepository.SimpleOutStockSubmit(request, e);
        }
    }
}

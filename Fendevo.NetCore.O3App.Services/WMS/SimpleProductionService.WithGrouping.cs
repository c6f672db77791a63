/*
 * Checks and prepares barcode submissions for four simple production flows before a repository
 * writes them: material issue, material return, finished-goods in-stock and in-stock return
 * outbound. The issue, return and in-stock methods merge scanned lines into one row per matching
 * set of stock, owner, source-bill, material, lot, date and unit fields. Each merged row adds up
 * FQTY, FBASEQTY and FSECUNITQTY, and the merged list replaces request.barcodeList. Every method
 * then loads BOS_SELBILL flow rows for the request's organisation and a transaction type. It
 * returns a Status 0 message if there are none, and otherwise hands the request and those rows to
 * the matching repository method. SimpleOutStockSubmit skips merging and always uses the
 * transaction type "SP_OUTSTOCK".
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using System;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 主动生产出入库服务
    /// </summary>
    [MapTo(typeof(ISimpleProductionService), ServiceLifetime.Transient)]
    public class SimpleProductionService : ServiceBase<Domain.Interface.BaseEntity, ISimpleProductionRepository>,
        ISimpleProductionService, Domain.Interface.IService<Domain.Interface.BaseEntity>
    {
        /// <summary>
        /// The same instance is passed to the base constructor. SimpleInStockSubmit calls it
        /// through this field, while the issue, return and outbound methods cast the inherited
        /// repository member to ISimpleProductionRepository.
        /// </summary>
        readonly ISimpleProductionRepository _simpleProductionRepository;
        readonly ISelBillRepository _selBillRepository;

        /// <summary>
        /// Assigned in the constructor, but no method shown here calls it.
        /// </summary>
        readonly IBarcodeService _barcodeService;

        public SimpleProductionService(ISimpleProductionRepository simpleProductionRepository
            , ISelBillRepository selBillRepository,
            IBarcodeService barcodeService)
            : base(simpleProductionRepository)
        {
            Init(simpleProductionRepository);
            Init(selBillRepository);

            _simpleProductionRepository = simpleProductionRepository;
            _selBillRepository = selBillRepository;
            _barcodeService = barcodeService;
        }

        #region 简单生产投料
        /// <summary>
        /// 简单生产投料
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SimplePickMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            //按物料分组合计，要依据明细进行累加
            var groupList = request.barcodeList.GroupBy(b => new
            {
                b.FUSEFULDATE,
                b.FSTOCKSTATUSID,
                b.FKEEPERTYPEID,
                b.FKEEPERID,
                b.FOWNERTYPEID,
                b.FOWNERID,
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
                b.FAUXPROPID,

            }).Select(g => new BarCodeMsg<BD_BARCODERS2>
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
                FSECUNITQTY = g.Sum(q => q.FSECUNITQTY),
            }).Distinct().ToList<BarCodeMsg<BD_BARCODERS2>>();

            // FSRCFORMID is part of the merge key, so any scanned line without a source form
            // produces a group with a blank FSRCFORMID. A single such line rejects the whole
            // submission before any flow lookup or write happens.
            if (groupList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).Distinct().Count() > 0)
            {
                return new RetMessage(0, "简单生产投料时，必须要带上源单信息");
            }

            // From here on the repository sees only merged rows, each with a new empty
            // BD_BARCODERS2 in FSRCINFO. For example, two barcodes with the same material, lot,
            // stock location and source bill and FQTY 5 and 3 become one row with FQTY 8. A third
            // barcode that differs only in FLOT stays a separate row.
            request.barcodeList = groupList;


            // The flow rows are selected by the caller-supplied TranType. The same service method
            // can therefore post under whatever transaction type the client sends.
            List<BOS_SELBILL> selBillList = await _selBillRepository.QuerySelBill(request.orgID, request.TranType);
            // A null or empty result stops the call with Status 0, so nothing is submitted without
            // a configured flow.
            if (selBillList == null || selBillList.Count() <= 0)
            {
                return new RetMessage(0, "简单生产投料对应的出入库流程信息未找到");
            }
            // The inherited repository member is cast so that the production-specific submit
            // method can be called on it.
            var reg = ((ISimpleProductionRepository)repository);

          // The merged request and the loaded flow rows are passed on together, and the
          // repository's RetMessage is returned unchanged.
          return  await reg.SimplePickMtrlSubmit(request, selBillList);
        }
        #endregion

        #region 简单生产退料
        /// <summary>
        /// 简单生产退料
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SimpleReturnMtrlSubmit(InputBarCode<BD_BARCODERS2> request
       )
        {
            //按物料分组合计，要依据明细进行累加
            var groupList = request.barcodeList.GroupBy(b => new
            {
                b.FUSEFULDATE,
                b.FSTOCKSTATUSID,
                b.FKEEPERTYPEID,
                b.FKEEPERID,
                b.FOWNERTYPEID,
                b.FOWNERID,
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
                b.FAUXPROPID,
            }).Select(g => new BarCodeMsg<BD_BARCODERS2>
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
                FSECUNITQTY = g.Sum(q => q.FSECUNITQTY),
            }).Distinct().ToList<BarCodeMsg<BD_BARCODERS2>>();

            // The return path uses the same merge key and sums as the issue path. It makes no
            // source-bill check, so merged rows reach the repository whether or not FSRCFORMID is
            // filled.
            request.barcodeList = groupList;

            // The lookup again uses the caller's TranType. An empty result ends the call before
            // the repository is reached.
            List<BOS_SELBILL> selBillList = await _selBillRepository.QuerySelBill(request.orgID, request.TranType);
            if (selBillList == null || selBillList.Count() <= 0)
            {
                return new RetMessage(0, "简单生产投料对应的出入库流程信息未找到");
            }
            // This goes through the same cast of the inherited repository member as the issue
            // path.
            var reg = ((ISimpleProductionRepository)repository);

            // The repository result is returned unchanged to the caller.
            return await reg.SimpleReturnMtrlSubmit(request, selBillList);
        }
        #endregion 简单生产退料

        #region 生产入库(简单)
        /// <summary>
        /// 生产入库(简单)
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SimpleInStockSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // This check runs on the raw scanned lines, because the merged rows do not copy
            // FBARTYPE or FADJUSTQTY. Any line with FBARTYPE 2 whose FQTY is below FADJUSTQTY
            // rejects the whole submission. For example, FQTY 4 with FADJUSTQTY 6 is refused,
            // while equal values pass. Lines of other bar types are not checked here.
            if (request.barcodeList.Where(o => o.FBARTYPE == 2 && o.FQTY < o.FADJUSTQTY).Distinct().Count() > 0)
            {
                return new RetMessage(0, "包装数大于条码数量，不可作为装配条码进行入库,请使用拆包功能");//或者提示用户拆包
            }

            //按物料分组合计，要依据明细进行累加
            var groupList = request.barcodeList.GroupBy(b => new
            {
                b.FUSEFULDATE,
                b.FSTOCKSTATUSID,
                b.FKEEPERTYPEID,
                b.FKEEPERID,
                b.FOWNERTYPEID,
                b.FOWNERID,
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
                b.FAUXPROPID,

            }).Select(g => new BarCodeMsg<BD_BARCODERS2>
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
                FSECUNITQTY = g.Sum(q => q.FSECUNITQTY),
            }).Distinct().ToList<BarCodeMsg<BD_BARCODERS2>>();

            // As in the issue path, a single scanned line with a blank source form yields a
            // blank-keyed group and rejects the submission.
            if (groupList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).Distinct().Count() > 0)
            {
                return new RetMessage(0, "简单生产入库时，必须要带上源单信息");
            }

            // The raw list is replaced only after both checks pass. An early return leaves
            // request.barcodeList as the client sent it.
            request.barcodeList = groupList;

            // Flow rows are looked up with the caller's TranType, and a missing flow ends the call
            // with Status 0.
            List<BOS_SELBILL> selBillList = await _selBillRepository.QuerySelBill(request.orgID, request.TranType);
            if (selBillList == null || selBillList.Count() <= 0)
            {
                return new RetMessage(0, "生产退货单对应的出入库流程信息未找到");
            }

            // This calls the field directly rather than the cast base member. The repository's
            // InStockSubmit gets the merged rows.
            return await _simpleProductionRepository.InStockSubmit(request, selBillList);
        }
        #endregion

        #region 生产退库出库
        /// <summary>
        /// 生产退库出库
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SimpleOutStockSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // This is the only method here that rejects a null or empty barcode list before doing
            // anything else. Its message uses the object-initializer form of RetMessage rather
            // than the constructor.
            if (request.barcodeList == null || !(request.barcodeList.Count > 0))
            {
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            }
            // The transaction type is fixed here and ignores any TranType the client sent. It is
            // used for the flow lookup and written back to the request before submission.
            string tranType = "SP_OUTSTOCK";
            List<BOS_SELBILL> selBillList = await _selBillRepository.QuerySelBill(request.orgID, tranType);

            if (selBillList == null || selBillList.Count() <= 0)
            {
                // Nothing is written to the request if no flow is configured, so request.TranType
                // keeps the caller's value on this early return.
                return new RetMessage { Status=0,Message= "简单生产退库对应的出入库流程信息未找到" };
            }

            // The request is stamped with "SP_OUTSTOCK" so the repository sees the same type the
            // flow rows were loaded for.
            request.TranType = tranType;
            // The barcode lines are passed as scanned, with no merging, quantity sums or
            // source-bill check.
            return await (repository as ISimpleProductionRepository).SimpleOutStockSubmit(request, selBillList);
        }
        #endregion 生产退库出库
    }
}

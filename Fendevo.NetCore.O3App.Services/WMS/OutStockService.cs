/*
 * Sales-side warehouse service covering four barcode submissions and four check-related
 * operations. The four submit methods share one path: reject an empty BD_BARCODERS2 list, find
 * flow records for the organisation and a SAL_ transaction code, fail if none exist, otherwise
 * stamp the code onto the request and delegate. The checking methods (scan source bill, scan code,
 * temporary storage, check submit) use neither the flow lookup nor TranType; they only reject a
 * null input and pass everything else straight to the repository. Every method returns the
 * repository's RetMessage unchanged when its guard passes.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    [MapTo(typeof(IOutStockService), ServiceLifetime.Transient)]
    public class OutStockService : ServiceBase<BaseEntity, IOutStockRepository>, IOutStockService
    {
        /// <summary>
        /// Used only by the four submit methods; the check methods never consult flow records.
        /// </summary>
        private readonly ISelBillRepository _selBillRepository;
        public OutStockService(IOutStockRepository repository, ISelBillRepository selBillRepository) : base(repository) {
            Init(repository);
            Init(selBillRepository);
            _selBillRepository = selBillRepository;
            }

        /// <summary>
        /// 销售出库提交
        /// </summary>
        /// <param name="request">
        /// 出库日期：InDate ; 物料条码集合：List<BD_BARCODERS2>
        /// </param>
        /// <returns></returns>
        public async Task<RetMessage> SaleOutStockSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // Empty list is caught before any query; request itself must be non-null or this
            // throws.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            var TranType = "SAL_OUTSTOCK";//销售出库
            var selBillList = await _selBillRepository.QuerySelBill(request.orgID, TranType);
            // Without at least one flow record the repository call is skipped and a Failure
            // message is returned.
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "销售出库对应的出入库流程信息未找到"
                };
            }
            // Mutates the caller's object; the repository takes the type from here, not as an
            // argument.
            request.TranType = TranType;
            return await repository.SaleOutStockSubmit(request, selBillList);

        }

        /// <summary>
        /// 销售退货提交
        /// </summary>
        /// <param name="request">
        /// 出库日期：InDate ; 物料条码集合：List<BD_BARCODERS2>
        /// </param>
        /// <returns></returns>
        public async Task<RetMessage> SaleInStockSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            // Return flow mirrors SaleOutStockSubmit; only this code, the message and the target
            // repository method differ.
            var TranType = "SAL_RETURNSTOCK";//销售退货
            var selBillList = await _selBillRepository.QuerySelBill(request.orgID, TranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "销售退货对应的出入库流程信息未找到"
                };
            }
            request.TranType = TranType;
            return await repository.SaleInStockSubmit(request, selBillList);

        }

        /// <summary>
        /// 销售出库成套提交
        /// </summary>
        /// <param name="request">
        /// 出库日期：InDate ; 物料条码集合：List<BD_BARCODERS2>
        /// </param>
        /// <returns></returns>
        public async Task<RetMessage> SaleOutStockSuitSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            // Suit variants keep the same guards but use their own codes, so they look up
            // different flow records than the plain sales codes.
            var TranType = "SAL_OUTSTOCK_SUIT";//销售出库
            var selBillList = await _selBillRepository.QuerySelBill(request.orgID, TranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "销售出库对应的出入库流程信息未找到"
                };
            }
            request.TranType = TranType;
            return await repository.SaleOutStockSuitSubmit(request, selBillList);

        }

        /// <summary>
        /// 销售退货成套提交
        /// </summary>
        /// <param name="request">
        /// 出库日期：InDate ; 物料条码集合：List<BD_BARCODERS2>
        /// </param>
        /// <returns></returns>
        public async Task<RetMessage> SaleInStockSuitSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            // Same sequence as SaleOutStockSuitSubmit, ending in the repository's suit return
            // method.
            var TranType = "SAL_RETURNSTOCK_SUIT";//销售退货
            var selBillList = await _selBillRepository.QuerySelBill(request.orgID, TranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "销售退库对应的出入库流程信息未找到"
                };
            }
            request.TranType = TranType;
            return await repository.SaleInStockSuitSubmit(request, selBillList);

        }

        /// <summary>
        /// 销售出库核对扫描源单
        /// </summary>
        /// <param name="request">
        /// 请求参数
        /// </param>
        /// <returns></returns>
        public async Task<RetMessage> SaleCheckScanSourceBill(JObject request)
        {
            // Only a null JObject is rejected; its fields are not inspected here, so missing or
            // wrong keys reach the repository as sent.
            if (request == null)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            // No flow lookup and no TranType: the request is forwarded exactly as received.
            return await repository.SaleCheckScanSourceBill(request);
        }

        /// <summary>
        /// 销售出库核对扫描条码
        /// </summary>
        /// <param name="request">
        /// 请求参数
        /// </param>
        /// <returns></returns>
        public async Task<RetMessage> SaleCheckScanCode(JObject request)
        {
            // Same null-only guard as SaleCheckScanSourceBill; validating the JObject's content is
            // left to the repository.
            if (request == null)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            return await repository.SaleCheckScanCode(request);
        }

        /// <summary>
        /// 销售出库暂存
        /// </summary>
        /// AccTrueQty - 账实相符数量 UngTrueQty - 账实不符数量
        /// Location - 图片地址 Remark - 备注信息；
        /// FBILLNO - 单据编号 qmsqty - 含量数量
        /// <returns></returns>
        public async Task<RetMessage> SaleCheckTemporaryStorage(string FBILLNO,string orgID, List<BarCodeMsg<BD_BARCODERS2>> barcodeList)
        {
            // Only a null list is refused; an empty list, and any FBILLNO or orgID including null,
            // pass through to the repository.
            if (barcodeList == null)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            // Arguments are passed through unchanged and in the same order; nothing is stamped or
            // looked up first.
            return await repository.SaleCheckTemporaryStorage( FBILLNO,  orgID,  barcodeList);
        }

        /// <summary>
        /// 销售出库核对提交
        /// </summary>
        /// AccTrueQty - 账实相符数量 UngTrueQty - 账实不符数量
        /// Location - 图片地址 Remark - 备注信息；
        /// FBILLNO - 单据编号 qmsqty - 含量数量
        /// <returns></returns>
        public async Task<RetMessage> SaleCheckSubmit(string FBILLNO, string orgID, List<BarCodeMsg<BD_BARCODERS2>> barcodeList)
        {
            // Same null-only guard as SaleCheckTemporaryStorage, so an empty list still reaches
            // the repository's submit.
            if (barcodeList == null)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            // Returns whatever RetMessage the repository builds; this method adds no status of its
            // own past the guard.
            return await repository.SaleCheckSubmit(FBILLNO, orgID, barcodeList);
        }
    }
}

/*
 * Checks entrusted-processing submissions, a receipt and a material issue, each carrying
 * BD_BARCODERS5 barcodes, and forwards them to the OEM repository. Each method rejects an empty
 * barcode list, then looks up the flow records for the request's organisation and its transaction
 * code through the selection-bill repository. A missing or empty result ends with a Failure
 * message; otherwise the code is stamped onto the request and both are handed to the repository.
 * The repository's RetMessage is returned directly.
 */
using MySql.Data.MySqlClient;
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
    [MapTo(typeof(IOEMInStockService), ServiceLifetime.Transient)]
    public class OEMInStockService : ServiceBase<BaseEntity, IOEMInStockRepository>, IOEMInStockService
    {
        /// <summary>
        /// Used only for the QuerySelBill lookup; Init is called on it in the constructor as well
        /// as on the main repository.
        /// </summary>
        private readonly ISelBillRepository _selBillRepository;
        public OEMInStockService(IOEMInStockRepository repository, ISelBillRepository selBillRepository) : base(repository) {
            Init(repository);
            Init(selBillRepository);
            _selBillRepository = selBillRepository;
            }

        /// <summary>
        /// 受托入库提交
        /// </summary>
        /// <param name="request">
        /// 入库日期：InDate ; 物料条码集合：List<BD_BARCODERS5>
        /// </param>
        /// <returns></returns>
        public async Task<RetMessage> InStockSubmit(InputBarCode<BD_BARCODERS5> request)
        {
            // Guard comes first so no lookup runs for an empty submission; request must not be
            // null.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            // Receipt code; the issue method below uses STK_OEMOutStock against the same lookup.
            var TranType = "STK_OEMInStock";
            var selBillList = await _selBillRepository.QuerySelBill(request.orgID, TranType);
            // Null and empty results are handled alike, because the repository call needs at least
            // one flow record.
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "受托入库对应的出入库流程信息未找到"
                };
            }
            // The repository receives the type inside the request, so it has to be set before the
            // call.
            request.TranType = TranType;
            return await repository.InStockSubmit(request, selBillList);

        }

        /// <summary>
        /// 受托加工材料出库提交
        /// </summary>
        /// <param name="request">
        /// 出库日期：InDate ; 物料条码集合：List<BD_BARCODERS5>
        /// </param>
        /// <returns></returns>
        public async Task<RetMessage> RetStockSubmit(InputBarCode<BD_BARCODERS5> request)
        {
            // Identical guard to InStockSubmit; only the code, the message and the target
            // repository method differ.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            var TranType = "STK_OEMOutStock";
            var selBillList = await _selBillRepository.QuerySelBill(request.orgID, TranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "受托加工材料出库对应的出入库流程信息未找到"
                };
            }
            request.TranType = TranType;
            return await repository.RetStockSubmit(request, selBillList);

        }
    }
}

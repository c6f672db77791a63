/*
 * Validates production receipt and production return submissions of scanned barcodes and hands
 * them to the in-stock repository. Each submit method first rejects an empty barcode list. It then
 * asks the selection-bill repository for the flow records that match the request's organisation
 * and a fixed transaction type, and fails if there are none. Only after both checks pass does it
 * stamp that type onto the request and forward the request with the found records, returning the
 * repository's message unchanged.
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
    [MapTo(typeof(IInStockService), ServiceLifetime.Transient)]
    public class InStockService : ServiceBase<BaseEntity, IInStockRepository>, IInStockService
    {
        /// <summary>
        /// Second repository, used only to look up flow records by organisation and transaction
        /// type; the main repository is held by the base class and reached as repository.
        /// </summary>
        private readonly ISelBillRepository _selBillRepository;
        public InStockService(IInStockRepository repository, ISelBillRepository selBillRepository) : base(repository) {
            Init(repository);
            Init(selBillRepository);
            _selBillRepository = selBillRepository;
            }

        /// <summary>
        /// 生产入库提交
        /// </summary>
        /// <param name="request">
        /// 入库日期：InDate ; 物料条码集合：List<BD_BARCODERS2>
        /// </param>
        /// <returns></returns>
        public async Task<RetMessage> InStockSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // Checked before any database lookup, so an empty submission costs no query; request
            // itself must be non-null or this line throws.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            var TranType = "PRD_InStock";//生产入库
            var selBillList = await _selBillRepository.QuerySelBill(request.orgID, TranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "生产入库对应的出入库流程信息未找到"
                };
            }
            // Written onto the caller's request object only after the lookup succeeds, so the
            // repository reads the type from the request instead of a separate argument.
            request.TranType = TranType;
            return await repository.InStockSubmit(request, selBillList);

        }


        /// <summary>
        /// 生产退库提交
        /// </summary>
        /// <param name="request">
        /// 入库日期：InDate ; 物料条码集合：List<BD_BARCODERS2>
        /// </param>
        /// <returns></returns>
        public async Task<RetMessage> RetStockSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            // Same steps as InStockSubmit; only this type code, the error text and the final
            // repository method differ.
            var TranType = "PRD_ReStock";//生产退库
            var selBillList = await _selBillRepository.QuerySelBill(request.orgID, TranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "生产退库对应的出入库流程信息未找到"
                };
            }
            request.TranType = TranType;
            return await repository.RetStockSubmit(request, selBillList);

        }

    }
}

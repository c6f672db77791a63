/*
 * Submits scanned barcodes for two stock movements, and each follows the same order. It rejects an
 * empty barcode list, loads the in/out flow records for the organization and bill-type code from
 * ISelBillRepository, stamps that code on the request as TranType, then passes the request and
 * flow records to the main repository. Failed checks come back as a RetMessage with Status 0
 * rather than as exceptions.
 */
using System;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.Filter.Common;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared.Extensions;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 外购入库/外购退料
    /// </summary>
    [MapTo(typeof(ISTKInStockService), ServiceLifetime.Transient)]
    public class STKInStockService : ServiceBase<Domain.Interface.BaseEntity, ISTKInStockRepository>, ISTKInStockService
    {
        /// <summary>
        /// 出入库流程仓储
        /// </summary>
        private readonly ISelBillRepository _selBillRepository;

        /// <summary>
        /// Both repositories go through the base Init before use; the flow repository is also kept
        /// for the lookups below.
        /// </summary>
        public STKInStockService(ISTKInStockRepository repository, ISelBillRepository selBillRepository) : base(repository)
        {
            Init(repository);
            Init(selBillRepository);

            _selBillRepository = selBillRepository;
        }
        /// <summary>
        /// 外购入库提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> STKInStockSubmit(InputBarCode<BD_BARCODERS1> request)
        {
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            var st = "STK_INSTOCK";
            // The same code is used for the flow lookup and as TranType, so the two always match;
            // if no flow records are found, nothing is submitted.
            var selList = await _selBillRepository.QuerySelBill(request.orgID, st);
            if (selList == null || selList.Count <= 0)
                return new RetMessage { Status = 0, Message = "外购入库对应的出入库流程信息未找到" };
            ///单据类型
            request.TranType = st;
            return await repository.STKInStockSubmit(request, selList);

        }


        /// <summary>
        /// 外购退料提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>

        public async Task<RetMessage> PURRetStockSubmit(InputBarCode<BD_BARCODERS1> request)
        {

            if (request.barcodeList == null || request.barcodeList.Count <= 0)
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            // Same sequence as the inbound submit, with the return bill-type code and its own
            // not-found message.
            var st = "PUR_MRB";
            var selList = await _selBillRepository.QuerySelBill(request.orgID, st);
            if (selList == null || selList.Count <= 0)
                return new RetMessage { Status = 0, Message = "外购退料对应的出入库流程信息未找到" };
            ///单据类型
            request.TranType = st;
            return await repository.PURRetStockSubmit(request, selList);
        }
    }
}

/*
 * Checks purchase stock-in and purchase return submissions before passing them to the stock-in
 * repository. Each method rejects a request whose barcode list is null or empty. It then looks up
 * the stock-flow bill configuration for the request's organization and a fixed transaction type,
 * and answers with a Failure RetMessage when none is found. Only after both checks does it write
 * TranType onto the request and pass the request, with the configuration, to the matching
 * repository method, whose RetMessage it returns unchanged.
 */
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Services;
using Newtonsoft.Json.Linq;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 外购入库业务
    /// </summary>
    [MapTo(typeof(ISTKInStockService), ServiceLifetime.Transient)]
    public class STKInStockService : ServiceBase<BaseEntity, ISTKInStockRepository>, ISTKInStockService
    {
        /// <summary>
        /// Supplies the per-organization flow configuration that both submit methods need before
        /// calling the main repository.
        /// </summary>
        private readonly ISelBillRepository _selBillRepository;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repository">仓储</param>
        public STKInStockService(ISTKInStockRepository repository, ISelBillRepository selBillRepository) : base(repository)
        {
            Init(repository);
            // Init is applied to the configuration repository as well as to the main one given to
            // the base constructor.
            Init(selBillRepository);

            _selBillRepository = selBillRepository;
        }

        /// <summary>
        /// 外购入库
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> STKInStockSubmit(InputBarCode<BD_BARCODERS1> request)
        {
            // Empty input is answered with a Failure message rather than an exception; a null
            // request itself throws when barcodeList is read.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage() { Status = RetStatus.Failure, Message = "提交信息为空" };
            }

            // This transaction type is both the key for the configuration lookup and the value
            // written onto the request.
            string tranType = "STK_INSTOCK";
            List<BOS_SELBILL> selBillList = await _selBillRepository.QuerySelBill(request.orgID, tranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage() { Status = RetStatus.Failure, Message = "外购入库对应的出入库流程信息未找到" };
            }

            // TranType is set only after both checks pass, so a rejected request is returned
            // unmodified.
            request.TranType = tranType;
            return await repository.STKInStockSubmit(request, selBillList);
        }

        /// <summary>
        /// 外购退料
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> PURRetStockSubmit(InputBarCode<BD_BARCODERS1> request)
        {
            // Same checks, in the same order, as STKInStockSubmit; only the transaction type and
            // the repository method differ.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage() { Status = RetStatus.Failure, Message = "提交信息为空" };
            }

            string tranType = "PUR_MRB";
            List<BOS_SELBILL> selBillList = await _selBillRepository.QuerySelBill(request.orgID, tranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage() { Status = RetStatus.Failure, Message = "外购退料对应的出入库流程信息未找到" };
            }

            request.TranType = tranType;
            return await repository.PURRetStockSubmit(request, selBillList);
        }
    }
}

/*
 * Checks a stock transfer submission and forwards it to the transfer repository. The request must
 * carry at least one barcode, and a flow configuration must exist for its organization and the
 * fixed type 'STK_TransferManage'. Either failure comes back as a Failure RetMessage, not an
 * exception. After that the type is written onto the request and the repository's RetMessage is
 * returned.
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


namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 调拨业务
    /// </summary>
    [MapTo(typeof(ISTKTransferService), ServiceLifetime.Transient)]
    public class STKTransferService : ServiceBase<BaseEntity, ISTKTransferRepository>, ISTKTransferService
    {
        /// <summary>
        /// Provides the flow configuration that must be found before a transfer reaches the
        /// repository.
        /// </summary>
        private readonly ISelBillRepository _selBillRepository;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repository">仓储</param>
        public STKTransferService(ISTKTransferRepository repository, ISelBillRepository selBillRepository) : base(repository)
        {
            Init(repository);
            // Init is applied to the configuration repository as well as to the main one.
            Init(selBillRepository);

            _selBillRepository = selBillRepository;
        }

        /// <summary>
        /// 调拨管理
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> STKTransferSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // A null request itself throws here; only a null or empty barcode list is turned into
            // a message.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage() { Status = RetStatus.Failure, Message = "提交信息为空" };
            }

            string tranType = "STK_TransferManage";
            List<BOS_SELBILL> selBillList = await _selBillRepository.QuerySelBill(request.orgID, tranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage() { Status = RetStatus.Failure, Message = "调拨管理对应的出入库流程信息未找到" };
            }

            // Written only after both checks pass, so a rejected request keeps its original
            // TranType.
            request.TranType = tranType;
            return await repository.STKTransferSubmit(request, selBillList);
        }
    }
}

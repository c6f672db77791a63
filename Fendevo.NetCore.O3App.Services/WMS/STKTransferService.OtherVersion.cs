/*
 * Submits scanned barcodes for transfer orders. An empty list, or missing in/out flow records for
 * the organization, yields a RetMessage with Status 0. Otherwise the request is tagged with the
 * transfer bill-type code and passed to the repository with the flow records.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS {
    /// <summary>
    /// 调拨单入库/出库
    /// </summary>
    [MapTo( typeof( ISTKTransferService ), ServiceLifetime.Transient )]
    public class STKTransferService : ServiceBase<Domain.Interface.BaseEntity, ISTKTransferRepository>, ISTKTransferService
    {
        /// <summary>
        /// 出入库流程仓储
        /// </summary>
        private readonly ISelBillRepository _selBillRepository;

        /// <summary>
        /// Both repositories are passed to the base Init; the flow repository is also kept for the
        /// lookup.
        /// </summary>
        public STKTransferService( ISTKTransferRepository repository, ISelBillRepository selBillRepository ) : base(repository)
        {
            Init( repository );
            Init( selBillRepository );

            _selBillRepository = selBillRepository;
        }

        public async Task<RetMessage> STKTransferSubmit(Model.InputBarCode<Model.BD_BARCODERS2> request)
        {
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            var st = "STK_TransferManage";
            // The same code selects the flow records and becomes TranType, so the two stay in
            // step.
            var selList = await _selBillRepository.QuerySelBill(request.orgID, st);
            if (selList == null || selList.Count <= 0)
                return new RetMessage { Status = 0, Message = "调拨管理对应的出入库流程信息未找到" };
            ///单据类型
            request.TranType = st;
            return await repository.STKTransferSubmit(request, selList);
        }

    }
}

/*
 * Checks a barcode out-stock submission, loads the organization's flow records for the fixed type
 * SP_OUTSTOCK, stamps that type on the request and passes both to the repository, or returns a
 * failure message when either list is empty.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 工序条码流转服务
    /// </summary>
    [MapTo(typeof(ISimpleProductionService), ServiceLifetime.Transient)]
    public partial class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
        private readonly ISimpleProductionRepository _simpleProductionRepository;
        private readonly ISelBillRepository _selBillRepository;
        private readonly IBarcodeService _barcodeService;

        public SimpleProductionService(ISimpleProductionRepository simpleProductionRepository, ISelBillRepository selBillRepository, IBarcodeService barcodeService) : base(simpleProductionRepository)
        {
            Init(simpleProductionRepository);
            Init(selBillRepository);

            this._simpleProductionRepository = simpleProductionRepository;
            this._selBillRepository = selBillRepository;
            this._barcodeService = barcodeService;
        }

        /// <summary>
        /// 简单生产提交(出库)(SimpleProductionOutStockDll)
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SimpleOutStockSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // A null or empty barcode list fails before any repository call is made.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage { Status = RetStatus.Failure, Message = "提交信息为空" };
            }
            // This code is used for the flow lookup and as request.TranType, so both must stay in
            // step.
            string tranType = "SP_OUTSTOCK";
            var selBillList = await this._selBillRepository.QuerySelBill(request.orgID, tranType);
            // A null or empty result means no flow exists for this organization and type, so
            // nothing is submitted.
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage { Status = RetStatus.Failure, Message = "简单生产退库对应的出入库流程信息未找到" };
            }
            // TranType is overwritten only after both checks pass.
            request.TranType = tranType;
            return await this._simpleProductionRepository.SimpleOutStockSubmit(request, selBillList);
        }
    }
}

/*
 * Submits scanned barcodes for outsourced material issue and outsourced material return. Each
 * method rejects an empty barcode list, loads the organization's in/out flow records for its
 * bill-type code, records that code in TranType, and hands the request and records to the matching
 * repository method. Problems found before the repository call are returned as a RetMessage with
 * Status 0 instead of being thrown.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 委外领料 ， 委外退料
    /// </summary>
    [MapTo(typeof(ISUBPICKMTRLService), ServiceLifetime.Transient)]
    public class SUBPICKMTRLService : ServiceBase<Domain.Interface.BaseEntity, ISUBPICKMTRLRepository>, ISUBPICKMTRLService
    {
        /// <summary>
        /// 出入库流程仓储
        /// </summary>
        private readonly ISelBillRepository _selBillRepository;

        /// <summary>
        /// Both repositories go through the base Init, and the flow repository is kept for the
        /// per-request lookups.
        /// </summary>
        public SUBPICKMTRLService(ISUBPICKMTRLRepository repository, ISelBillRepository selBillRepository) : base(repository)
        {
            Init(repository);
            Init(selBillRepository);
            _selBillRepository = selBillRepository;
        }
        /// <summary>
        /// 委外领料
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SUBPICKMTRL(Model.InputBarCode<Model.BD_BARCODERS2> request)
        {
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            var st = "SUB_PICKMTRL";
            // Flow records are looked up per organization and bill-type code; null or an empty
            // list means the flow is not set up, and the request is not submitted.
            var selList = await _selBillRepository.QuerySelBill(request.orgID, st);
            if (selList == null || selList.Count <= 0)
                return new RetMessage { Status = 0, Message = "委外领料对应的出入库流程信息未找到" };
            ///单据类型
            request.TranType = st;
            return await repository.SUBPICKMTRL(request, selList);

        }

        /// <summary>
        /// 委外退料
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SUBRETURNMTRL(Model.InputBarCode<Model.BD_BARCODERS2> request)
        {
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            // Same steps as the issue path, with the return bill-type code and message.
            var st = "SUB_RETURNMTRL";
            var selList = await _selBillRepository.QuerySelBill(request.orgID, st);
            if (selList == null || selList.Count <= 0)
                return new RetMessage { Status = 0, Message = "委外退料对应的出入库流程信息未找到" };
            ///单据类型
            request.TranType = st;
            return await repository.SUBRETURNMTRL(request, selList);

        }
    }
}

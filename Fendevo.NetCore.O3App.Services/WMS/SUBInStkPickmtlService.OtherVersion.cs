/*
 * Submits scanned barcodes for outsourced receipts and outsourced returns. Each method checks the
 * barcode list, loads the in/out flow records for the organization and that method's own bill-type
 * code, sets the code as TranType, and passes the request and records to the repository. Empty
 * input or missing flow records are reported through a RetMessage with Status 0, not thrown.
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
    /// 委外入库/退货
    /// </summary>
    [MapTo(typeof(ISUBInStkPickmtlService), ServiceLifetime.Transient)]
    public class SUBInStkPickmtlService : ServiceBase<Domain.Interface.BaseEntity, ISUBInStkPickmtlRepository>, ISUBInStkPickmtlService
    {
        /// <summary>
        /// 出入库流程仓储
        /// </summary>
        private readonly ISelBillRepository _selBillRepository;

        /// <summary>
        /// Each repository is passed to the base Init; only the flow repository is also kept in a
        /// field.
        /// </summary>
        public SUBInStkPickmtlService(ISUBInStkPickmtlRepository repository, ISelBillRepository selBillRepository) : base(repository)
        {
            Init(repository);
            Init(selBillRepository);
            _selBillRepository = selBillRepository;
        }
        public async Task<RetMessage> SUBInStkPickmtl(Model.InputBarCode<Model.BD_BARCODERS2> request)
        {
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            var st = "SUB_INSTKPICKMTL";
            // The lookup uses request.orgID, so flow records are per organization; an empty result
            // stops the method before anything is submitted.
            var selList = await _selBillRepository.QuerySelBill(request.orgID, st);
            if (selList == null || selList.Count <= 0)
                return new RetMessage { Status = 0, Message = "委外入库对应的出入库流程信息未找到" };
            ///单据类型
            request.TranType = st;
            return await repository.SUBInStkPickmtl(request, selList);

        }

        public async Task<RetMessage> SUBOutStkPickmtl(Model.InputBarCode<Model.BD_BARCODERS2> request)
        {
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
                return new RetMessage { Status = 0, Message = "提交信息为空" };
            // Differs from the receipt path only in the bill-type code, the message and the
            // repository method called.
            var st = "SUB_OUTSTKPICKMTL";
            var selList = await _selBillRepository.QuerySelBill(request.orgID, st);
            if (selList == null || selList.Count <= 0)
                return new RetMessage { Status = 0, Message = "委外退货对应的出入库流程信息未找到" };
            ///单据类型
            request.TranType = st;
            return await repository.SUBOutStkPickmtl(request, selList);

        }
    }
}

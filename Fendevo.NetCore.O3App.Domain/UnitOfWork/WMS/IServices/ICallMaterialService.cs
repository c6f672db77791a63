/*
 * Declares a service contract over BaseEntity, with every member asynchronous and returning a
 * RetMessage. It covers bill info queries, submission of a list of CallMaterialSubmitHead, barcode
 * queries, and sending by a single bill number or by a list of them.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    public interface ICallMaterialService : IService<BaseEntity>
    {
        Task<RetMessage> GetCallBillInfo(GetCallMaterialBillInfoPara para);
        Task<RetMessage> CallMaterialSubmit(List<CallMaterialSubmitHead> callBills);
        Task<RetMessage> CallMaterialQueryBarcode(string barcode);
        Task<RetMessage> StartSend(string billNo);
        Task<RetMessage> SendTo(List<string> billNo);
    }
}

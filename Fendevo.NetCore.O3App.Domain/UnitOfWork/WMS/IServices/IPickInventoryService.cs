/*
 * Declares a service contract over BaseEntity, with every member asynchronous and returning a
 * RetMessage. Two members take parameter objects for detail queries and for scanning or removing
 * barcodes. The rest work on pick tasks, keyed by company id, event bill number, container number,
 * task sub-row detail id or barcode, and include scanning and error reporting.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    public interface IPickInventoryService : IService<BaseEntity>
    {
        Task<RetMessage> GetPickInventoryDetail(PickInventoryParameter para);

        Task<RetMessage> ScanOrRemoveBarcode(PickInventoryBarcodeParameter para);


        /// <summary>
        /// The meaning of the type value is not fixed by this contract, so callers must match
        /// whatever values the implementation accepts.
        /// </summary>
        Task<RetMessage> GetPickTaskList(string companyId, int type);
        Task<RetMessage> TakePickTask(string companyId, string eventBillNo);
        Task<RetMessage> GetContainerInfo(string companyId, string containerNo);
        Task<RetMessage> GetInventoryInfo(string taskSubRowDetailId);
        Task<RetMessage> QueryBarcode(string companyId, string barcode);
        Task<RetMessage> ScanBarcode(PickTaskScanBarcodePara para);
        Task<RetMessage> ErrorReport(PickTaskErrorReportPara para);
    }
}

/*
 * Declares a service contract over BaseEntity. QuerySelBill takes no arguments and returns a
 * TRAN_INFO list. Two lookups take a JObject, and CheckSubmit takes an organisation id, a tran
 * type, a bill number and a barcode list.
 */
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    public interface IBillHandleService : IService<BaseEntity>
    {
        Task<List<TRAN_INFO>> QuerySelBill();
        Task<RetMessage> QueryBillInfo(JObject data);
        Task<RetMessage> QueryBarCode(JObject data);
        Task<RetMessage> CheckSubmit(string orgID, string TranType, string fbillNo, List<BarCodeMsg<BD_BARCODERS2>> barcodeList);

    }
}

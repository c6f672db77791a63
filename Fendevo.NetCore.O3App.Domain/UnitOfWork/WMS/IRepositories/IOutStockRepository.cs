/*
 * Declares a repository contract over BaseEntity whose members are all asynchronous and all return
 * a RetMessage. Four submit methods share one signature: an InputBarCode<BD_BARCODERS2> request
 * and a BOS_SELBILL list. The check methods take either a JObject or a bill number, an
 * organisation id and a list of BarCodeMsg<BD_BARCODERS2>.
 */
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    public interface IOutStockRepository: IRepository<BaseEntity>
    {
        Task<RetMessage> SaleOutStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList);
        Task<RetMessage> SaleInStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList);
        Task<RetMessage> SaleOutStockSuitSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList);
        Task<RetMessage> SaleInStockSuitSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList);
        /// <summary>
        /// With a JObject parameter, the compiler does not check the request's field names, so
        /// callers and the implementation must agree on them.
        /// </summary>
        Task<RetMessage> SaleCheckScanSourceBill(JObject request);
        Task<RetMessage> SaleCheckScanCode(JObject request);
        Task<RetMessage> SaleCheckTemporaryStorage(string FBILLNO, string orgID, List<BarCodeMsg<BD_BARCODERS2>> barcodeList);
        Task<RetMessage> SaleCheckSubmit(string FBILLNO, string orgID, List<BarCodeMsg<BD_BARCODERS2>> barcodeList);
    }
}

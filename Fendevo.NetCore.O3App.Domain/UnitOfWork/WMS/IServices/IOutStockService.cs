/*
 * Declares a service contract over BaseEntity that mirrors IOutStockRepository member for member.
 * The four submit methods take only the InputBarCode<BD_BARCODERS2> request and drop the
 * BOS_SELBILL list. The check methods keep the same JObject, or bill number, organisation id and
 * barcode list, parameters. Every member returns a RetMessage asynchronously.
 */
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    public interface IOutStockService : IService<BaseEntity>
    {
        Task<RetMessage> SaleOutStockSubmit(InputBarCode<BD_BARCODERS2> request);
        Task<RetMessage> SaleOutStockSuitSubmit(InputBarCode<BD_BARCODERS2> request);
        Task<RetMessage> SaleInStockSubmit(InputBarCode<BD_BARCODERS2> request);
        Task<RetMessage> SaleInStockSuitSubmit(InputBarCode<BD_BARCODERS2> request);
        Task<RetMessage> SaleCheckScanSourceBill(JObject request);
        Task<RetMessage> SaleCheckScanCode(JObject request);
        Task<RetMessage> SaleCheckTemporaryStorage(string FBILLNO, string orgID, List<BarCodeMsg<BD_BARCODERS2>> barcodeList);
        Task<RetMessage> SaleCheckSubmit(string FBILLNO, string orgID, List<BarCodeMsg<BD_BARCODERS2>> barcodeList);
    }
}

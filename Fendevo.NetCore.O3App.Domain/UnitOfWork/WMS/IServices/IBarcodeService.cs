/*
 * Declares a service contract over BaseEntity for barcode work: lookups by barcode and
 * organisation, splitting, merging, updating, boxing and unboxing, and imports. Every member is
 * asynchronous. All return a RetMessage except GetBarCodeMsg, which returns a BarCodeMsg.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    public interface IBarcodeService: IService<BaseEntity>
    {
        /// <summary>
        /// billType defaults to an empty string, so callers may leave it out.
        /// </summary>
        Task<BarCodeMsg> GetBarCodeMsg(string barcode, string orgId, string billType = "");
        /// <summary>
        /// Here billType is an int, whereas GetBarCodeMsg takes it as a string.
        /// </summary>
        Task<RetMessage> GetBarcodeInfo(string barcode, int billType, string orgId, bool isMix);
        Task<RetMessage> GetMESWorkOrderInfo(string barcode);
        Task<RetMessage> GetStockTakingBarcodeInfo(string barcode, string orgId);
        Task<RetMessage> GetBarcodeInfoIsAdd(string barcode, string orgId, bool isMix);
        Task<RetMessage> SplitBarcode(SplitInputDto inputDto);
        Task<RetMessage> MergeBarcode(MergeInputDto inputDto);
        Task<RetMessage> UpBarcodeInfo(UpBarCodeInfoDto inputDto);
        Task<RetMessage> InBox(InBoxInputDto inputDto);
        Task<RetMessage> OutBox(OutBoxInputDto inputDto);
        Task<RetMessage> ImportBarCode(ImportBarcodeDto inputDto);
        Task<RetMessage> ImportStockTakingBarCode(ImportBarcodeDto inputDto);
    }
}

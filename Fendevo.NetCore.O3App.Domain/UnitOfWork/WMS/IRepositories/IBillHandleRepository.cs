using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    /// <summary>
    /// Query members take a JObject, while CheckSubmit takes typed arguments and barcode messages.
    /// All except QuerySelBill wrap their outcome in RetMessage.
    /// </summary>
    public interface IBillHandleRepository : IRepository<BaseEntity>
    {
        /// <summary>
        /// 出入库业务类型
        /// </summary>
        /// <returns></returns>
        Task<List<TRAN_INFO>> QuerySelBill();

        /// <summary>
        /// 查询单据
        /// </summary>
        /// <returns></returns>
        Task<RetMessage> QueryBillInfo(JObject data);

        /// <summary>
        /// 查询条码
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        Task<RetMessage> QueryBarCode(JObject data);

        /// <summary>
        /// 校验提交
        /// </summary>
        /// <param name="orgID"></param>
        /// <param name="tranType"></param>
        /// <param name="fbillNo"></param>
        /// <param name="barcodeList"></param>
        /// <returns></returns>
        Task<RetMessage> CheckSubmit(string orgID, string tranType, string fbillNo, List<BarCodeMsg<BD_BARCODERS2>> barcodeList);
    }
}

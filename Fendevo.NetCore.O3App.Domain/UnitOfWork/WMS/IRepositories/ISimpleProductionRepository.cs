/*
 * Declares a repository contract over BaseEntity that mixes context-bound helpers with a submit
 * method and a synchronous unit quantity conversion. The helpers cover barcode check lookup,
 * transactional SQL execution and bill number creation.
 */
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    public interface ISimpleProductionRepository: IRepository<BaseEntity>
    {
        /// <summary>
        /// These three members take an explicit APPServerContext, so the caller decides which
        /// context they run against. The other members take none.
        /// </summary>
        Task<List<BarcodeCheckInfo>> GetBarcodeCheckInfoAsync(APPServerContext dbContext, string barcode);
        Task<int> ExecuteTransactionAsync(APPServerContext dbContext, List<string> sqlStrList);
        /// <summary>
        /// Unlike the other two context-bound members, this one is synchronous and returns the bill
        /// number string directly.
        /// </summary>
        string CreateBillNo(APPServerContext dbContext, string strJson, int billType);

        Task<RetMessage> SimpleOutStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList);

        decimal GetQty2(string materialId, string unitFrom, string unitTo, decimal qty);
    }
}

/*
 * Declares a repository contract over BaseEntity with two asynchronous submit members, each taking
 * an InputBarCode<BD_BARCODERS1> request and a BOS_SELBILL list, and each returning a RetMessage.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    public interface ISTKInStockRepository: IRepository<BaseEntity>
    {
        Task<RetMessage> STKInStockSubmit(InputBarCode<BD_BARCODERS1> request, List<BOS_SELBILL> selBillList);
        Task<RetMessage> PURRetStockSubmit(InputBarCode<BD_BARCODERS1> request, List<BOS_SELBILL> selBillList);
    }
}

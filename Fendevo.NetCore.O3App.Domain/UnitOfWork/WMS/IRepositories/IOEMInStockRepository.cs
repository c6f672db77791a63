/*
 * Declares a repository contract over BaseEntity with two asynchronous members, each taking an
 * InputBarCode<BD_BARCODERS5> request and a BOS_SELBILL list, and each reporting its outcome as a
 * RetMessage.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    public interface IOEMInStockRepository: IRepository<BaseEntity>
    {
        Task<RetMessage> InStockSubmit(InputBarCode<BD_BARCODERS5> request, List<BOS_SELBILL> selBillList);
        Task<RetMessage> RetStockSubmit(InputBarCode<BD_BARCODERS5> request, List<BOS_SELBILL> selBillList);
    }
}

/*
 * Declares a repository contract over BaseEntity with two asynchronous members of identical
 * signature: each takes an InputBarCode<BD_BARCODERS2> request and a BOS_SELBILL list and returns
 * a RetMessage.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    public interface ISUBInStkPickmtlRepository : IRepository<BaseEntity>
    {
        Task<RetMessage> SUBInStkPickmtl(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList);
        Task<RetMessage> SUBOutStkPickmtl(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList);
    }
}

/*
 * Declares a repository contract over BaseEntity with two asynchronous members: one maps an
 * STKStockScheme to a QuerySourceInvPrgReturnDto, the other submits a Barcode_Inv and returns a
 * string.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    public interface ISTKStockSchemeRepository : IRepository<BaseEntity>
    {
        Task<QuerySourceInvPrgReturnDto> QuerySourceInvPrg(STKStockScheme SData);

        Task<string> SubmitBill(Barcode_Inv SData);
    }
}

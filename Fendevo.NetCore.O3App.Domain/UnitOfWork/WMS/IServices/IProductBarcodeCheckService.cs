/*
 * Declares a service contract over BaseEntity with one asynchronous member that takes a
 * ProductBarcodeCheckRequest list and returns a bool.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    public interface IProductBarcodeCheckService : IService<BaseEntity>
    {
       Task<bool> SubmitSave(List<ProductBarcodeCheckRequest> input);
    }
}

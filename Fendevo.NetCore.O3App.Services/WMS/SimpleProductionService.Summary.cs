using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model.EFModel;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model.OutputModel;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 简易生产扫描条码
    /// </summary>
    [MapTo(typeof(ISimpleProductionService), ServiceLifetime.Transient)]
    public class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
    }
}

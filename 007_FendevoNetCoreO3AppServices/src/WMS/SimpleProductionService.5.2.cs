using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 工序条码流转服务
    /// </summary>
    [MapTo(typeof(ISimpleProductionService), ServiceLifetime.Transient)]
    public partial class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
    }
}

using Fendevo.NetCore.O3App.Domain.Interface.Entities.WMS;

using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.Queries;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    [MapTo(typeof(ISimpleProductionService), ServiceLifetime.Transient)]

    public partial class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
      
    }
}

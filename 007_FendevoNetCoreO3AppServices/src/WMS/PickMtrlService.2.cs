using System.Data.Common;
using Fendevo.Data.Common;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Exceptions;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    [MapTo(typeof(IPickMtrlService), ServiceLifetime.Transient)]
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
    }
}

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
    }
}

/*
 * Exposes a single OpenWin operation over IPublicRepository, rejecting a null request with an
 * O3AppException carrying 400 and otherwise passing the JObject through unchanged.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;


using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.IRepositories;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Public.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Public.IRepositories;
using MapToAttribute = Fendevo.NetCore.O3App.Shared.MapToAttribute;

namespace Fendevo.NetCore.O3App.Services.Public
{
    [MapTo(typeof(IPublicService), ServiceLifetime.Transient)]
    public class PublicService : ServiceBase<BaseEntity, IPublicRepository>, IPublicService
    {
        public PublicService(IPublicRepository repository) : base(repository)
        {
            this.Init(repository);
        }

        /// <summary>
        /// Not async, so the null check throws synchronously to the caller, and the repository's
        /// task is returned as is rather than awaited; any failure inside it surfaces only when the
        /// caller awaits.
        /// </summary>
        public Task<object> OpenWin(JObject request)
        {
            if (request == null)
            {
                throw new O3AppException("保存质检单参数不可为空", 400);
            }
            return repository.OpenWin(request);
        }

    }
}

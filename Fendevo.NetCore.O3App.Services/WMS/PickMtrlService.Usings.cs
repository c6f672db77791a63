using ODK.WPF.Helper;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Context;
using Fendevo.NetCore.O3App.Domain.Entity.WMS06;
using Fendevo.NetCore.O3App.Domain.Entity.WMS06.Views;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.DomainService;
using Fendevo.NetCore.O3App.Mtrl.Service;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Security.Claims;
using Newtonsoft.Json;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Realization;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    [MapTo(typeof(IPickMtrlService), ServiceLifetime.Transient)]
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
    }
}

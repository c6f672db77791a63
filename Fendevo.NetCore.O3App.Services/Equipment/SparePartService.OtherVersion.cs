/*
 * Application service for spare parts that checks incoming requests and passes them to the
 * spare-part repository, which does the actual querying, storage and inventory work. The inventory
 * path first loads the current user's details through the system configuration repository and
 * hands them to the spare-part repository before delegating. Invalid input is rejected with an
 * O3AppException carrying status 400.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Shared;
using System.Linq;
using System.Linq.Expressions;
using Fendevo.NetCore.O3App.Domain;
using Newtonsoft.Json;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Shared.Algorithm;
using Fendevo.NetCore.O3App.Domain.Entity.BaseData;
using Fendevo.NetCore.O3App.Domain.Entity.Equipment;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IServices;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;

namespace Fendevo.NetCore.O3App.Services.Equipment
{
    /// <summary>
    /// Registered as transient, so each resolution gets its own instance and its own login-info
    /// state.
    /// </summary>
    [MapTo(typeof(ISpareParService), ServiceLifetime.Transient)]
    public class SparePartService : ServiceBase<BaseEntity, ISpareParRepository>, ISpareParService
    {
        private readonly ISysConfigDataRepository _sysConfigDataRepository;
        public SparePartService(ISpareParRepository repository, ISysConfigDataRepository sysConfigDataRepository) : base(repository)
        {
            this._sysConfigDataRepository = sysConfigDataRepository;
            // Both repositories go through Init, so the system configuration repository used for
            // the user lookup is set up as well.
            Init(repository);
            Init(sysConfigDataRepository);
        }

        /// <summary>
        /// The dynamic filter object is passed through unchecked, and the repository result is
        /// returned as is.
        /// </summary>
        public async Task<List<GetSparePart>> GetSparePart(dynamic data) {
            return await (repository as ISpareParRepository).GetSparePart(data);
        }

        /// <summary>
        /// 备件基础数据相关方法
        /// </summary>

        public async Task<String> SparePartStorage(SparePartStorage SData) 
        {
            // All three checks run before any repository call, so a rejected request never reaches
            // the store.
            if (SData.data == null ) { throw new O3AppException("传参信息错误，未定义", 400); }
            if (SData.SData == null || SData.SData.Count == 0 ) { throw new O3AppException("传输参数错误，提交项目未定义", 400); }
            // A category value is required here but not in SparePartInventory.
            if (String.IsNullOrEmpty(SData.basicType)) { throw new O3AppException("类别信息错误，值设定有误", 400); }
            return await (repository as ISpareParRepository).SparePartStorage(SData);

        }

        public async Task<String> SparePartInventory(SparePartStorage SData) 
        {
            // The user lookup runs before the input checks, so even a request that is then
            // rejected still queries the current user's details.
            UpdataLoginInfo(repository, await _sysConfigDataRepository.QueryLoginUserInfo(LoginInfo.UserID));
            if (SData.data == null)  { throw new O3AppException("传参信息错误，未定义", 400); }
            // An empty or missing item list is rejected, as in SparePartStorage.
            if (SData.SData == null || SData.SData.Count <=0 ) { throw new O3AppException("录入信息为空", 400); }
            return await (repository as ISpareParRepository).SparePartInventory(SData);
        }
    }
}

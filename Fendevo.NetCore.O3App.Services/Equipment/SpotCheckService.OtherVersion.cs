/*
 * Validates equipment spot-check requests and hands them to the spot-check repository, which does
 * the querying and saving. Each public method parses or unpacks its input, throws an
 * O3AppException with status 400 when a required value is empty or missing, and then forwards the
 * original argument unchanged to the repository method of the same name. Only the task search
 * first loads the current user's record from the system-config repository and applies it to the
 * repository.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.Models.JsonClass;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.Equipment
{
    [MapTo(typeof(IDspotcheckService), ServiceLifetime.Transient)]
    public class SpotCheckService : ServiceBase<BaseEntity, IDspotcheckRepository>, IDspotcheckService
    {
        /// <summary>
        /// Kept only so the task search can look up the logged-in user; the constructor also passes
        /// it to Init.
        /// </summary>
        private readonly ISysConfigDataRepository _sysConfigDataRepository;
        public SpotCheckService(IDspotcheckRepository repository, ISysConfigDataRepository sysConfigDataRepository)
            : base(repository)
        {
            this._sysConfigDataRepository = sysConfigDataRepository;
            Init(repository);
            Init(sysConfigDataRepository);
        }

        /// <summary>
        /// 获取点检任务
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<List<GETSPOTCHECK>> SpotTaskSearch(dynamic data)
        {
            // This lookup runs before any validation, so it happens even for requests that are
            // rejected below.
            UpdataLoginInfo(repository, await _sysConfigDataRepository.QueryLoginUserInfo(LoginInfo.UserID));

            // The dynamic input is re-serialized and parsed into a copy that is used only for
            // checks; a value is rejected only when its string form is exactly empty.
            dynamic json = JsonOperator.JsonDeserialize<object>(data.ToString());
            if (json.pageSize.ToString() == "")
            {
                throw new O3AppException("页码信息参数错误，值设定有误", 400);
            }
            if (json.pageIndex.ToString() == "")
            {
                throw new O3AppException("每页显示数量参数错误，值设定有误", 400);
            }
            if (json.searchType.ToString() == "")
            {
                throw new O3AppException("查询参数错误，值设定有误", 400);
            }

            // The original dynamic data, not the parsed copy, goes to the repository.
            var result = await (repository as IDspotcheckRepository).SpotTaskSearch(data);
            return result;
        }

        /// <summary>
        /// 得到与设备绑定的点检任务
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<List<GETSPOTCHECK>> SpotTaskSearchDetail(dynamic data)
        {
            //Finterid 设备内码
            dynamic json = JsonOperator.JsonDeserialize<object>(data.ToString());
            // Unlike the task search, this path does not refresh login info before querying.
            if (json.finterid.ToString() == "")
            {
                throw new O3AppException("内码参数信息为空", 400);
            }
            var result =await (repository as IDspotcheckRepository).SpotTaskSearchDetail(data);
            return result;
        }

        /// <summary>
        /// 提交点检项
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, object>> SpotTaskSubmit(SpotCheckType SData)
        {
            List<Dictionary<string, object>> listData = SData.SData;

            bool isCreateRepair = SData.IsCreateRepair;
            string repairNote = SData.RepairNote;
            // Only null is rejected; an empty note passes, so a valid request must still include
            // the field.
            if (repairNote==null)
            {
                throw new O3AppException("传参信息错误，未定义", 400);
            }
            // A null or empty item list is refused before any repository call.
            if (listData == null || listData.Count<=0)
            {
                throw new O3AppException("传输参数错误，点检项目为空", 400);
            }

             // The whole request object is forwarded, including the repair flag and note read
             // above.
             var res= await (repository as IDspotcheckRepository).SpotTaskSubmit(SData);
            return res;
        }
    }
}

/*
 * Validates incoming equipment spot-check requests and passes them on to the spot-check
 * repository, which searches tasks, loads a task's detail and submits check results. Each method
 * unpacks its input and throws an O3AppException with status 400 when a required value is empty or
 * missing. Otherwise it returns the repository's result unchanged. Only the task search loads the
 * login user's info from the system-config repository first.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Services.BaseData;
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
        /// Used only to look up the login user's info before a task search.
        /// </summary>
        private readonly ISysConfigDataRepository _sysConfigDataRepository;
        public SpotCheckService(IDspotcheckRepository repository, ISysConfigDataRepository sysConfigDataRepository)
            : base(repository)
        {
            _sysConfigDataRepository = sysConfigDataRepository;
            Init(repository);
            Init(sysConfigDataRepository);
        }

        /// <summary>
        /// 获取点检任务
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<List<GETSPOTCHECK>> SpotTaskSearch(dynamic data)
        {
            // Looks up the current user by LoginInfo.UserID and passes that info, with the
            // spot-check repository, to UpdataLoginInfo before the query runs.
            UpdataLoginInfo(repository, await _sysConfigDataRepository.QueryLoginUserInfo(this.LoginInfo.UserID));

            // The parsed copy is used only for the checks below; the repository still receives the
            // original data.
            var _data = JsonOperator.JsonDeserialize<object>(data.ToString());

            // Appending "" turns a null value into "", so null and empty values both raise the 400
            // error.
            if ((_data.pageSize + "") == "")
                throw new O3AppException("页码信息参数错误，值设定有误", 400);

            if ((_data.pageIndex + "") == "")
                throw new O3AppException("每页显示数量参数错误，值设定有误", 400);

            if ((_data.searchType + "") == "")
                throw new O3AppException("查询参数错误，值设定有误", 400);

            List<GETSPOTCHECK> spotcheckLsit = await repository.SpotTaskSearch(data);

            return spotcheckLsit;

        }

        /// <summary>
        /// 获取点检任务详情
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<List<GETSPOTCHECK>> SpotTaskSearchDetail(dynamic data)
        {
            var _data = JsonOperator.JsonDeserialize<object>(data.ToString());
            // ToString is called directly here, so only a non-null finterid reaches the
            // empty-string comparison.
            if (_data.finterid.ToString() == "") throw new O3AppException("内码参数信息为空", 400);

            var spotcheckList = await repository.SpotTaskSearchDetail(data);

            return spotcheckList;
        }

        /// <summary>
        /// 点检任务提交
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<Dictionary<string, object>> SpotTaskSubmit(SpotCheckType SData)
        {
            var datalist = SData.SData;
            var isCreateRepair = SData.IsCreateRepair;
            var repairNote = SData.RepairNote;

            // A null RepairNote is rejected whatever IsCreateRepair holds, while an empty string
            // passes.
            if (repairNote is null)
            {
                throw new O3AppException("传参信息错误，未定义", 400);
            }

            if (datalist == null || datalist.Count <= 0)
            {
                throw new O3AppException("传输参数错误，点检项目为空", 400);
            }


            // The whole SpotCheckType goes to the repository, not the locals unpacked above.
            return await repository.SpotTaskSubmit(SData);
        }


    }
}

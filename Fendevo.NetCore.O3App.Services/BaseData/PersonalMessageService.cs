/*
 * Checks personal message requests before they reach the repository. Reading and counting messages
 * require a user id in the request, and status updates require message numbers and an allowed
 * operation type. When a check fails, the method throws a plain Exception with a Chinese message.
 * Otherwise it forwards its original argument to IPersonalMessageRepository and returns the result
 * unchanged.
 */
using System;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain;
using System.Data.Common;
using Fendevo.Data;
using MySql.Data.MySqlClient;
using Fendevo.NetCore.O3App.Shared.Utils;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Domain.Enums.ReportCodes;
using Microsoft.AspNetCore.Http;
using Microsoft.CSharp.RuntimeBinder;
using Fendevo.NetCore.O3App.Services.CommonFunction;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Services.BaseData
{
    [MapTo(typeof(IPersonalMessageService), ServiceLifetime.Transient)]
    public class PersonalMessageService : ServiceBase<SYS_PRESONINFO, IPersonalMessageRepository>, IPersonalMessageService
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public PersonalMessageService(IPersonalMessageRepository repository)
            : base(repository)
        {
            Init(repository);
        }

        /// <summary>
        /// 查询所有的消息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<GetPersonalMessage> GetAllPersonalMessage(object data)
        {
            // The argument is turned into a string and parsed into a dynamic object only to check
            // userId. The repository receives the original object, not this parsed copy.
            var paramaters = data.ToString().JsonDeserialize<dynamic>();

            if (paramaters.userId == null)
            {
                throw new Exception("登录人不能为空!");
            }

            return await this.repository.GetAllPersonalMessage(data);
        }



        /// <summary>
        /// 更新个人信息的状态
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<GetPersonalMessage> UpdatePersonalMessage(UpdatePersonalMeaasge data)
        {
            // A null or empty list of message numbers is rejected before the type is checked, so a
            // request missing both reports only the list error.
            if (data.MeaasgeNoList.IsNullOrEmpty())
            {
                throw new Exception("请传入更新的消息编号");
            }

            // Only types 3 and 4 pass. For example, a Type of 0 or 1 throws here, and the
            // repository never sees that request.
            if (data.Type != 3 && data.Type != 4)
            {
                throw new Exception("操作类型必须是3 ,或者4");
            }

            return await this.repository.UpdatePersonalMessage(data);
        }


        /// <summary>
        /// 查询未读的消息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<dynamic> GetCountUnReadPersonalMessage(object data)
        {
            // This is the same userId check as in GetAllPersonalMessage. The result is typed
            // dynamic because the repository's value is passed through without a fixed shape.
            var paramaters = data.ToString().JsonDeserialize<dynamic>();

            if (paramaters.userId == null)
            {
                throw new Exception("登录人不能为空!");
            }

            return await this.repository.GetCountUnReadPersonalMessage(data);
        }

        
    }
}

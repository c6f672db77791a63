/*
 * Checks personal-message requests and then passes them to IPersonalMessageRepository. The read
 * and count paths only check that a userId is present. The update path checks the message number
 * list and the operation type. Every check runs before the repository is called, so a rejected
 * request never reaches the database layer.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.BaseData
{
    [MapTo(typeof(IPersonalMessageService), ServiceLifetime.Transient)]
    public class PersonalMessageService : ServiceBase<SYS_PRESONINFO, IPersonalMessageRepository>, IPersonalMessageService
    {
        public PersonalMessageService(IPersonalMessageRepository repository) : base(repository)
        {
            this.Init(repository);
        }

        public async Task<GetPersonalMessage> GetAllPersonalMessage(object data)
        {
            // The request object is turned into text and then parsed into a dynamic object only so
            // it can be checked; the original data, not getData, is what goes to the repository.
            var getData = JsonOperator.JsonDeserialize<dynamic>(data.ToString());
            // A missing userId property and a null userId both compare equal to null here and stop
            // the call.
            if (getData.userId == null)
            {
                throw new Exception("登录人不能为空!");
            }
            return await ((IPersonalMessageRepository)this.repository).GetAllPersonalMessage(data);
        }

        public async Task<GetPersonalMessage> UpdatePersonalMessage(UpdatePersonalMeaasge data)
        {
            // A null list and an empty list are both rejected.
            if (data.MeaasgeNoList.IsNullOrEmpty())
            {
                throw new Exception("请传入更新的消息编号");
            }
            // Only types 3 and 4 are accepted; for example, Type 2 throws here before any
            // repository call.
            if (data.Type != 3 && data.Type != 4)
            {
                throw new Exception("操作类型必须是3 ,或者4");
            }
            return await ((IPersonalMessageRepository)this.repository).UpdatePersonalMessage(data);
        }

        public async Task<dynamic> GetCountUnReadPersonalMessage(object data)
        {
            var getData = JsonOperator.JsonDeserialize<dynamic>(data.ToString());
            // This is the same userId check as in GetAllPersonalMessage, so the count query also
            // needs a logged-in user.
            if (getData.userId == null)
            {
                throw new Exception("登录人不能为空!");
            }
            return await ((IPersonalMessageRepository)this.repository).GetCountUnReadPersonalMessage(data);
        }
    }
}

/*
 * Handles spare-part requests by passing them to ISpareParRepository. Queries go straight through,
 * while storage and inventory submissions are first checked and, if invalid, rejected with
 * O3AppException code 400 before the repository is called. The inventory path also looks up the
 * logged-in user through the config-data repository and applies that info to the spare-part
 * repository before it checks the input.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Services.Equipment
{
    [MapTo(typeof(ISpareParService))]
    public class SparePartService : ServiceBase<BaseEntity, ISpareParRepository>, ISpareParService
    {
        private readonly ISysConfigDataRepository _sysConfigDataRepository;

        public SparePartService(ISpareParRepository repository,
            ISysConfigDataRepository sysConfigDataRepository) : base(repository)
        {
            _sysConfigDataRepository = sysConfigDataRepository;

            Init(repository);
            Init(sysConfigDataRepository);
        }

        public async Task<List<GetSparePart>> GetSparePart(dynamic? data)
        {
            return await repository.GetSparePart(data);
        }

        public async Task<string> SparePartStorage(SparePartStorage SData)
        {
            // Storage needs data, a non-empty SData list and a non-empty basicType. The checks run
            // in that order, so the first one that fails decides the message.
            if (SData.data == null)
            {
                throw new O3AppException("传参信息错误，未定义",400);
            }
            if (SData.SData == null || SData.SData.Count == 0)
            {
                throw new O3AppException("传输参数错误，提交项目未定义", 400);
            }
            if (string.IsNullOrEmpty(SData.basicType))
            {
                throw new O3AppException("类别信息错误，值设定有误", 400);
            }
            return await repository.SparePartStorage(SData);
        }

        public async Task<string> SparePartInventory(SparePartStorage SData)
        {
            // The user lookup and update run before validation, so they happen even when the input
            // is later rejected.
            var UserInfo = await _sysConfigDataRepository.QueryLoginUserInfo(LoginInfo.UserID);
            UpdataLoginInfo(repository, UserInfo);

            if (SData.data == null)
            {
                throw new O3AppException("传参信息错误，未定义", 400);
            }
            // Unlike storage, inventory does not check basicType.
            if (SData.SData == null || SData.SData.Count <= 0)
            {
                throw new O3AppException("录入信息为空", 400);
            }
            return await repository.SparePartInventory(SData);
        }
    }
}

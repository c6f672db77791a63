/*
 * Service-side configuration and base-data calls, matching ISysConfigDataRepository mostly by
 * name, with a few signatures that differ from it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices
{
    public interface ISysConfigDataService : IService<BaseEntity>
    {
        Task<TBdAppversion> GetLatestAppInfo(int apkType);
        Task<List<T_BAS_IMAGEPAGEVIEW>> GetAllImagePageView();
        Task<List<T_BD_STOCK>> GetAllStock(Dictionary<string, string> paramaters);
        /// <summary>
        /// Takes a parameter dictionary, whereas the repository method takes one string finterid,
        /// so the two signatures do not line up directly.
        /// </summary>
        Task<List<BD_FLEXVALUES>> GetAllFlexValues(Dictionary<string,string> paramaters);
        /// <summary>
        /// Takes everything in one dictionary, while the repository version expects a date string
        /// and an identifier as separate arguments.
        /// </summary>
        Task<List<T_BD_PERSONDIARY>> GetAllPersonDiary(Dictionary<string, string> paramaters);

        /// <summary>
        /// Spelled UpdatePersonDiary here but UpDatePersonDiary on the repository, so each
        /// interface's own spelling must be used.
        /// </summary>
        Task<List<T_BD_PERSONDIARY>> UpdatePersonDiary(T_BD_PERSONDIARY diary);

        Task<string> DeletePersonDiary(string interId);

        Task<List<T_BD_PERSONALMATTERS>> GetAllPersonalMatters();

        Task<List<T_BD_PERSONALMATTERS>> UpdatePersonalMatters(JObject data);

        Task<List<Basic>> QueryALLResource(Dictionary<string, string> paramaters);
        Task<LoginRequest> QueryLoginUserInfo(string useNO);

        /// <summary>
        /// The only member with no repository counterpart; it takes an ASP.NET Core IFormFile and
        /// returns a string.
        /// </summary>
        Task<string> Upload(IFormFile file);

        Task<List<SysPrintData>> SysPrintIteam(SysPrintIteam SData);
        Task<List<Basic>> SysPrintBluetooth(SysPrintIteam SData);
    }
}

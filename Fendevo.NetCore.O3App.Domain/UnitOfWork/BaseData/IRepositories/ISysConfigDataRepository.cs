/*
 * Groups unrelated base-data reads and writes under BaseEntity rather than one table. Several
 * methods take a string-to-string parameter dictionary. The flex-value and diary lookups take
 * plain strings here, unlike their matching service methods.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories
{
    public interface ISysConfigDataRepository : IRepository<BaseEntity>
    {
        Task<TBdAppversion> GetLatestAppInfo(int apkType);
        Task<List<T_BAS_IMAGEPAGEVIEW>> GetAllImagePageView();
        Task<List<T_BD_STOCK>> GetAllStock(Dictionary<string, string> paramaters);
        Task<List<BD_FLEXVALUES>> GetAllFlexValues(string finterid);
        /// <summary>
        /// Takes the date and the identifier as two separate strings. The service version receives
        /// its input as one dictionary instead.
        /// </summary>
        Task<List<T_BD_PERSONDIARY>> GetAllPersonDiary(string dateTime, string finterID);

        Task<List<T_BD_PERSONDIARY>> UpDatePersonDiary(T_BD_PERSONDIARY diary);
        /// <summary>
        /// Deletes by a string identifier and answers with a string rather than a count.
        /// </summary>
        Task<string> DeletePersonDiary(string interId);

        Task<List<T_BD_PERSONALMATTERS>> GetAllPersonalMatters();

        /// <summary>
        /// Accepts a raw JObject, so field names are only checked at run time.
        /// </summary>
        Task<List<T_BD_PERSONALMATTERS>> UpdatePersonalMatters(JObject data);

        Task<List<Basic>> QueryALLResource(Dictionary<string, string> paramaters);

        Task<LoginRequest> QueryLoginUserInfo(string useNO);

        Task<List<SysPrintData>> SysPrintIteam(SysPrintIteam data);

        Task<List<Basic>> SysPrintBluetooth(SysPrintIteam data);

    }
}

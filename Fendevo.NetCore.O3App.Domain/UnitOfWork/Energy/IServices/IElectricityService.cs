/*
 * Energy service with nine calls, all returning a RetMessage wrapper. Three take an id plus start
 * and end dates as strings, so the compiler does not check the date format.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Energy.IServices
{
    public interface IElectricityService : IService<BaseEntity>
    {
        /// <summary>
        /// eType is a plain int; no enum or value range for it appears in this interface.
        /// </summary>
        Task<RetMessage> getTreeList(int eType);
        Task<RetMessage> getElectricityOverView(string id);
        Task<RetMessage> getUnitByPointNbr(string PointNbr);
        Task<RetMessage> getWaterOverView(string id);
        Task<RetMessage> getGasOverView(string id);
        Task<RetMessage> getElectList(string id, string startdate, string enddate);
        Task<RetMessage> getHistoryData(string boxNbr);
        Task<RetMessage> getWaterList(string id, string startdate, string enddate);
        Task<RetMessage> getGasList(string id, string startdate, string enddate);

    }
}

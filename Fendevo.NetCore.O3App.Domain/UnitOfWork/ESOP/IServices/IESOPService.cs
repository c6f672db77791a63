/*
 * Two ESOP service calls. One takes the ESOPRequest imported under the ESOP_ESOP alias and returns
 * an untyped object; the other takes a station code.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Models.ESOP;
using System.Threading.Tasks;
using ESOP_ESOP = Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.ESOP.ESOPRequest;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.IServices
{
    public interface IESOPService : IService<BaseEntity>
    {
        Task<object> GetAnnounceAndFile(ESOP_ESOP request);
        Task<ESopStationResponse> GetSourceAndCode(string stationCode);
    }
}

/*
 * Service counterpart of IRepairOrderRepository. Its ten signatures match the repository one for
 * one, so changing a model type means changing both interfaces together.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IServices
{
    public interface IRepairOrderService : IService<BaseEntity>
    {
        Task<List<GetEquipmentBasic>> GetEquipmentBasicData(object data);
        Task<List<GetRpairOrder>> RepairOrder(object data);
        Task<List<GetMaintenanceOrder>> MaintenanceOrder(object data);
        Task<Dictionary<string, object>> MaintenanceOrderEntry(object data);
        Task<string> MaintenanceReport(UpdateMaintenanceReport SData);
        /// <summary>
        /// Like the repository, both acceptance calls take UpdatePartReportAcceptance.
        /// </summary>
        Task<string> PartReportAcceptance(UpdatePartReportAcceptance SData);
        Task<string> OrderReportAcceptance(UpdatePartReportAcceptance SData);
        Task<string> DelBodyAndSparePart(DeleteBill SData);
        Task<string> DelOrderService(DeleteBill SData);
        Task<string> CreateOrder(CreateOrder SData);
    }
}

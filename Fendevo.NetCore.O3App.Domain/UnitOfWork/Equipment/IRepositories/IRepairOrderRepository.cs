/*
 * Repair and maintenance order repository with ten calls. The reads take untyped object filters,
 * and every write takes a typed model and returns a string.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories
{
    public interface IRepairOrderRepository : IRepository<BaseEntity>
    {
        Task<List<GetEquipmentBasic>> GetEquipmentBasicData(object data);
        Task<List<GetRpairOrder>> RepairOrder(object data);
        Task<List<GetMaintenanceOrder>> MaintenanceOrder(object data);
        /// <summary>
        /// Unlike the other reads, it returns a string-keyed dictionary instead of a typed list.
        /// </summary>
        Task<Dictionary<string , object>> MaintenanceOrderEntry(object data);
        Task<string> MaintenanceReport(UpdateMaintenanceReport SData);
        Task<string> PartReportAcceptance(UpdatePartReportAcceptance SData);
        /// <summary>
        /// Shares the UpdatePartReportAcceptance model with PartReportAcceptance.
        /// </summary>
        Task<string> OrderReportAcceptance(UpdatePartReportAcceptance SData);
        Task<string> DelBodyAndSparePart(DeleteBill SData);
        /// <summary>
        /// Takes the same DeleteBill model as DelBodyAndSparePart.
        /// </summary>
        Task<string> DelOrderService(DeleteBill SData);
        Task<string> CreateOrder(CreateOrder SData);
    }
}

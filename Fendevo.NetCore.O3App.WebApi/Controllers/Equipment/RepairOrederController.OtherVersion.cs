/*
 * Routes equipment repair and maintenance requests to the injected repair order service. Each GET
 * action gathers its query-string values into an anonymous object and gives it to TryProcess; the
 * lambda turns it into one JSON string with ToJson before calling the service. Each POST action
 * binds a typed body and passes it to the service as it is. Every action is wrapped by TryProcess,
 * so results come back in a BaseResponse.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.Equipment
{
    [Authorize]
    public class RepairOrederController : BaseApiController<RepairOrederController>
    {
        /// <summary>
        /// Set once through constructor injection and shared by every action.
        /// </summary>
        private readonly IRepairOrderService service;
        public RepairOrederController(IMapper mapper, ILogger<RepairOrederController> logger, IRepairOrderService repairOrderService)
            : base(mapper, logger)
        {
            service = repairOrderService;
        }

        [HttpGet]
        public async Task<BaseResponse<List<GetEquipmentBasic>>> GetEquipmentBasicData(string basicType, string fNO, string fName, string type)
        {
            // The anonymous object's property names become the keys of the JSON string the service
            // receives. Renaming an action parameter therefore also changes the key the service
            // must read, even though the route still works.
            return await TryProcess(
                async (input) => await service.GetEquipmentBasicData(input.ToJson()),
                new { basicType, fNO, fName, type });
        }

        [HttpGet]
        public async Task<BaseResponse<List<GetRpairOrder>>> RepairOrder(string PageNumber, string BarNumber, string basicType, string fNO, string statusType)
        {
            // PageNumber and BarNumber keep their capitalised spelling as keys. The other fields
            // stay lower camel case, so the service sees mixed key casing.
            return await TryProcess(
                async (input) => await service.RepairOrder(input.ToJson()),
                new { PageNumber, BarNumber, basicType, fNO, statusType });
        }

        [HttpGet]
        public async Task<BaseResponse<List<GetMaintenanceOrder>>> MaintenanceOrder(string basicType, string billNO)
        {
            // Two query values, basicType and billNO, are packed into the JSON string in the same
            // way.
            return await TryProcess(
            async (input) => await service.MaintenanceOrder(input.ToJson()),
            new { basicType, billNO });
        }

        [HttpGet]
        public async Task<BaseResponse<Dictionary<string, object>>> MaintenanceOrderEntry(string basicType, string detailID)
        {
            // The service returns a loosely typed dictionary here rather than a model list, so
            // callers get whatever keys the service fills in.
            return await TryProcess(
             async (input) => await service.MaintenanceOrderEntry(input.ToJson()),
            new { basicType, detailID });
        }

        [HttpPost]
        public async Task<BaseResponse<string>> MaintenanceReport([FromBody] UpdateMaintenanceReport SData)
        {
            // The lambda calls the service with SData captured from the action instead of its own
            // input parameter. SData is also passed as TryProcess's argument.
            return await TryProcess(
            async (input) => await service.MaintenanceReport(SData),
            SData);
        }

        [HttpPost]
        public async Task<BaseResponse<string>> PartReportAcceptance([FromBody] UpdatePartReportAcceptance SData)
        {
            return await TryProcess(
            async (input) => await service.PartReportAcceptance(SData),
            SData);
        }

        [HttpPost]
        public async Task<BaseResponse<string>> OrderReportAcceptance([FromBody] UpdatePartReportAcceptance SData)
        {
            // OrderReportAcceptance binds the same UpdatePartReportAcceptance body as
            // PartReportAcceptance and differs only in the service method it calls.
            return await TryProcess(
            async (input) => await service.OrderReportAcceptance(SData),
            SData);
        }

        [HttpPost]
        public async Task<BaseResponse<string>> DelBodyAndSparePart([FromBody] DeleteBill SData)
        {
            // DelBodyAndSparePart and DelOrderService both take a DeleteBill body. They differ
            // only in which service method they call.
            return await TryProcess(
            async (input) => await service.DelBodyAndSparePart(SData),
            SData);
        }

        [HttpPost]
        public async Task<BaseResponse<string>> DelOrderService([FromBody] DeleteBill SData)
        {
            return await TryProcess(
            async (input) => await service.DelOrderService(SData),
            SData);
        }

        [HttpPost]
        public async Task<BaseResponse<string>> CreateOrder([FromBody] CreateOrder SData)
        {
            // The CreateOrder body is forwarded as bound, and the service's string result becomes
            // the response data.
            return await TryProcess(
            async (input) => await service.CreateOrder(SData),
            SData);
        }

    }
}

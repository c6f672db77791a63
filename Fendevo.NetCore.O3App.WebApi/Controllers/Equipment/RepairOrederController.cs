/*
 * Exposes the maintenance and repair work-order endpoints as thin, authenticated wrappers over an
 * injected IRepairOrderService. Each GET action packs its query-string values into an anonymous
 * object, serializes it with ToJson and hands the string to the service. Each POST action passes
 * its bound body model straight through. Every call runs inside the base class's TryProcess, which
 * gets the service lambda plus the same arguments again as its second parameter, and the action
 * returns whatever BaseResponse TryProcess produces.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.Equipment
{
    /// <summary>
    /// 设备工单相关
    /// </summary>
    [Authorize()]
    public class RepairOrederController : BaseApiController<RepairOrederController>
    {
        /// <summary>
        /// Set once in the constructor and used by every action; all business logic sits behind
        /// this interface.
        /// </summary>
        private readonly IRepairOrderService service;

        /// <summary>
        /// Initializes a new instance of the <see cref="RepairOrederController"/> class.
        /// </summary>
        /// <param name="mapper"></param>
        /// <param name="logger"></param>
        /// <param name="repairOrderService"></param>
        public RepairOrederController(IMapper mapper, ILogger<RepairOrederController> logger,
            IRepairOrderService repairOrderService) : base(mapper, logger)
        {
            this.service = repairOrderService;
        }

        #region 设备工单-保养

        /// <summary>
        /// 设备工单-保养-设备基础资料数据查询
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<GetEquipmentBasic>>> GetEquipmentBasicData(string basicType, string fNO, string fName, string type)
        {
            // The second argument repeats the query values as a separate anonymous object, while
            // the lambda ignores its input parameter and builds its own JSON instead.
            return await TryProcess(async (input) =>
            {
                // The anonymous object's property names come from the parameter names, so renaming
                // a parameter changes both the query-string key ASP.NET Core binds and the
                // property that gets serialized. Query values left out of the request bind as null
                // and are passed along unchecked.
                return await service.GetEquipmentBasicData(new
                {
                    basicType,
                    fNO,
                    fName,
                    type
                }.ToJson());
            }, new
            {
                basicType,
                fNO,
                fName,
                type
            });
        }

        /// <summary>
        /// 设备工单-保养-保养工单查询
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<GetRpairOrder>>> RepairOrder(string PageNumber, string BarNumber, string basicType, string fNO, string statusType)
        {
            return await TryProcess(async (input) =>
            {
                // PageNumber and BarNumber arrive as strings, not numbers, so any parsing or range
                // checks are left to the service.
                return await service.RepairOrder(new
                {
                    PageNumber,
                    BarNumber,
                    basicType,
                    fNO,
                    statusType
                }.ToJson());
            }, new
            {
                PageNumber,
                BarNumber,
                basicType,
                fNO,
                statusType
            });
        }

        /// <summary>
        /// 设备工单-保养-保养工单-选择单据查询工单
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<GetMaintenanceOrder>>> MaintenanceOrder(string basicType, string billNO)
        {
            return await TryProcess(async (input) =>
            {
                // billNO picks the order, and basicType is forwarded the same way as in the other
                // queries.
                return await service.MaintenanceOrder(new
                {
                    basicType,
                    billNO
                }.ToJson());
            }, new
            {
                basicType,
                billNO
            });
        }

        /// <summary>
        /// 设备工单-保养-保养工单-查询【保养工单项点】
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<Dictionary<string, object>>> MaintenanceOrderEntry(string basicType, string detailID)
        {
            return await TryProcess(async (input) =>
            {
                // The result is an untyped dictionary, so its keys and shape are set entirely by
                // the service.
                Dictionary<string, object> result = await service.MaintenanceOrderEntry(new
                {
                    basicType,
                    detailID
                }.ToJson());

                return result;
            }, new
            {
                basicType,
                detailID
            });
        }

        /// <summary>
        /// 设备工单-保养-保养报工维护
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> MaintenanceReport([FromBody] UpdateMaintenanceReport SData)
        {
            return await TryProcess(async (input) =>
            {
                // The body model is handed over as bound, with no validation in this action.
                return await service.MaintenanceReport(SData);
            }, SData);

        }
        #endregion

        #region 设备工单-维修
        /// <summary>
        /// 设备工单-维修-配件配送流转单-入仓接单
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> PartReportAcceptance([FromBody] UpdatePartReportAcceptance SData)
        {
            return await TryProcess(async (input) =>
            {
                // PartReportAcceptance and OrderReportAcceptance take the same
                // UpdatePartReportAcceptance model and differ only in which service method
                // receives it.
                return await service.PartReportAcceptance(SData);
            }, SData);
        }

        /// <summary>
        /// 设备工单-维修-维修工单入仓接单
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> OrderReportAcceptance([FromBody] UpdatePartReportAcceptance SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.OrderReportAcceptance(SData);
            }, SData);
        }

        /// <summary>
        /// 设备工单-维修-配件配送流转单-维修工单-删除维修工单表体及 配件费用
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> DelBodyAndSparePart([FromBody] DeleteBill SData)
        {
            return await TryProcess(async (input) =>
            {
                // DelBodyAndSparePart and DelOrderService share the DeleteBill model, so which
                // records are removed depends only on the service method called.
                return await service.DelBodyAndSparePart(SData);
            }, SData);
        }


        /// <summary>
        /// 设备工单-维修-配件配送流转单-维修工单-删除服务表
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> DelOrderService([FromBody] DeleteBill SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.DelOrderService(SData);
            }, SData);
        }

        /// <summary>
        /// 设备工单-维修-维修工单-多配件下单
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> CreateOrder([FromBody] CreateOrder SData)
        {
            return await TryProcess(async (input) =>
            {
                // The whole order arrives as one CreateOrder body and is passed on in a single
                // service call.
                return await service.CreateOrder(SData);
            }, SData);
        }



        #endregion


    }
}

/*
 * Checks the required fields of repair-order requests and then hands each request to the
 * repair-order repository, which does the querying and saving. The query methods take an untyped
 * payload, parse its text only to check fields by dynamic access, and then pass the original
 * payload on unchanged. The report, acceptance, delete and create methods take typed models and
 * check a category value and a non-empty body list or id. Only the paged order query first loads
 * the current user's details from the system-config repository and gives them to the repository.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IServices;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Services;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain;


namespace Fendevo.NetCore.O3App.Services.Equipment
{
    /// <summary>
    /// The attribute pairs this class with IRepairOrderService and asks for transient lifetime, so
    /// each resolution gets a fresh instance.
    /// </summary>
    [MapTo(typeof(IRepairOrderService), ServiceLifetime.Transient)]
    public class RepairOrderService : ServiceBase<BaseEntity, IRepairOrderRepository>, IRepairOrderService
    {
        /// <summary>
        /// Used only by RepairOrder, to look up the logged-in user's details before the query runs.
        /// </summary>
        private readonly ISysConfigDataRepository _sysConfigDataRepository;
        public RepairOrderService(
            IRepairOrderRepository repository,
             ISysConfigDataRepository sysConfigDataRepository
            ) : base(repository)
        {
            _sysConfigDataRepository = sysConfigDataRepository;
            // Both repositories are passed to Init after the base constructor has stored the order
            // repository.
            Init(repository);
            Init(sysConfigDataRepository);
        }



        //------------------------------------------------<设备管理>-----------------------------------------


        #region   工单维护查询


        public async Task<List<GetEquipmentBasic>> GetEquipmentBasicData(object data)
        {
            // The payload is turned into text and parsed here only so its fields can be read by
            // dynamic access; the parsed object is never passed on.
            var JsonData = JsonOperator.JsonDeserialize<object>(data.ToString());

            //判空
            if (string.IsNullOrEmpty((JsonData as dynamic).basicType.ToString()))
            { throw new O3AppException("传参信息错误，未定义"); }

            // The repository gets the original payload, not JsonData, so it parses the request on
            // its own.
            return await repository.GetEquipmentBasicData(data);
        }





        /// <summary>
        /// 【工单维护】工单维护查询(已完成)
        /// </summary>
        /// <param name="BasicType"> 类别 1待维修 2待验收 3已完成 4已取消</param>
        /// <param name="PageNumber">查询页码（按20条一页 起始页从1开始）</param>
        /// <param name="BarNumber">查询显示条数（默认20）</param>
        /// <returns></returns>
        public async Task<List<GetRpairOrder>> RepairOrder(object data)
        {
            // This runs before any field check, so the user lookup happens even when the request
            // is later rejected. It also fills the repository with the current user's details
            // before the query.
            UpdataLoginInfo(repository, await _sysConfigDataRepository.QueryLoginUserInfo(this.LoginInfo.UserID));
            // Of the four checks below, only a value whose text is exactly empty is rejected; a
            // value such as "0" passes.
            var JsonData = JsonOperator.JsonDeserialize<object>(data.ToString());
            //判空
            if ((JsonData as dynamic).statusType.ToString() == "")
            { throw new O3AppException("获取单据状态信息错误，值设定有误", 400); }
            if ((JsonData as dynamic).basicType.ToString() == "")
            { throw new O3AppException("类别信息错误，值设定有误", 400); }
            // The page fields are checked only for empty text, not for range; a PageNumber of "-1"
            // passes on to the repository.
            if ((JsonData as dynamic).PageNumber.ToString() == "")
            { throw new O3AppException("查询页码错误，值设定有误", 400); }
            if ((JsonData as dynamic).BarNumber.ToString() == "")
            { throw new O3AppException("查询显示数量错误，值设定有误", 400); }

            // As with the other query methods, the raw payload is forwarded after validation.
            return await repository.RepairOrder(data);
        }




        #endregion



        #region  工单维护详查



        /// <summary>
        /// 【工单维护】工单维护详查(已完成)
        /// </summary>
        /// <param name="BasicType"> 类别 1待维修 2待验收 3已完成 4已取消</param>
        /// <returns></returns>
        public async Task<List<GetMaintenanceOrder>> MaintenanceOrder(object data)
        {
            // Both the category and the bill number must be non-empty before the repository is
            // called.
            var JsonData = JsonOperator.JsonDeserialize<object>(data.ToString());
            //判空
            if ((JsonData as dynamic).basicType.ToString() == "")
            { throw new O3AppException("类别信息错误，值设定有误", 400); }
            if ((JsonData as dynamic).billNO.ToString() == "")
            { throw new O3AppException("单据编号信息为空", 400); }

            // The repository receives the unparsed payload, so its field names must match the ones
            // checked above.
            return await repository.MaintenanceOrder(data);
        }



        /// <summary>
        /// Unlike the list queries, the repository returns a dictionary keyed by string for a
        /// single order line.
        /// </summary>
        public async Task<Dictionary<string, object>> MaintenanceOrderEntry(object data)
        {
            var JsonData = JsonOperator.JsonDeserialize<object>(data.ToString());
            //判空
            if ((JsonData as dynamic).basicType.ToString() == "")
            { throw new O3AppException("类别信息错误，值设定有误", 400); }
            // detailID names the order line to load; empty text stops the call with error 400.
            if ((JsonData as dynamic).detailID.ToString() == "")
            { throw new O3AppException("工单内码信息为空", 400); }


            return await repository.MaintenanceOrderEntry(data);
        }




        #endregion



        #region 维修或者送修汇报
        /// <summary>
        /// 维修或者送修汇报(已完成)
        /// </summary>
        /// <param name="BasicType"> 类别 1维修工时 2维修人 3送修人 4零星材料领用</param>
        /// <param name="repair">详情列表</param>
        /// <returns></returns>
        public async Task<string> MaintenanceReport(UpdateMaintenanceReport SData)
        {
            // basicType is converted to text, so any value whose text is not empty passes this
            // check.
            if (SData.basicType.ToString() == "")
            { throw new O3AppException("类别信息错误，值设定有误", 400); }
            // Count() walks the repair list; an empty list is rejected before anything is written.
            if (SData.repair.Count() == 0)
            { throw new O3AppException("汇报信息为空", 400); }
            return await repository.MaintenanceReport(SData);
        }

        #endregion



        #region 配件汇报验收
        /// <summary>
        /// 配件汇报验收(已完成)
        /// </summary>
        /// <param name="BasicType"> 类别 1配件汇报 2配件验收</param>
        /// <param name="SData">表体集合</param>
        /// <returns></returns>
        public async Task<string> PartReportAcceptance(UpdatePartReportAcceptance SData)
        {
            // PartReportAcceptance and OrderReportAcceptance run the same checks on the same model
            // and differ only in the repository method they call.
            if (SData.basicType.ToString() == "")
            { throw new O3AppException("类别信息错误，值设定有误", 400); }
            if (SData.SData.Count() == 0)
            { throw new O3AppException("汇报信息为空", 400); }
            return await repository.PartReportAcceptance(SData);
        }

        #endregion


        #region 工单汇报验收
        /// <summary>
        /// 工单汇报验收(已完成)
        /// </summary>
        /// <param name="BasicType"> 类别 1工单汇报 2工单验收</param>
        /// <param name="SData">表体集合</param>
        /// <returns></returns>
        public async Task<string> OrderReportAcceptance(UpdatePartReportAcceptance SData)
        {
            // Only the category text and body list are checked here; which of report or acceptance
            // happens is left to the repository.
            if (SData.basicType.ToString() == "")
            { throw new O3AppException("类别信息错误，值设定有误", 400); }
            if (SData.SData.Count() == 0)
            { throw new O3AppException("汇报信息为空", 400); }
            return await repository.OrderReportAcceptance(SData);
        }

        #endregion





        #region 删除表体，备件
        /// <summary>
        /// 删除表体或表头备件(已完成)
        /// </summary>
        /// <param name="BasicType"> 类别 1删除表体 2删除配件</param>
        /// <param name="FID">表体内码</param>
        /// <returns></returns>
        public async Task<string> DelBodyAndSparePart(DeleteBill SData)
        {
            // Both delete methods take DeleteBill and run the same two checks; only the message
            // and the repository method differ.
            if (SData.basicType.ToString() == "")
            { throw new O3AppException("类别信息错误，值设定有误", 400); }
            if (SData.fID.ToString() == "")
            { throw new O3AppException("表体内码信息为空", 400); }
            return await repository.DelBodyAndSparePart(SData);
        }
        #endregion


        #region 删除单据 
        /// <summary>
        /// 删除单据(已完成)
        /// </summary>
        /// <param name="BasicType"> 类别 1删除单据</param>
        /// <param name="FID">表体内码</param>
        /// <returns></returns>
        public async Task<string> DelOrderService(DeleteBill SData)
        {
            // fID holds the bill's id for a bill delete, while the body delete uses the same field
            // for a body line.
            if (SData.basicType.ToString() == "")
            { throw new O3AppException("类别信息错误，值设定有误", 400); }
            if (SData.fID.ToString() == "")
            { throw new O3AppException("单据内码信息为空", 400); }
            return await repository.DelOrderService(SData);
        }
        #endregion



        #region 物料领用（工单详情）
        /// <summary>
        /// 物料领用（工单详情）(已完成)
        /// </summary>
        /// <returns></returns>
        public async Task<string> CreateOrder(CreateOrder SData)
        {
            // CreateOrder rejects a request whose repair list is empty, as MaintenanceReport does,
            // before the repository writes anything.
            if (SData.basicType.ToString() == "")
            { throw new O3AppException("类别信息错误，值设定有误", 400); }
            if (SData.repair.Count() == 0)
            { throw new O3AppException("工单信息为空", 400); }
            return await repository.CreateOrder(SData);
        }
        #endregion


    }



}

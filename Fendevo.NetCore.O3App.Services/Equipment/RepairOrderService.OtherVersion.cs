/*
 * Checks the request payloads for equipment repair work orders, covering queries, reports, deletes
 * and creation, and hands each accepted payload to the repair-order repository. Each method
 * rejects missing required values with an O3AppException, carrying status 400 in every method but
 * GetEquipmentBasicData, before any repository call. The dynamic methods deserialize a copy of the
 * input only to inspect it, then forward the original argument unchanged. RepairOrder is the one
 * method that also touches the login user's state, through the config-data repository, before
 * validating.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Fendevo.NetCore.O3App.Services.Equipment
{
    /// <summary>
    /// The attribute pairs this class with IRepairOrderService and a transient lifetime.
    /// </summary>
    [MapTo(typeof(IRepairOrderService), ServiceLifetime.Transient)]
    public class RepairOrderService: ServiceBase<Domain.Interface.BaseEntity, IRepairOrderRepository>, IRepairOrderService
    {
        private readonly ISysConfigDataRepository _sysConfigDataRepository;
        /// <summary>
        /// The config-data repository is kept in a field because RepairOrder needs it to look up
        /// the current user.
        /// </summary>
        public RepairOrderService(IRepairOrderRepository repository, ISysConfigDataRepository sysConfigDataRepository) : base(repository)
        {
            _sysConfigDataRepository = sysConfigDataRepository;
            // Init is called once for each injected repository, after the field assignment.
            Init(repository);
            Init(sysConfigDataRepository);
        }

        /// <summary>
        /// 获取设备等基本表格数据 
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<List<GetEquipmentBasic>> GetEquipmentBasicData(dynamic data)
        {
            // The deserialized copy is used only for the check below; the raw data argument is
            // what reaches the repository.
            dynamic vm = JsonOperator.JsonDeserialize<object>(data.ToString());
            if (string.IsNullOrEmpty(vm.basicType.ToString()))
            {
                // Unlike the other checks in this class, this exception is raised without the 400
                // status argument.
                throw new O3AppException("传参信息错误，未定义");
            }
            // The cast reaches the repair-specific query methods through the base class's
            // repository member.
            return await (repository as IRepairOrderRepository).GetEquipmentBasicData(data);
        }

        /// <summary>
        /// 报工表格查询
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<List<GetRpairOrder>> RepairOrder(dynamic data)
        {
            // The same repository is viewed through the generic IRepository interface because
            // UpdataLoginInfo takes that type.
            IRepository<Domain.Interface.BaseEntity> baseRepository = repository;
            //修改该账号在线状态
            LoginRequest user = await _sysConfigDataRepository.QueryLoginUserInfo(LoginInfo.UserID);
            // This runs before any parameter check, so a request that later fails validation still
            // goes through the login update.
            UpdataLoginInfo(baseRepository, user);
            //将接口入参信息转换为对象
            dynamic vm = JsonOperator.JsonDeserialize<object>(data.ToString());
            // Indexer access plus concatenation with an empty string turns a null value into an
            // empty string, so null and empty are both rejected.
            if (string.IsNullOrEmpty(vm["statusType"] + ""))
            {
                throw new O3AppException("获取单据状态信息错误，值设定有误", 400);
            }
            if (string.IsNullOrEmpty(vm["basicType"] + ""))
            {
                throw new O3AppException("类别信息错误，值设定有误", 400);
            }
            // PageNumber and BarNumber are checked only for presence; their numeric range is not
            // checked here.
            if (string.IsNullOrEmpty(vm["PageNumber"] + ""))
            {
                throw new O3AppException("查询页码错误，值设定有误", 400);
            }
            if (string.IsNullOrEmpty(vm["BarNumber"] + ""))
            {
                throw new O3AppException("查询显示数量错误，值设定有误", 400);
            }
            return await (repository as IRepairOrderRepository).RepairOrder(data);
        }


        /// <summary>
        /// 维修报工汇报查询
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<List<GetMaintenanceOrder>> MaintenanceOrder(dynamic data)
        {
            //将接口入参信息转换为对象
            dynamic vm = JsonOperator.JsonDeserialize<object>(data.ToString());

            // Only an empty string is rejected here; the value is compared after ToString, with no
            // null-to-empty concatenation.
            if (vm.basicType.ToString() == "")
            {
                throw new O3AppException("类别信息错误，值设定有误", 400);
            }
            // billNO selects the document whose report rows are returned.
            if (vm.billNO.ToString() == "")
            {
                throw new O3AppException("单据编号信息为空", 400);
            }

            return await (repository as IRepairOrderRepository).MaintenanceOrder(data);
        }

        /// <summary>
        /// 维修报工汇报详情查询
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, dynamic>> MaintenanceOrderEntry(dynamic data)
        {
            //将接口入参信息转换为对象
            dynamic vm = JsonOperator.JsonDeserialize<object>(data.ToString());

            // Same empty-string check as MaintenanceOrder, but the second required field is
            // detailID instead of billNO.
            if (vm.basicType.ToString() == "")
            {
                throw new O3AppException("类别信息错误，值设定有误", 400);
            }
            if (vm.detailID.ToString() == "")
            {
                throw new O3AppException("工单内码信息为空", 400);
            }

            return await (repository as IRepairOrderRepository).MaintenanceOrderEntry(data);
        }

        /// <summary>
        /// 维修报工汇报
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> MaintenanceReport(UpdateMaintenanceReport SData)
        {
            // Concatenating with an empty string makes a null basicType compare equal to "", so
            // null is rejected too.
            if (SData.basicType+"" == "")
            {
                throw new O3AppException("类别信息错误，值设定有误", 400);
            }
            // The repair value goes through the same concatenation, so a null value is treated as
            // empty.
            if ((SData.repair+"") == "")
            {
                throw new O3AppException("汇报信息为空", 400);
            }
            return await (repository as IRepairOrderRepository).MaintenanceReport(SData);
        }

        /// <summary>
        /// 备件报工
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> PartReportAcceptance(UpdatePartReportAcceptance SData)
        {
            if (SData.basicType + "" == "")
            {
                throw new O3AppException("类别信息错误，值设定有误", 400);
            }
            // Only an empty list is rejected; a list with at least one entry passes to the
            // repository.
            if (SData.SData.Count == 0)
            {
                throw new O3AppException("汇报信息为空", 400);
            }
            return await (repository as IRepairOrderRepository).PartReportAcceptance(SData);
        }

        /// <summary>
        /// 检测工单报工
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> OrderReportAcceptance(UpdatePartReportAcceptance SData)
        {
            // OrderReportAcceptance takes the same payload type and runs the same two checks as
            // PartReportAcceptance; only the repository method differs.
            if (SData.basicType + "" == "")
            {
                throw new O3AppException("类别信息错误，值设定有误", 400);
            }
            if (SData.SData.Count ==0)
            {
                throw new O3AppException("汇报信息为空", 400);
            }
            return await (repository as IRepairOrderRepository).OrderReportAcceptance(SData);
        }
        /// <summary>
        /// 表体备件报工删除
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> DelBodyAndSparePart(DeleteBill SData)
        {
            if (SData.basicType + "" == "")
            {
                throw new O3AppException("类别信息错误，值设定有误", 400);
            }
            // fID identifies the body row to delete, and a null or empty value stops the call.
            if (SData.fID + "" == "")
            {
                throw new O3AppException("表体内码信息为空", 400);
            }
            return await (repository as IRepairOrderRepository).DelBodyAndSparePart(SData);
        }

        /// <summary>
        /// 工单报工删除
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> DelOrderService(DeleteBill SData)
        {
            if (SData.basicType + "" == "")
            {
                throw new O3AppException("类别信息错误，值设定有误", 400);
            }
            // The checks match DelBodyAndSparePart, but here fID is the document's id and the
            // error text differs.
            if (SData.fID + "" == "")
            {
                throw new O3AppException("单据内码信息为空", 400);
            }
            return await (repository as IRepairOrderRepository).DelOrderService(SData);
        }


        /// <summary>
        /// 创建工单
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
       public async Task<string> CreateOrder(CreateOrder SData)
       {
            if (SData.basicType + "" == "")
            {
                throw new O3AppException("类别信息错误，值设定有误", 400);
            }
            // At least one repair entry is required; an empty list raises an error before anything
            // is created.
            if (SData.repair.Count == 0)
            {
                throw new O3AppException("工单信息为空", 400);
            }
            return await (repository as IRepairOrderRepository).CreateOrder(SData);
       }
    }
}

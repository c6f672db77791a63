/*
 * Validates JObject query filters and forwards them to ISelBillRepository, returning its results
 * unchanged. Validation only checks that the named properties exist, not their values. A missing
 * property is reported in two ways: QuerySourceBillInfo throws an O3AppException with code 400,
 * while QueryBarCode and QueryStockData return a RetMessage with Status 0. QuerySelBill and
 * QueryStockStatus pass their input straight through, and every call casts the base repository
 * field to ISelBillRepository.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using System;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using System.Collections.Generic;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Shared;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Repositories.WMS;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 物料需求清单（表头） 服务接口实现。
    /// </summary>
    [MapTo(typeof(ISelBillService))]
    public class SelBillService : ServiceBase<BaseEntity, ISelBillRepository>, ISelBillService
    {
        public SelBillService(ISelBillRepository repository) : base(repository)
        {
            Init(repository);
        }

        #region 入库通知单（服务接口实现）
        /// <summary>
        /// 库存简易条码查询
        /// </summary>
        /// <param name="orgID">工厂组织</param>
        /// <param name="data">查询的条码号</param>
        public async Task<List<BOS_SELBILL>> QuerySelBill(string orgID,string data)
        {
            // Forwards orgID and data unchanged, and no argument is checked here.
            return await (repository as ISelBillRepository).QuerySelBill(orgID,data);
        } 
        #endregion


        /// <summary>
        /// 根据过滤条件获取来源单据信息
        /// </summary>
        /// <param name="data">过滤条件</param>
        public async Task<RetMessage> QuerySourceBillInfo(JObject data)
        {
            // Property only tests that the key is present, so a key holding JSON null still
            // passes, while a null data object itself throws NullReferenceException here.
            if (data.Property("tranType") == null ||
                data.Property("sourceTranType") == null ||
                data.Property("sourceBillNO") == null ||
                data.Property("orgID") == null
                )
            {
                throw new O3AppException("传参信息错误，未定义", 400);
            }

            return await (repository as ISelBillRepository).QuerySourceBillInfo(data);
        }
        /// <summary>
        /// 根据过滤条件获取条码信息
        /// </summary>
        /// <param name="data">过滤条件</param>
        public async Task<RetMessage> QueryBarCode(JObject data)
        {
            if (data.Property("barCodeNum") == null ||
                data.Property("isExit") == null ||
                data.Property("isHaveSource") == null ||
                data.Property("sourceTranType") == null ||
                data.Property("sourceEntryID") == null ||
                data.Property("sourceBillNO") == null ||
                data.Property("tranType") == null ||
                data.Property("orgID") == null
                )
            {
                // Unlike QuerySourceBillInfo, missing keys here come back as a Status 0 result
                // rather than an exception, so callers must check Status.
                return new RetMessage { Status = 0, Message = "传参信息错误，存在未定义的参数" };
            }

            return await (repository as ISelBillRepository).QueryBarCode(data);
        }
        /// <summary>
        /// 根据条码或者单据信息获取库存信息
        /// </summary>
        /// <param name="data">过滤条件</param>
        public async Task<RetMessage> QueryStockData(JObject data)
        {
            if (data.Property("tranType") == null ||
                data.Property("stockData") == null ||
                data.Property("sourceTranType") == null ||
                data.Property("sourceBillNO") == null ||
                data.Property("orgID") == null
                )
            {
                // Missing keys are tolerated only for three transaction types: SP_InStock and
                // SP_OUTSTOCK must match case exactly, while QM_STKAPPCHANGE is compared after
                // ToUpperEx. For example, {tranType:"SP_OUTSTOCK"} with no stockData is forwarded,
                // but {tranType:"sp_outstock"} gets Status 0.
                if (data.Property("tranType") != null &&
                    (data.Property("tranType").Value.ToString()=="SP_InStock"|| data.Property("tranType").Value.ToString() == "SP_OUTSTOCK" || ODK.WPF.Helper.TypeExtend.ToUpperEx(data.Property("tranType").Value.ToString()) == "QM_STKAPPCHANGE"))
                {
                    return await (repository as ISelBillRepository).QueryStockData(data);
                }
                else
                {
                    return new RetMessage { Status = 0, Message = "传参信息错误，存在未定义的参数" };
                }
                
            }

            // Reached when all five keys are present, whatever value tranType holds.
            return await (repository as ISelBillRepository).QueryStockData(data);
        }


        /// <summary>
        /// 根据条码获取对应库存状态
        /// </summary>
        /// <param name="data">过滤条件</param>
        public async Task<RetMessage> QueryStockStatus(JObject data)
        {
            // No keys are checked, and data goes to the repository as it is.
            return await (repository as ISelBillRepository).QueryStockStatus(data);
        }



    }
}

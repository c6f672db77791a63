/*
 * Forwards WMS bill, barcode and stock queries to ISelBillRepository, checking first that the
 * request JSON carries the keys each query needs. The checks differ in how they fail. A missing
 * source-bill key throws an O3AppException with 400, while missing barcode or stock keys return a
 * Failure RetMessage without calling the repository. Only the presence of each key is checked, so
 * a key whose value is null still passes.
 */
using Fendevo.Data;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ODK.WPF.Helper;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    [MapTo(typeof(ISelBillService), ServiceLifetime.Transient)]
    public class SelBillService : ServiceBase<Domain.Interface.BaseEntity, ISelBillRepository>, ISelBillService
    {
        public SelBillService(ISelBillRepository repository)
            : base(repository)
        {
            Init(repository);
        }

        /// <summary>
        /// No validation is done here; orgID and data go to the repository unchanged.
        /// </summary>
        public async Task<List<BOS_SELBILL>> QuerySelBill(string orgID, string data)
        {
            var result = await repository.QuerySelBill(orgID, data);

            return result;
        }

        /// <summary>
        /// 获取源单数据
        /// </summary>
        public async Task<RetMessage> QuerySourceBillInfo(JObject data)
        {
            // If data itself is null, the Property call throws before any check is made.
            if (data.Property("tranType") == null ||
                data.Property("sourceTranType") == null ||
                data.Property("sourceBillNO") == null ||
                data.Property("orgID") == null)
            {
                throw new O3AppException("传参信息错误，未定义", 400);
            }

            var result = await repository.QuerySourceBillInfo(data);

            return result;
        }



        /// <summary>
        /// 获取条码信息
        /// </summary>
        public async Task<RetMessage> QueryBarCode(JObject data)
        {
            // All eight keys must be present. A single missing key returns a Failure result
            // instead of throwing.
            if (data.Property("barCodeNum") == null ||
                data.Property("isExit") == null ||
                data.Property("isHaveSource") == null ||
                data.Property("sourceTranType") == null ||
                data.Property("sourceEntryID") == null ||
                data.Property("sourceBillNO") == null ||
                data.Property("tranType") == null ||
                data.Property("orgID") == null)
            {
                return new RetMessage { Status = RetStatus.Failure, Message = "传参信息错误，存在未定义的参数" };
            }

            var result = await repository.QueryBarCode(data);

            return result;
        }


        /// <summary>
        /// 获取库存数据
        /// </summary>
        public async Task<RetMessage> QueryStockData(JObject data)
        {
            // A missing key is only forgiven for certain tranType values, tested below.
            if (data.Property("tranType") == null ||
                data.Property("stockData") == null ||
                data.Property("sourceTranType") == null ||
                data.Property("sourceBillNO") == null ||
                data.Property("orgID") == null)
            {
       
                // "SP_InStock" and "SP_OUTSTOCK" must match exactly, while QM_STKAPPCHANGE is
                // compared after ToUpperEx. For example, tranType "SP_OUTSTOCK" without stockData
                // still reaches the repository. If tranType itself is absent, the ?. yields null,
                // no comparison matches, and Failure is returned.
                if (!(data.Property("tranType")?.Value.ToString() == "SP_InStock"||
                  data.Property("tranType")?.Value.ToString() == "SP_OUTSTOCK"
                    ||  data.Property("tranType")?.Value.ToString().ToUpperEx()=="QM_STKAPPCHANGE"
                    ))
                {
                    return new RetMessage { Status = RetStatus.Failure, Message = "传参信息错误，存在未定义的参数" };
                }
            }

            var result = await repository.QueryStockData(data);

            return result;
        }

        /// <summary>
        /// 获取库存状态
        /// </summary>
        public async Task<RetMessage> QueryStockStatus(JObject data)
        {
            // This is the only query with no key check: whatever data holds goes straight to the
            // repository.
            var result = await repository.QueryStockStatus(data);

            return result;
        }
    }
}

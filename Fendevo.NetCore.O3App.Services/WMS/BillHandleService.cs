/*
 * Serves the bill-handling operations of IBillHandleService (the transaction type list, bill info,
 * barcode lookup and the submit check) by passing every call straight to the injected
 * IBillHandleRepository and returning its result unchanged. MapTo registers the class as
 * transient, so each resolution gets a fresh instance bound to that repository.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 单据处理(交易列表、单据信息、条码校验、提交)
    /// </summary>
    [MapTo(typeof(IBillHandleService), ServiceLifetime.Transient)]
    public class BillHandleService : ServiceBase<BaseEntity, IBillHandleRepository>, IBillHandleService
    {
        public BillHandleService(IBillHandleRepository repository) : base(repository)
        {
            // Init gets the same repository the base constructor received, and the methods below
            // reach it through the inherited repository member.
            Init(repository);
        }

        public async Task<List<TRAN_INFO>> QuerySelBill()
        {
            return await repository.QuerySelBill();
        }

        public async Task<RetMessage> QueryBillInfo(JObject data)
        {
            return await repository.QueryBillInfo(data);
        }

        public async Task<RetMessage> QueryBarCode(JObject data)
        {
            return await repository.QueryBarCode(data);
        }

        public async Task<RetMessage> CheckSubmit(string orgID, string TranType, string fbillNo, List<BarCodeMsg<BD_BARCODERS2>> barcodeList)
        {
            return await repository.CheckSubmit(orgID, TranType, fbillNo, barcodeList);
        }
    }
}

/*
 * Exposes pick-material service calls: two of them return repository configuration lists
 * serialized to JSON, and SaveBarCodeLabel checks a barcode-label save request before passing it
 * on. The save path maps each barcode to a BarcodeCheckInfo (a null OutQty becomes 0). It then
 * loads the material bill for the entry's FId, builds an order number and material-code filter,
 * and fetches matching ERP sales-outbound entries. Those entries and the barcodes go to
 * ValidateAndPushDownSalOutStock, and any exception becomes a Fail reply.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.Extensions;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 领料单服务实现
    /// </summary>
    [MapTo(typeof(IPickMtrlService), ServiceLifetime.Transient)]
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
        /// <summary>
        /// 获取转产品类型配置
        /// </summary>
        /// <param name="parameter">参数</param>
        /// <returns>转产品类型配置</returns>
        public async Task<RetMessage> GetJalneRelTrans(ReqMessage parameter)
        {
            // There is no try block here, so an exception from the repository reaches the caller
            // instead of becoming a Fail status.
            RetMessage ret = new RetMessage() { status = "" };
            var list = _repository.GetJalneRelTrans();
            ret.status = ret.messageInfo.Success;
            ret.datas = list.ToJson();
            return ret;
        }
        /// <summary>
        /// 获取ERP参数
        /// </summary>
        /// <param name="parameter">参数</param>
        /// <returns>ERP参数</returns>
        public async Task<RetMessage> GetJalneRelParameter(ReqMessage parameter)
        {
            RetMessage ret = new RetMessage() { status = "" };
            var list = _repository.GetJalneRelParameter();
            ret.status = ret.messageInfo.Success;
            ret.datas = list.ToJson();
            return ret;
        }
        /// <summary>
        /// 保存条码标签（处理验证和保存逻辑）
        /// </summary>
        /// <param name="request">请求数据</param>
        /// <returns>保存结果</returns>
        public async Task<RetMessage> SaveBarCodeLabel(InputBarCode<BD_BARCODERS2> request)
        {
            // status stays empty until one of the branches below sets Business, Success or Fail.
            RetMessage ret = new RetMessage() { status = "" };

            try
            {
                // 1. 将前端传入的对象数组转换为 BarcodeCheckInfo 数组
                var barcodeCheckInfos = request.barcodeData.Select(barcode => new BarcodeCheckInfo
                {
                    barcodenum = barcode.BarCode,
                    srcsys_orderid = barcode.SrcSys_OrderId,
                    srcsys_entryid = barcode.SrcSys_EntryId,
                    cc = barcode.OutQty ?? 0, //已出数量
                }).ToList();

                // 2. 获取源单类型和单据信息
                var sourceBillInfo = request.sourceBillData?.FirstOrDefault();
                // When sourceBillData is null or empty, the null-conditional gives null, so the
                // request is rejected as an unsupported source type.
                if (sourceBillInfo?.SourceFormId != "PRD_PickMtlDataPackage")
                {
                    ret.status = ret.messageInfo.Business;
                    ret.message = "暂不支持此源单类型";
                    return ret;
                }

                // 3. 验证销售订单明细是否越界
                var pickEntrData = request.dataValue;
                // Only null is rejected; an FId that is not numeric fails in long.Parse below and
                // ends in the catch.
                if (pickEntrData == null)
                {
                    ret.status = ret.messageInfo.Business;
                    ret.message = "分录数据为空";
                    return ret;
                }

                var MtrlBillData = _repository.GetMtrlBillData(long.Parse(pickEntrData.FId));
                // The order number comes from the first bill row only. For example, F_DHGL_XSDDBH
                // "123" becomes "BWSC123". An empty result throws on [0] and is reported as Fail.
                var bos_selbillNum = new List<string>() { $"BWSC{MtrlBillData[0].F_DHGL_XSDDBH}" };

                // Rows with codes A, A, B give the filter [A, B].
                var bos_selbillEntryNum = MtrlBillData //工作流表体所有物料编码集合
                       .Select(item => item.F_AVM_MATCODE)
                       .Distinct()
                       .ToList();

                // Entries are filtered by the source bill's RelBillNum, the material codes and the
                // order number.
                var salOutStockEntrys = await GetERPBosDatas<BOS_SELBILL.SAL_OUTSTOCK_ENTRY>(new List<string> { sourceBillInfo.RelBillNum }, bos_selbillEntryNum, bos_selbillNum);

                // 5. 调用销售出库逻辑处理
                await ValidateAndPushDownSalOutStock(request, salOutStockEntrys, barcodeCheckInfos);

                // This line is reached only when the push-down returns without throwing.
                ret.status = ret.messageInfo.Success;
                ret.message = "保存成功";
                return ret;
            }
            catch (System.Exception e)
            {
                // e.Message is added to the returned text, so the caller sees why the save failed.
                ret.status = ret.messageInfo.Fail;
                ret.message = "保存失败: " + e.Message;
                return ret;
            }
        }

    }
}

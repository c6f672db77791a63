/*
 * Guards three calls before they reach IWIPInventoryRepository: fetching a scheme by source bill
 * number, reading a barcode, and updating barcode status. Each method checks its required inputs
 * and throws an O3AppException with 400 on the first one that is missing. Otherwise it forwards
 * the input unchanged and returns the repository's result. GetWIPScheme and UpdateWIPBarcode take
 * the typed GetWIPSchemeFrom, while GetWIPBarcode takes a loose JObject and so checks that each
 * key is present itself.
 */
using System;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Shared;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.IRepositories;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.Model;

using MapToAttribute = Fendevo.NetCore.O3App.Shared.MapToAttribute;

namespace Fendevo.NetCore.O3App.Services.WIPBarCode
{
    [MapTo(typeof(IWIPInventoryService), ServiceLifetime.Transient)]
    public class WIPInventoryService : ServiceBase<BaseEntity, IWIPInventoryRepository>, IWIPInventoryService
    {
        public WIPInventoryService(IWIPInventoryRepository WIPInventoryRepository) : base(WIPInventoryRepository)
        {
            Init(WIPInventoryRepository);
        }

        /// <summary>
        /// 获取WIPScheme
        /// sourceBillNO 盘点方案编码
        /// </summary>
        public async Task<GetWIPSchemeTo> GetWIPScheme(GetWIPSchemeFrom SData)
        {
            if (SData.sourceBillNO.IsNullOrEmpty())
                throw new O3AppException("传参信息错误，盘点方案编码为空", 400);

            return await repository.GetWIPScheme(SData);
        }

        /// <summary>
        /// 解析Barcode，获取数量
        /// </summary>
        public async Task<RetMessage> GetWIPBarcode(JObject data)
        {
            // Keys are checked in the order sourceBillNO, barCodeNum, orgID, and the first failure
            // wins: for {"sourceBillNO":"A","barCodeNum":""} the barcode error is thrown and orgID
            // is never examined. A missing key and an empty value throw the same error.
            if (data.Property("sourceBillNO") == null
                || data["sourceBillNO"].ToStringEx().IsNullOrEmpty())
            {
                throw new O3AppException("传参信息错误，请先扫描盘点方案为空", 400);
            }
            else if (data.Property("barCodeNum") == null
                || data["barCodeNum"].ToStringEx().IsNullOrEmpty())
            {
                throw new O3AppException("传参信息错误，条码为空", 400);
            }
            else if (data.Property("orgID") == null
                || data["orgID"].ToStringEx().IsNullOrEmpty())
            {
                throw new O3AppException("传参信息错误，组织为空", 400);
            }
            return await repository.GetWIPBarcode(data);
        }

        /// <summary>
        /// 更新条码状态
        /// </summary>
        public async Task<Object> UpdateWIPBarcode(GetWIPSchemeFrom SData)
        {
            // sourceBillNO is checked before barcodeList, so a request lacking both reports only
            // the scheme error.
            if (SData.sourceBillNO.IsNullOrEmpty())
                throw new O3AppException("传参信息错误，请先扫描盘点方案为空", 400);
            else if (SData.barcodeList.IsNullOrEmpty())
                throw new O3AppException("传参信息错误，条码为空", 400);
            else
                return await repository.UpdateWIPBarcode(SData);
        }

    }
}

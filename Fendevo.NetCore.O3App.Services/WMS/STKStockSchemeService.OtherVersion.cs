/*
 * Validates requests for count schemes and hands them to the repository, throwing O3AppException
 * with code 400 on bad input. One call loads the materials for a scheme and the other submits
 * counted data for one.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Filter.Common;
using Fendevo.NetCore.O3App.Domain.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.Extensions.DependencyInjection;
namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 盘点方案维护
    /// </summary>
    [MapTo(typeof(ISTKStockSchemeService), ServiceLifetime.Transient)]
    public class STKStockSchemeService : ServiceBase<Domain.Interface.BaseEntity, ISTKStockSchemeRepository>, ISTKStockSchemeService
    {
        public STKStockSchemeService(ISTKStockSchemeRepository repository, IBarcodeRepository barcodeRepository) : base(repository)
        {
            // The cast requires the injected repository to be a STKStockSchemeRepository; any
            // other implementation throws InvalidCastException before the barcode repository is
            // passed in.
            Init(repository);
            ((STKStockSchemeRepository)repository).Init(barcodeRepository);
        }
        /// <summary>
        /// 带出物料
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<QuerySourceInvPrgReturnDto> QuerySourceInvPrg(STKStockScheme SData)
        {
            // Only an empty string is rejected here; a null code is passed on to the repository.
            if (SData.sourceBillNO == "")
                throw new O3AppException("传参信息错误，盘点方案编码为空", 400);
            return await repository.QuerySourceInvPrg(SData);
        }
        /// <summary>
        /// 盘点提交
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> SubmitBill(Barcode_Inv SData)
        {
            // Both the scheme code and the submitted rows must be present, with at least one row.
            if (SData.sourceBillNO == null || SData.sourceBillNO.ToString() == "")
                throw new O3AppException("传参信息错误,盘点方案编号未定义!!", 400);
            if (SData.submitData == null || SData.submitData.Count <= 0)
                throw new O3AppException("提交信息为空!!", 400);
            return await repository.SubmitBill(SData);
        }
    }
}

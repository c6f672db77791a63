/*
 * Checks inventory-count scheme requests before the repository runs them, both for looking up a
 * scheme's count range and for submitting a count bill. Missing input is raised as an
 * O3AppException with code 400 instead of being returned as a message. The constructor also hands
 * the barcode repository to the scheme repository, so that wiring is in place before either method
 * runs.
 */
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Services;
using static Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model.STKStockScheme;
using static Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model.Barcode_Inv;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 盘点方案
    /// </summary>
    [MapTo(typeof(ISTKStockSchemeService), ServiceLifetime.Transient)]
    public class STKStockSchemeService :
         ServiceBase<BaseEntity, ISTKStockSchemeRepository>,
         ISTKStockSchemeService
    {

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repository">仓储</param>
        public STKStockSchemeService(ISTKStockSchemeRepository repository, IBarcodeRepository barcodeRepository) : base(repository)
        {
            // After the base Init, the injected repository is cast to the concrete
            // STKStockSchemeRepository to receive the barcode repository; with any other
            // implementation the cast yields null and the constructor throws a
            // NullReferenceException.
            Init(repository);
            (repository as STKStockSchemeRepository).Init(barcodeRepository);
        }

        /// <summary>
        /// 查询盘点范围
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<QuerySourceInvPrgReturnDto> QuerySourceInvPrg(STKStockScheme SData)
        {
            // Only the scheme code is checked here; the rest of SData goes to the repository as it
            // is.
            if (SData.sourceBillNO.IsNullOrEmpty())
            {
                throw new O3AppException("传参信息错误，盘点方案编码为空", 400);
            }
            return await repository.QuerySourceInvPrg(SData);
        }
        /// <summary>
        /// 提交盘点单
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> SubmitBill(Barcode_Inv SData)
        {
            // Submitting rejects both a null and an empty scheme code.
            if (SData.sourceBillNO == null || SData.sourceBillNO.ToString() == "")
            {
                throw new O3AppException("传参信息错误,盘点方案编号未定义!!", 400);
            }
            // A submission also needs at least one row of submitData; a null collection and an
            // empty one are both rejected.
            if (SData.submitData == null || SData.submitData.Count <= 0)
            {
                throw new O3AppException("提交信息为空!!", 400);
            }
            // The repository's string result is returned unchanged.
            return await repository.SubmitBill(SData);
        }
    }
}

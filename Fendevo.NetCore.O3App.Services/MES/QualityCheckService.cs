/*
 * Exposes quality-check bill operations as a thin guard layer over IQualityCheckRepository. Each
 * method rejects a null argument with an O3AppException carrying 400. Otherwise it hands the
 * argument unchanged to the repository method of the same name and returns that result. No state
 * is kept here beyond the repository held by the base class, so calls may come in any order.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;


using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.IRepositories;
using Microsoft.Extensions.DependencyInjection;

using MapToAttribute = Fendevo.NetCore.O3App.Shared.MapToAttribute;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.Model;

namespace Fendevo.NetCore.O3App.Services.MES
{
    /// <summary>
    /// Pairs this class with IQualityCheckService under ServiceLifetime.Transient.
    /// </summary>
    [MapTo(typeof(IQualityCheckService), ServiceLifetime.Transient)]
    public class QualityCheckService : ServiceBase<BaseEntity, IQualityCheckRepository>, IQualityCheckService
    {
        /// <summary>
        /// The same repository goes to both the base constructor and Init; every method below
        /// reaches it through the inherited repository member.
        /// </summary>
        public QualityCheckService(IQualityCheckRepository repository) : base(repository)
        {
            this.Init(repository);
        }



        /// <summary>
        /// 质检列表查询
        /// </summary>
        public async Task<object> SearchQualityBill(JObject request)
        {
            // Only null is rejected here; an empty JObject still reaches the repository.
            if (request == null)
            {
                throw new O3AppException("查询质检单参数不可为空", 400);
            }

            return await repository.SearchQualityBill(request);
        }


        /// <summary>
        /// 质检数据获取
        /// </summary>
        public async Task<object> GetQualityBill(JObject request)
        {
            if (request == null)
            {
                throw new O3AppException("获取质检单参数不可为空", 400);
            }

            return await repository.GetQualityBill(request);
        }


        /// <summary>
        /// 质检条码保存
        /// </summary>
        public async Task<object> SaveQualityBill(T_SFC_QUALITY bill)
        {
            if (bill == null)
            {
                throw new O3AppException("保存质检单参数不可为空", 400);
            }
            return await repository.SaveQualityBill(bill);
        }

        /// <summary>
        /// 质检单检验完成
        /// </summary>
        public async Task<object> QualityBillInspectionCompleted(T_SFC_QUALITY bill)
        {
            if (bill == null)
            {
                throw new O3AppException("保存质检单参数不可为空", 400);
            }
            return await repository.QualityBillInspectionCompleted(bill);
        }

        /// <summary>
        /// Unlike the other methods this one is not async, so a null request throws straight to the
        /// caller instead of through a task, and the repository task is returned without awaiting.
        /// </summary>
        public Task<object> OpenWin(JObject request)
        {
            if (request == null)
            {
                throw new O3AppException("保存质检单参数不可为空", 400);
            }
            return repository.OpenWin(request);
        }
    }
}

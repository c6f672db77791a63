/*
 * The base contract for every repository in this document. It carries the caller's LoginRequest as
 * a settable property and declares one bill-type lookup, with TEntity limited to BaseEntity types.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Domain.Interface
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        LoginRequest LoginInfo { get; set; }

        /// <summary>
        /// 回调单据（生产领料退库，委外领料退库）
        /// 获取回调单据编码
        /// </summary>
        string GetBillType(string sourceType, string sourceBillTypeID, List<BOS_SELBILL> selBillList, out string billTypeID);
    }

}

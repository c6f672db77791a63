using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories
{
    /// <summary>
    /// All members return Task, so callers must await them. Several take loose string maps or
    /// return untyped maps, which leaves key names as an agreement between both sides.
    /// </summary>
    public interface IReportInfoLoadRepository : IRepository<BaseEntity>
    {
        /// <summary>
        /// Parameters arrive as a string-to-string map rather than typed arguments. A renamed or
        /// missing key is not caught when compiling.
        /// </summary>
        Task<List<Basic>> QueryResourceByWorkCenter(Dictionary<string, string> paramaters);

        /// <summary>
        /// Same untyped parameter map as QueryResourceByWorkCenter. The keys it reads are not
        /// declared anywhere in this interface.
        /// </summary>
        Task<List<Basic>> GetTeamEmpTwo(Dictionary<string, string> paramaters);

        /// <summary>
        /// 获得报工过程中实体（如果数据库中获得为NULL,则新建空的对象）
        /// </summary>
        /// <param name="phoneID"></param>
        /// <param name="resourceID"></param>
        /// <returns></returns>
        Task<List<ProductionAct>> GetReportDataFromDB(string phoneID, string resourceID = "");

        /// <summary>
        /// 提交选择的资源
        /// </summary>
        /// <param name="resourceList"></param>
        /// <returns></returns>
        Task<List<ProductionAct>> SubmitResouces(string phoneID, List<string> resourceList);

        /// <summary>
        /// 删除选中的资源信息
        /// </summary>
        /// <param name="phoneID"></param>
        /// <param name="resourceList"></param>
        /// <returns></returns>
        Task<Dictionary<string, List<string>>> DeleteResources(string phoneID, List<string> resourceList);

        /// <summary>
        /// The result is a string-to-object map, so callers must know the keys and cast each value.
        /// </summary>
        Task<Dictionary<string, object>> GetBarcodeType(string barCode);

        /// <summary>
        /// Returns a non-generic Hashtable. Keys and values are object-typed, and a wrong cast
        /// fails only at run time.
        /// </summary>
        Task<Hashtable> InitSystemParam();

        /// <summary>
        /// The caller supplies isOtherSN alongside the barcode; nothing in this signature derives
        /// it from barCode. The result is an untyped map like GetBarcodeType's.
        /// </summary>
        Task<Dictionary<string, object>> GetMaterialInfoByBarcode(bool isOtherSN, string barCode);

        /// <summary>
        /// 判断当前用户是否在班次时间内
        /// </summary>
        /// <param name="empId">用户ID</param>
        /// <param name="dtNow">当前日期</param>
        /// <returns></returns>
        Task<DataTable> GetTeamShift(string empId, DateTime dtNow);

        /// <summary>
        /// //验证当前拿到的条码是否在扫描中
        /// </summary>
        /// <param name="flowCardId"></param>
        /// <param name="barCode"></param>
        /// <returns></returns>
        Task<bool> CheckSNReportBarcodeInfo(string flowCardId, string barCode);

        /// <summary>
        /// 按TC条码取在制数量
        /// </summary>
        /// <param name="flowCardId"></param>
        /// <param name="barCode"></param>
        /// <returns></returns>
        Task<decimal> GetConutByTCCode(string flowCardId, string barCode);

        /// <summary>
        /// 获取报工消息
        /// </summary>
        /// <param name="sendEmpId"></param>
        /// <param name="page"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        Task<object> GetReportMessage(string sendEmpId, int page, int size);
    }
}

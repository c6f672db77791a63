using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Fendevo.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    /// <summary>
    /// Several members take a complete SQL string, so the caller owns both the query text and the
    /// shape of the rows it returns. The list overload of ExecuteSqlNoneQueryAsync is documented as
    /// transactional; the single-statement overload is not. GetBarcodeCheckInfoAsync and
    /// GetBarcodeCheckInfo differ in whether an orgId is passed.
    /// </summary>
    public interface IBarcodeRepository : IRepository<BaseEntity>
    {
        /// <summary>
        /// 扫描条码
        /// </summary>
        /// <param name="barcode">可以为箱标条码、物料标签条码。也可为盘点小票中下面的一行数字符。</param>
        /// <param name="orgId">业务组织id</param>
        /// <param name="billType">出入库单据类型字段名： 入库 ICStockBillEntry 出库 ICStockBillEntry</param>
        /// <returns></returns>
        Task<List<BarCodeMsg>> GetBarcodeMsg(string barcode, string orgId, string billType = "");

        /// <summary>
        /// 获取条码信息 0：出库 1：入库 3：盘点
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        Task<List<BarcodeCheckInfo>> GetBarcodeCheckInfoAsync(string barcode);

        /// <summary>
        /// Returns a string rather than typed rows. The meaning of the int dtoType values is not
        /// defined in this interface.
        /// </summary>
        Task<string> GetScanBarcodeInfoAsync(string sql, int dtoType);

        /// <summary>
        /// 查询装箱条码信息
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        Task<List<BD_BARCODERSENTRY>> GetBoxedBarcodeAsync(string sql);

        /// <summary>
        /// 获取条码信息
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        Task<List<SpMeBarcodeInfoDto>> GetSpMeBarcodeInfoAsync(string sql);

        /// <summary>
        /// 获取条码信息：采购收料-仓库在途
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        Task<List<InBoxBarcodeInfoDto>> GetInBoxBarcodeInfoAsync(string sql);

        /// <summary>
        /// 获取箱子信息XML
        /// </summary>
        /// <param name="sql">查询sql,按据此查询结果字段值与XML节点顺序一致</param>
        /// <returns></returns>
        Task<string> GetBoxRootInfoXmlStrAsync(string sql);

        /// <summary>
        /// 单位转换 by get转 by BaseUnitQty
        /// </summary>
        /// <param name="materialId"></param>
        /// <param name="unitId"></param>
        /// <param name="baseUnitId"></param>
        /// <param name="qty"></param>
        /// <returns></returns>
        Task<decimal> GetBaseUnitQtyAsync(string materialId, string unitId, string baseUnitId, decimal qty);

        /// <summary>
        /// 更新拆箱后原箱条码
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        Task<int> UpdateBarcodeQtyAsync(string sql);

        /// <summary>
        /// 非查询
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        Task<int> ExecuteSqlNoneQueryAsync(string sql);

        /// <summary>
        /// 非查询事务
        /// </summary>
        /// <param name="sqlStrList"></param>
        /// <returns></returns>
        Task<int> ExecuteSqlNoneQueryAsync(List<string> sqlStrList);

        /// <summary>
        /// 创建BillNo
        /// </summary>
        /// <param name="billInfoJson"></param>
        /// <returns></returns>
        Task<string> CreateBillNo(string billInfoJson);

        /// <summary>
        /// 创建条码
        /// </summary>
        /// <param name="billDataJson"></param>
        /// <param name="prgKey"></param>
        /// <returns></returns>
        Task<string> CreateBarcode(string billDataJson, string prgKey);

        /// <summary>
        /// Returns a non-generic Hashtable. Callers cast each value, and a wrong cast fails only at
        /// run time.
        /// </summary>
        Task<Hashtable> GetSystemParameters(string key);

        /// <summary>
        /// 调用存储过程拆箱
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        Task SplitBox(OutBoxInputDto inputDto);

        /// <summary>
        /// 获取DataSet
        /// </summary>
        /// <param name="sqlList"></param>
        /// <returns></returns>
        Task<DataSet> GetDataSet(List<string> sqlList);
        /// <summary>
        /// 获取DataTable
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        Task<DataTable> GetDataTable(string sql);
        /// <summary>
        /// 扫描条码
        /// </summary>
        /// <param name="barcode"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        Task<List<BarcodeCheckInfo>> GetBarcodeCheckInfo(string barcode, string orgId);
    }
}

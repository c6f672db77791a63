/*
 * Low-level data access for barcode, box and unit work. Most methods take a ready-made SQL string
 * and return typed rows, a string, a DataTable, a DataSet or an int. Some methods take several
 * statements at once.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Energy.IRepositories
{
    public interface IElectricityRepository : IRepository<BaseEntity>
    {
        Task<List<BarCodeMsg>> GetBarcodeMsg(string barcode, string orgId);

        Task<List<BarcodeCheckInfo>> GetBarcodeCheckInfoAsync(string barcode);

        /// <summary>
        /// The int dtoType travels alongside the SQL; this interface defines no accepted values for
        /// it.
        /// </summary>
        Task<string> GetInfoAsync(string sql, int dtoType);

        Task<List<BD_BARCODERSENTRY>> GetBoxedBarcodeAsync(string sql);

        Task<List<SpMeBarcodeInfoDto>> GetSpMeBarcodeInfoAsync(string sql);

        Task<List<InBoxBarcodeInfoDto>> GetInBoxBarcodeInfoAsync(string sql);

        Task<DataTable> GetDataTale(string sql);
        
        Task<string> GetBoxRootInfoXmlStrAsync(string sql);

        Task<decimal> GetBaseUnitQtyAsync(string materialId, string unitId, string baseUnitId, decimal qty);

        Task<int> UpdateBarcodeQtyAsync(string sql);

        Task<int> ExecuteSqlNoneQueryAsync(string sql);

        Task<string> GetUnit(string sql);

        /// <summary>
        /// Overloads the single-statement version; passing a List&lt;string&gt; selects this one.
        /// </summary>
        Task<int> ExecuteSqlNoneQueryAsync(List<string> sqlStrList);

        Task<string> CreateBillNo(string billInfoJson);

        Task<string> CreateBarcode(string billDataJson, string prgKey);
        Task<Hashtable> GetSystemParameters(string key);

        Task SplitBox(OutBoxInputDto inputDto);

        /// <summary>
        /// Takes a list of SQL strings and returns one DataSet.
        /// </summary>
        Task<DataSet> GetDataSet(List<string> sqlList);

        /// <summary>
        /// Same name as GetBarcodeCheckInfoAsync without the suffix, but also requires orgId.
        /// </summary>
        Task<List<BarcodeCheckInfo>> GetBarcodeCheckInfo(string barcode, string orgId);
    }
}

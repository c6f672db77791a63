/*
 * Declares a repository contract over BaseEntity covering barcode check lookup, source bill
 * queries by SQL string, bill number creation from JSON and a bill type, system parameter lookup
 * by key, unit quantity conversion, and transactional execution of a list of SQL strings.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    public interface IPickMtrlRepository : IRepository<BaseEntity>
    {
        Task<List<BarcodeCheckInfo>> GetBarcodeCheckInfoAsync(string barcode);

        Task<List<SOURCEBILLINFO>> GetSourceBillDataAsync(string sqlStr);
        Task<string> CreateBillNo(string strJson, int billType);
        Task<Hashtable> GetSystemParameters(string key);

        decimal GetQty2(string materialId, string unitFrom, string unitTo, decimal qty);

        Task<int> ExecuteTransactionAsync(List<string> sqlStrList);

        /// <summary>
        /// Because the list is passed by ref, the method can add to the caller's statement list, or
        /// replace it, alongside its string result. That List&lt;string&gt; has the same type
        /// ExecuteTransactionAsync takes.
        /// </summary>
        string GetUpdateInventoryQtySqlStr(string orgID, List<BarCodeMsg<BD_BARCODERS2>> inputMaterialList, bool isPlus, ref List<string> exeSqlStrList);
    }
}

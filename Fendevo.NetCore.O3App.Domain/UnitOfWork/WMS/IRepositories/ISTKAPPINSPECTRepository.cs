/*
 * Declares a repository contract over BaseEntity, split into two groups. Most members take one
 * request object and return lists, a DataTable, an object, a bool or a string. The other two build
 * a bill number from a date, a tran type and a table name, and execute a list of SQL strings,
 * returning an int.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    public interface ISTKAPPINSPECTRepository : IRepository<BaseEntity>
    {
        Task<List<GetBDInformation>> GetBDInformation(GetBDInformationParameter SData);
        /// <summary>
        /// The result is typed only as object, so callers must know its runtime type before they
        /// use it.
        /// </summary>
        Task<object> GetAQL(getAQL SData);
        Task<DataTable> GetTestItems(GetTestItems SData);
        Task<bool> ValueIsQualified(ValueIsQualified SData);
        Task<DataTable> InStockInspectionList(InStockInspectionListRequest SData);
        Task<List<InspectionItemsDetails>> InspectionItems(InspectionItems SData);
        Task<string> InspectionItemsSubmit(InspectionItemsSubmit SData);
        Task<string> CreateBillNo(DateTime date, string tranType, string tableName);
        Task<int> ExecuteTransactionAsync(List<string> sqlList);
    }
}

/*
 * Looks up stock data in one of two modes chosen by scanType in the request. Mode 1 resolves a
 * single barcode to its material, lot and a display location built from system separator settings.
 * Any other value runs a summed inventory query, appending optional material, name, lot and
 * location filters to one SQL string. Every user-supplied text value goes through SqlText before
 * being placed inside single-quoted literals, and each call opens its own context from LoginInfo
 * and disposes it before returning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// The attribute pairs this class with ISTKInventoryRepository and a transient lifetime.
    /// </summary>
    [MapTo(typeof(ISTKInventoryRepository), ServiceLifetime.Transient)] 
    public class STKInventoryRepository : RepositoryBase<BaseEntity>, ISTKInventoryRepository
    { 
        public STKInventoryRepository() { }
        /// <summary>
        /// Reads scanType, barCodeNum, count, itemNumber, itemName, lot, stockData and orgid from
        /// the request object, and returns either four barcode fields or a single "data" entry
        /// holding the query's DataTable.
        /// </summary>
        public async Task<Dictionary<string, object>> QueryInventory(JObject paramaters)
        {
            string strSql = string.Empty;
            
            // The context is built from the current login's database alias and user ID, and
            // everything below, including AnalyzingStock, runs against this one connection.
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                if (paramaters["scanType"].ToInt()==1)
                {
                    strSql = $@"SELECT 
                             A.FSTOCKID
                            ,A.FSTOCKLOCID
                            ,B.FNUMBER AS FMATERIALNUMBER
                            ,B.FNAME AS FMATERIALNAME
                            ,C.FNUMBER AS FSCSTOCKNUMBER
                            ,C.FISOPENLOCATION
                            ,D.FNUMBER AS FSCSPNUMBER --仓位代码
                            ,A.FLOT --批号
                            FROM T_BD_BARCODERS A
                            LEFT JOIN T_BD_MATERIAL B ON A.FMATERIALID = B.FINTERID
                            LEFT JOIN T_BD_STOCK C ON A.FSTOCKID = C.FINTERID 
                            LEFT JOIN T_BAS_FLEXVALUESDETAIL D ON A.FSTOCKLOCID = D.FINTERID 
                            WHERE A.FBARCODE = '{SqlText(paramaters["barCodeNum"].ToStringEx())}'";
                    DataTable cursor = context.Database.SqlQuery(strSql);
                    // A barcode with no rows is reported to the caller as an O3AppException with
                    // code 400 rather than an empty result.
                    if (cursor == null || cursor.Rows.Count <= 0)
                        throw new O3AppException(string.Format("条码【{0}】信息未找到", paramaters["barCodeNum"].ToStringEx()), 400);

                    string strLocation = string.Empty;                    
                    // The location string stays empty when the barcode row has no stock number.
                    if (!string.IsNullOrEmpty(cursor.Rows[0]["FSCSTOCKNUMBER"].ToStringEx()))
                    {
                        // Both separators are requested in one call and read back by name from the
                        // returned Hashtable.
                        Hashtable sysParams = context.PBValue("STOCKCHAR,C;" +
                                                         "FLEXCHAR,C;");
                        string stcokChar = sysParams["STOCKCHAR"].ToStringEx();
                        string valueChar = stcokChar ??  "-";
                        string flexChar = sysParams["FLEXCHAR"].ToStringEx() ?? ".";

                        // Bin numbers are appended only when the stock has FISOPENLOCATION set and
                        // a bin number exists; for example, stock WH01, bin A.01 and separators
                        // "-" and "_" give "WH01-A_01", otherwise just "WH01".
                        strLocation = cursor.Rows[0]["FISOPENLOCATION"].ToBoolean() && !string.IsNullOrEmpty(cursor.Rows[0]["FSCSPNUMBER"].ToString()) ? cursor.Rows[0]["FSCSTOCKNUMBER"].ToString() + valueChar + cursor.Rows[0]["FSCSPNUMBER"].ToString().Replace(".", flexChar) : cursor.Rows[0]["FSCSTOCKNUMBER"].ToString();
                    }

                    // The dictionary is already fully computed, so Task.Run only wraps it in a
                    // task.
                    return await Task.Run(() => new Dictionary<string, object>
                    { {"itemNumber" ,cursor.Rows[0]["FMATERIALNUMBER"]},
                                 { "itemName" ,cursor.Rows[0]["FMATERIALNAME"]},
                                 {"FLocation" , strLocation},
                                 { "FLot" , cursor.Rows[0]["FLOT"]}
                    });
                }
                else
                {
                    // The row limit comes straight from count, and WHERE 1=1 lets every optional
                    // filter below start with AND.
                    strSql = $@"SELECT TOP {paramaters["count"].ToInt()}
                                CONVERT(FLOAT,ISNULL(SUM(A.FBASEUNITQTY),0)) AS FQTY,
                                C.FNUMBER AS FSTOCKNUMBER,
                                C.FNAME as FSTOCKNAME,
                                D.FNAME as FSPNAME,
                                D.FNUMBER AS FSPNUMBER,
                                B.FNUMBER AS FMATERIALNUMBER, B.FNAME AS FMATERIALNAME,
                                A.FLOT,
                                B.FSPECIFICATION,
                                E.FNAME AS FUNITNAME,
                                F.FNAME AS FAUXPROPID
                            FROM T_STK_INVENTORY (nolock) A
                            LEFT JOIN T_BD_MATERIAL B ON A.FMATERIALID = B.FINTERID
                            LEFT JOIN T_BD_STOCK C ON A.FSTOCKID = C.FINTERID 
                            LEFT JOIN T_BAS_FLEXVALUESDETAIL D ON A.FSTOCKLOCID = D.FINTERID 
                            LEFT JOIN T_BD_UNIT E ON A.FBASEUNITID = E.FINTERID
                            LEFT JOIN T_BD_FLEXSITEMDETAILV F ON A.FAUXPROPID=F.FINTERID
                            WHERE 1=1 ";

                    var itemNumber = paramaters["itemNumber"].ToStringEx().Trim();
                    if (!string.IsNullOrEmpty(itemNumber))
                    {
                        // A comma switches to an exact IN match, so "M1,M2" becomes IN
                        // ('M1','M2'); a single value is matched as a substring with LIKE.
                        if (paramaters["itemNumber"].ToStringEx().Contains(","))
                        {
                            // Quotes are doubled before splitting, so each IN element keeps its
                            // escaped apostrophes.
                            strSql += " AND B.FNUMBER IN ('" + string.Join("','", SqlText(itemNumber).Split(',')) + "')";
                        }
                        else
                        {
                            strSql += " AND B.FNUMBER LIKE '%" + SqlText(itemNumber) + "%'";
                        }
                    }
                    // Material names follow the same comma rule as material numbers.
                    var itemName = paramaters["itemName"].ToStringEx().Trim();
                    if (!string.IsNullOrEmpty(itemName))
                    {
                        if (itemName.Contains(","))
                        {
                            strSql += " AND B.FNAME IN ('" + string.Join("','", SqlText(itemName).Split(',')) + "')";
                        }
                        else
                        {
                            strSql += " AND B.FNAME LIKE '%" + SqlText(itemName) + "%'";
                        }
                    }

                    // Lots follow the same comma rule, filtering the inventory table's own FLOT
                    // column.
                    var lot = paramaters["lot"].ToStringEx().Trim();
                    if (!string.IsNullOrEmpty(lot))
                    {
                        if (lot.Contains(","))
                        {
                            strSql += " AND A.FLOT IN ('" + string.Join("','", SqlText(lot).Split(',')) + "')";
                        }
                        else
                        {
                            strSql += " AND A.FLOT LIKE '%" + SqlText(lot) + "%'";
                        }
                    }


                    var stockData = paramaters["stockData"].ToStringEx().Trim();
                    if (!string.IsNullOrEmpty(stockData))
                    {
                        //库存查询 支持仓库、仓位、仓库+仓位 
                        OrgID = paramaters["orgid"].ToStringEx();
                        // OrgID is assigned from orgid just before AnalyzingStock resolves
                        // stockData, which may name a stock, a bin, or both.
                        LOCATION location = await  AnalyzingStock(context, stockData, false);

                        // A location text that cannot be resolved stops the query with code 400.
                        if (location == null)
                        {
                            throw new O3AppException(string.Format("位置信息【{0}】未找到", stockData), 400);
                        }

                        // Each resolved ID adds its own filter, so a bare stock matches all of its
                        // bins while a stock plus bin narrows the result to that one bin.
                        if (!string.IsNullOrEmpty(location.FSTOCKID))
                        {
                            strSql += " AND A.FSTOCKID = '" + SqlText(location.FSTOCKID) + "'";
                        }
                        if (!string.IsNullOrEmpty(location.FSTOCKLOCID))
                        {
                            strSql += " AND A.FSTOCKLOCID = '" + SqlText(location.FSTOCKLOCID) + "'";
                        }
                    }
                    // Quantities are summed per stock, bin, material, lot, unit and auxiliary
                    // property; grouping on A.FAUXPROPID keeps rows with equal property names but
                    // different IDs apart.
                    strSql += " GROUP BY C.FNUMBER,C.FNAME,D.FNAME,D.FNUMBER,B.FNUMBER,B.FNAME,A.FLOT,B.FSPECIFICATION,E.FNAME,A.FAUXPROPID,F.FNAME";

                    DataTable cursor = context.Database.SqlQuery(strSql);
                    // The raw DataTable is returned under the single key "data".
                    return await Task.Run(() => new Dictionary<string, object>{{"data" ,cursor}});
                }
            }
        }

        /// <summary>
        /// Doubles each apostrophe so the value stays inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; a null input returns null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value?.Replace("'", "''");
        }
    }
}

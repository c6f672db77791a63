/*
 * Reads and changes barcode records in the barcode tables with raw SQL: it looks barcodes up,
 * converts quantities, issues numbers, runs caller-supplied statements and takes apart packing
 * boxes. Each public method opens its own APPServerContext from LoginInfo.DBAias and
 * LoginInfo.UserID, so calls share no connection or transaction. Methods that write begin a
 * transaction, commit only after every statement has run, and roll back in the catch. Any failure
 * is rethrown as O3AppException. String values are placed inside quoted SQL literals through
 * SqlText. SplitBox combines the box's XML content list, read via GetBoxRootInfo, with edits to
 * the box entry table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// IBarcodeRepository接口实现
    /// </summary>
    [MapTo(typeof(IBarcodeRepository), ServiceLifetime.Transient)]
    public class BarcodeRepository : RepositoryBase<BaseEntity>, IBarcodeRepository
    {
        #region 条码查询
        /// <summary>
        /// 获取条码信息
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="orgId">组织ID</param>
        /// <param name="billType">单据类型</param>
        /// <returns></returns>
        public async Task<List<BarCodeMsg>> GetBarcodeMsg(string barcode, string orgId, string billType = "")
        {
            // Anything thrown inside, including a failure to open the context, comes out as
            // O3AppException carrying only the original message.
            try
            {
                using (var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // The query uses the value returned by GetAnalysisBarCode, not the raw
                    // argument.
                    barcode = GetAnalysisBarCode(dbContext, barcode, String.Empty);

                    #region 根据条码信息查询条码信息

                       // FEXPIRYDATE is set only when FKFDATE is non-empty, the material has
                       // FISKFPERIOD = 1 and FKFPERIOD > 0. FKFUNIT 2 adds years, 1 adds months
                       // and any other value adds days. For example, FKFPERIOD 6 with FKFUNIT 1
                       // gives FKFDATE plus six months. The LEFT JOINs keep the barcode row even
                       // when the material, stock, location or supplier is missing, leaving those
                       // names null.
                       var sqlStr = @"SELECT 
                                A.*, 
                                B.FNUMBER AS FITEMNUMBER, 
                                B.FNAME AS FITEMNAME,
                                B.FSPECIFICATION,
                                B.FKFPERIOD,
                                B.FKFUNIT,
                                (CASE WHEN ISNULL(A.FKFDATE,'')<> '' AND B.FISKFPERIOD = 1 AND B.FKFPERIOD > 0 THEN(CASE B.FKFUNIT WHEN 2 THEN DATEADD(YEAR, B.FKFPERIOD, A.FKFDATE) WHEN 1 THEN DATEADD(MONTH, B.FKFPERIOD, A.FKFDATE) ELSE DATEADD(DAY, B.FKFPERIOD, A.FKFDATE) END) ELSE NULL END) AS FEXPIRYDATE
                                ,C.FNAME AS FSTOCKNAME
                                ,C.FISOPENLOCATION
                                ,C.FNUMBER as FSTOCKNO
                                ,S4.FNAME AS  FUNITNAME --单位名称
                                ,D.FNUMBER AS FSPNUMBER --仓位代码
                                ,D.FNAME AS FSTOCKLOCNAME
                                ,E.FNAME AS FAUXPROPNAME
                                ,F.FNAME AS FSUPPLYNAME
                                ,G.FNAME AS FSTOCKSTATUSNAME
                                FROM T_BD_BARCODERS A
                                LEFT JOIN T_BD_MATERIAL B ON B.FINTERID = A.FMATERIALID
                                LEFT JOIN T_BD_UNIT S4 ON A.FUNITID = S4.FINTERID
                                LEFT JOIN T_BD_STOCK C ON A.FSTOCKID=C.FINTERID
                                LEFT JOIN T_BAS_FLEXVALUESDETAIL D ON A.FSTOCKLOCID=D.FINTERID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV E ON A.FAUXPROPID=E.FINTERID
								LEFT JOIN SYS_SUPPLIER F ON A.FSUPPLYID=F.FINTERID
                                LEFT JOIN T_BD_STOCKSTATUS G ON A.FSTOCKSTATUSID=G.FNUMBER
                                WHERE A.FBARCODE ='" + SqlText(barcode) + "'";

                        // The two ifs have no braces, so the company filter is skipped entirely
                        // for QM_STKAPPCHANGE bills. For every other bill type it is applied only
                        // when orgId is not blank.
                        if (billType.ToUpperEx() != "QM_STKAPPCHANGE")
                            if (!orgId.IsNullOrWhiteSpace())
                            {
                                // Rows whose FCOMPANYID is an empty string also match, so
                                // unassigned barcodes are returned for any organisation.
                                sqlStr = sqlStr + " AND (A.FCOMPANYID='" + SqlText(orgId) + "' OR A.FCOMPANYID='') ";
                            }

                    var result = await dbContext.Database.SqlQueryAsync<BarCodeMsg>(sqlStr);
                    // Only the first row gets FLOCATION. Any further rows keep whatever the query
                    // mapped into it.
                    if (result.Count > 0)
                    {
                        // Reads the STOCKCHAR and FLEXCHAR system parameters. They control how
                        // stock and location codes are joined.
                        Hashtable sysParams = dbContext.PBValue("STOCKCHAR,C;FLEXCHAR,C;");
                        string _stcokChar = sysParams["STOCKCHAR"].ToStringEx();
                        // Without a STOCKCHAR value, "-" separates the stock number from the
                        // location number.
                        string _valueChar = _stcokChar == null ? "-" : _stcokChar;
                        string _flexChar = sysParams["FLEXCHAR"].ToStringEx();
                        // Without a FLEXCHAR value, "." is used, which leaves the dots in
                        // FSPNUMBER unchanged.
                        if (_flexChar == null) _flexChar = ".";
                        // With location management on and a location number present, stock "WH01",
                        // location "A.01", STOCKCHAR "-" and FLEXCHAR "_" give "WH01-A_01".
                        // Otherwise the location is just "WH01".
                        result[0].FLOCATION = result[0].FISOPENLOCATION==true && !String.IsNullOrEmpty(result[0].FSPNUMBER) ? 
                                               result[0].FSTOCKNO.ToStringEx() + _valueChar + result[0].FSPNUMBER.ToStringEx().Replace(".", _flexChar) : result[0].FSTOCKNO.ToStringEx();
                    }

                    return result;
                    #endregion
                }
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }
        #endregion

        /// <summary>
        /// 根据条码确认条码是否存在
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public async Task<List<BarcodeCheckInfo>> GetBarcodeCheckInfoAsync(string barcode)
        {
            // Looks a barcode up in T_BD_BARCODERS with no company filter. An empty list means the
            // barcode does not exist.
            try
            {
                await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
                var sqlStr = @"SELECT * FROM T_BD_BARCODERS
                                WHERE FBARCODE ='" + SqlText(barcode) + "'";
                return await dbContext.Database.SqlQueryAsync<BarcodeCheckInfo>(sqlStr);
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 获取扫描条码信息
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="billType"></param>
        /// <returns></returns>
        public async Task<string> GetScanBarcodeInfoAsync(string sql, int billType)
        {
            // The context is created outside the try, so a failure to construct it is not wrapped
            // in O3AppException.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // The caller's SQL must return columns matching the chosen DTO. billType 1 maps to
                // BarcodeInfoDto1, 2 to BarcodeInfoDto2, and the result list is returned as JSON.
                // Any other value returns an empty string without running the SQL.
                switch (billType)
                {
                    case 1:
                        var info1List = await dbContext.Database.SqlQueryAsync<BarcodeInfoDto1>(sql);
                        return JsonOperator.JsonSerialize(info1List);
                    case 2:
                        var info2List = await dbContext.Database.SqlQueryAsync<BarcodeInfoDto2>(sql);
                        return JsonOperator.JsonSerialize(info2List);
                    default:
                        return "";
                }
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 获取装箱状态条码信息
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public async Task<List<BD_BARCODERSENTRY>> GetBoxedBarcodeAsync(string sql)
        {
            // Runs the caller's SQL and maps rows to BD_BARCODERSENTRY, the box entry rows.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                return await dbContext.Database.SqlQueryAsync<BD_BARCODERSENTRY>(sql);
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 根据SQL语句获取HHT_CommonMethods.SpMeBarcodeInfo对象集合
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public async Task<List<SpMeBarcodeInfoDto>> GetSpMeBarcodeInfoAsync(string sql)
        {
            // Runs the caller's SQL and maps rows to SpMeBarcodeInfoDto.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                return await dbContext.Database.SqlQueryAsync<SpMeBarcodeInfoDto>(sql);
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 根据SQL语句获取装箱条码列表
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public async Task<List<InBoxBarcodeInfoDto>> GetInBoxBarcodeInfoAsync(string sql)
        {
            // Runs the caller's SQL and maps rows to InBoxBarcodeInfoDto.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                return await dbContext.Database.SqlQueryAsync<InBoxBarcodeInfoDto>(sql);
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 获取箱码底阶明细
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public async Task<string> GetBoxRootInfoXmlStrAsync(string sql)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // The SQL is expected to select from T_BD_BARCODERS4, whose FBOXINFO column holds
                // a box's XML content list.
                var rootInfo = await dbContext.Database.SqlQueryAsync<BD_BARCODERS4>(sql);
                // This throw happens inside the try, so the catch below wraps it again. The
                // message is kept and the exception becomes the inner exception.
                if (rootInfo.Count == 0)
                {
                    throw new O3AppException("箱码底阶明细未找到，请重新扫描！");
                }

                // With several matching rows, only the first row's FBOXINFO is returned.
                var result = rootInfo.FirstOrDefault();
                return result.FBOXINFO;
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message, ex);
            }
        }

        /// <summary>
        /// 换算基础单位数量
        /// </summary>
        /// <param name="materialId">物料ID</param>
        /// <param name="unitId">单位ID</param>
        /// <param name="baseUnitId">基础单位ID</param>
        /// <param name="qty">换算数量</param>
        /// <returns></returns>
        public async Task<decimal> GetBaseUnitQtyAsync(string materialId, string unitId, string baseUnitId, decimal qty)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // The conversion is done synchronously by GetMaterQty2 on this method's context.
                // The method only adds context handling and exception wrapping.
                var baseQty = GetMaterQty2(dbContext, materialId, unitId, baseUnitId, qty);
                return baseQty;
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 条码拆分
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public async Task<int> UpdateBarcodeQtyAsync(string sql)
        {
            // Runs one update that must change exactly one barcode row, for example the reduced
            // quantity of the barcode being split.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            int result = 0;
            try
            {
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                var rows = await dbContext.Database.SqlNonQueryAsync(sql);
                // Zero rows means the barcode is gone and more than one means it is duplicated.
                // Both cases throw, so the catch rolls the update back.
                if (rows == 0)
                {
                    throw new Exception("更新被拆分条码数量失败，条码已不存在！");
                }
                else if (rows > 1)
                {
                    throw new Exception("更新被拆分条码数量失败，存在重复的条码！");
                }
                else
                {
                    // Returns 1 only on commit. Any failure throws, so callers never see 0
                    // returned.
                    result = 1;
                    await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                throw new O3AppException(e.Message);
            }

            return result;
        }

        /// <summary>
        /// 执行sql语句
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public async Task<int> ExecuteSqlNoneQueryAsync(string sql)
        {
            // Runs one statement in its own transaction and returns the number of rows it
            // affected. That number can be 0 without error.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            int result = 0;
            try
            {
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                var rows = await dbContext.Database.SqlNonQueryAsync(sql);
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
                result = rows;
            }
            catch (Exception e)
            {
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                throw new O3AppException(e.Message);
            }

            return result;
        }

        /// <summary>
        /// Runs all statements in one transaction, in list order, so either all of them are kept
        /// or, if any throws, none are. Returns 1 on success, including for an empty list.
        /// </summary>
        public async Task<int> ExecuteSqlNoneQueryAsync(List<string> sqlStrList)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            int result = 0;
            try
            {
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                foreach (var sql in sqlStrList)
                {
                    await dbContext.Database.SqlNonQueryAsync(sql);
                }
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
                result = 1;
            }
            catch (Exception e)
            {
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                throw new O3AppException(e.Message);
            }

            return result;
        }

        #region 条码
        /// <summary>
        /// 获取生成条码的基础信息
        /// </summary>
        /// <param name="billInfoJson"></param>
        /// <returns></returns>
        public async Task<string> CreateBillNo(string billInfoJson)
        {
            // Asks CreateBilllNO for a new number for program key STK_BARCODESPLIT, checked
            // against FBILLNO in T_BD_BARCODERSCHANGE. billInfoJson is passed through unchanged.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                string newNo = CreateBilllNO(dbContext, billInfoJson, "STK_BARCODESPLIT", "T_BD_BARCODERSCHANGE", "FBILLNO", null, null);
                return newNo;
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }
        #endregion

        /// <summary>
        ///  生成条码
        /// </summary>
        /// <param name="billDataJson"></param>
        /// <param name="prgKey"></param>
        /// <returns></returns>
        public async Task<string> CreateBarcode(string billDataJson, string prgKey)
        {
            // Like CreateBillNo, except the caller supplies the program key and the number is
            // generated for FBARCODE in T_BD_BARCODERS.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                string barCode = CreateBarCodeNo(dbContext, billDataJson, prgKey, "T_BD_BARCODERS", "FBARCODE", null, null);
                return barCode;
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 获取系统参数
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public async Task<Hashtable> GetSystemParameters(string key)
        {
            // key is passed straight to PBValue, so it must use the format PBValue reads.
            // GetBarcodeMsg passes "STOCKCHAR,C;FLEXCHAR,C;", for example.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                Hashtable sysParams = dbContext.PBValue(key);
                return sysParams;
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 拆箱
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        public async Task SplitBox(OutBoxInputDto inputDto)
        {
            // Every statement below runs on this context's transaction, so a failure at any step
            // undoes the whole split.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                // GetBoxRootInfo reads through GetBoxRootInfoXmlStrAsync, which opens a separate
                // context. This read is not part of the transaction above. If the box has no XML
                // row, it throws before any change is made.
                var rootInfo = await GetBoxRootInfo(inputDto.BoxCode);
                var sqlList = new List<string>();

                var boxedBarcodeInfoSqlStr = @"SELECT * FROM  T_BD_BARCODERSENTRY WHERE FBOXCODE='" + SqlText(inputDto.BoxCode) + "'";
                var boxedBarcodeInfoList = await dbContext.Database.SqlQueryAsync<BD_BARCODERSENTRY>(boxedBarcodeInfoSqlStr);
                // A non-empty OutBoxInfo lists the entries that stay in the box. An empty one
                // dissolves the box completely (else branch).
                if (inputDto.OutBoxInfo.Count > 0)
                {
                    foreach (var entry in boxedBarcodeInfoList)
                    {
                        // Example: a box holds detail ids d1, d2 and d3 and OutBoxInfo holds d1
                        // and d3. Only d2's entry is deleted and its barcode is marked as no
                        // longer in a box.
                        if (!inputDto.OutBoxInfo.Exists(o => o.DetailId == entry.FDETAILID))
                        {
                            sqlList.Add(@"DELETE T FROM T_BD_BARCODERSENTRY T WHERE T.FDETAILID='" + entry.FDETAILID + @"'");
                            sqlList.Add(@"UPDATE T_BD_BARCODERS SET FINBOX=0 WHERE FBARCODE='" + SqlText(entry.FBARCODE) + @"'");

                            // Keeps the XML content list in step with the entry table by dropping
                            // the removed barcode from it too.
                            var item = rootInfo.FirstOrDefault(o => o.FBARCODE == entry.FBARCODE);
                            rootInfo.Remove(item);
                        }
                    }
                    // The box quantity and XML are rewritten only when at least one entry was
                    // removed. If nothing left the box, both stay as they were.
                    if (sqlList.Count > 0)
                    {
                        // The box barcode's quantities become the sums over OutBoxInfo. For
                        // example, remaining quantities 4 and 6 set FQTY to 10.
                        sqlList.Add(string.Format(@"UPDATE T_BD_BARCODERS
                                SET FQTY={0},
                                    FBASEQTY={1}
                                WHERE FBARCODE='{2}'",
                            inputDto.OutBoxInfo.Sum(o => o.Qty),
                            inputDto.OutBoxInfo.Sum(o => o.BaseQty),
                            SqlText(inputDto.BoxCode)));
                        // Stores the shortened content list back as UTF-8 XML, in the same shape
                        // GetBoxRootInfo reads.
                        sqlList.Add(@"UPDATE T_BD_BARCODERS4 
                                SET FBOXINFO='" + SqlText(XmlHelper.XmlSerialize(rootInfo, Encoding.UTF8)) + @"' 
                                WHERE FBARCODE='" + SqlText(inputDto.BoxCode) + "'");
                    }

                    foreach (var itemSql in sqlList)
                    {
                        await dbContext.Database.SqlNonQueryAsync(itemSql);
                    }

                    sqlList.Clear();
                    // The entries are read again after the deletes and renumbered 1..n in their
                    // old FENTRYID order. For example, remaining FENTRYID 1 and 3 become 1 and 2.
                    var entryId = 1;
                    boxedBarcodeInfoList = await dbContext.Database.SqlQueryAsync<BD_BARCODERSENTRY>(boxedBarcodeInfoSqlStr);
                    boxedBarcodeInfoList = boxedBarcodeInfoList.OrderBy(o => o.FENTRYID).ToList();
                    foreach (var entry in boxedBarcodeInfoList)
                    {
                        // Each update matches the entry by FBARCODE, not by FDETAILID.
                        sqlList.Add(string.Format(@"UPDATE T_BD_BARCODERSENTRY SET FENTRYID={0} WHERE FBARCODE='{1}'", entryId++, SqlText(entry.FBARCODE)));
                    }

                    foreach (var itemSql in sqlList)
                    {
                        await dbContext.Database.SqlNonQueryAsync(itemSql);
                    }
                }
                else
                {
                    // FINBOX is cleared first, because this update finds the contained barcodes
                    // through the entry rows that the next statement deletes.
                    sqlList.Add(@"UPDATE T1
                            SET T1.FINBOX=0
                            FROM T_BD_BARCODERS T1
                            INNER JOIN T_BD_BARCODERSENTRY T2 ON T2.FBARCODE=T1.FBARCODE
                            WHERE T2.FBOXCODE='" + SqlText(inputDto.BoxCode) + "'");
                    // The next statements remove, in order, the box entries, the box's XML row and
                    // the box barcode itself.
                    sqlList.Add(@"DELETE FROM T_BD_BARCODERSENTRY WHERE FBOXCODE='" + SqlText(inputDto.BoxCode) + "'");
                    sqlList.Add(@"DELETE FROM T_BD_BARCODERS4 WHERE FBARCODE='" + SqlText(inputDto.BoxCode) + "'");
                    sqlList.Add(@"DELETE FROM T_BD_BARCODERS WHERE FBARCODE='" + SqlText(inputDto.BoxCode) + "'");

                    foreach (var itemSql in sqlList)
                    {
                        await dbContext.Database.SqlNonQueryAsync(itemSql);
                    }
                }

                // The transaction is committed only after every statement in whichever branch ran
                // has succeeded.
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                throw new O3AppException(e.Message);
            }
        }

        #region 私有方法
        /// <summary>
        /// 获取箱码底阶明细
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        private async Task<BARCODE> GetBoxRootInfo(string barcode)
        {
            // Loads a box's XML content list by barcode and turns it into a BARCODE list of DATA
            // items. A missing row or unreadable XML surfaces as O3AppException.
            try
            {
                var boxRootInfoXmlSqlStr = @"SELECT * FROM T_BD_BARCODERS4 WHERE FBARCODE='" + SqlText(barcode) + "'";
                var boxRootInfoXml = await GetBoxRootInfoXmlStrAsync(boxRootInfoXmlSqlStr);
                return XmlHelper.XmlDeserialize<BARCODE>(boxRootInfoXml, Encoding.UTF8);
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal. For
            // example, A'B becomes A''B. Null stays null, so it concatenates as an empty string.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// The XML shape of the box content list: a BARCODE root holding one DATA element per
        /// contained barcode.
        /// </summary>
        [Serializable]
        [XmlRoot("BARCODE")]
        public class BARCODE : List<DATA>
        {
        }

        /// <summary>
        /// One contained barcode and its quantity, stored as the FBARCODE and FQTY XML attributes.
        /// </summary>
        [Serializable]
        [XmlRoot("DATA")]
        public class DATA
        {
            [XmlAttribute("FBARCODE")]
            public string FBARCODE { get; set; }
            [XmlAttribute("FQTY")]
            public decimal FQTY { get; set; }
        }
        #endregion

        /// <summary>
        /// 获取DataSet
        /// </summary>
        /// <param name="sqlList"></param>
        /// <returns></returns>
        public async Task<DataSet> GetDataSet(List<string> sqlList)
        {
            // Adds a copy of each query's result table, one table per statement in list order. An
            // empty list gives an empty DataSet.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                var dsData = new DataSet();
                foreach (string itemSql in sqlList)
                {
                    dsData.Tables.Add(dbContext.Database.SqlQuery(itemSql).Copy());
                }
                return dsData;
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 获取DataTable
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public async Task<DataTable> GetDataTable(string sql)
        {
            // Returns the DataTable from SqlQuery directly, without the copy that GetDataSet
            // makes.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                return dbContext.Database.SqlQuery(sql);
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 获取单据的条码信息
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="orgId">组织ID</param>
        /// <returns></returns>
        public async Task<List<BarcodeCheckInfo>> GetBarcodeCheckInfo(string barcode, string orgId)
        {
            // Same lookup as GetBarcodeCheckInfoAsync. When orgId is not blank, it also keeps only
            // rows of that company or with an empty FCOMPANYID.
            try
            {
                await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
                var sqlStr = @"SELECT * FROM T_BD_BARCODERS WHERE FBARCODE ='" + SqlText(barcode) + "'";
                if (!orgId.IsNullOrWhiteSpace())
                {
                    sqlStr = sqlStr + " AND (FCOMPANYID='" + SqlText(orgId) + "' OR FCOMPANYID='')";
                }
                return await dbContext.Database.SqlQueryAsync<BarcodeCheckInfo>(sqlStr);
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }
    }
}

/*
 * Provides barcode lookups, box splitting and general SQL execution over a repository base class.
 * Every public method opens its own APPServerContext from the current login's DBAias and UserID
 * and disposes it on return, so calls share no connection or transaction. Reads either run queries
 * built here from escaped input, or run SQL supplied by the caller and map the rows to DTOs, JSON,
 * a DataTable or a DataSet. Writes run inside a transaction that commits on success and rolls back
 * on any exception. Failures reach callers as O3AppException.
 */
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Energy.IRepositories;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Fendevo.NetCore.O3App.Repositories.Energy
{
    /// <summary>
    /// Registered for IElectricityRepository with a transient lifetime. The class keeps no fields
    /// and each method builds its own context, so an instance holds no state between calls.
    /// </summary>
    [MapTo(typeof(IElectricityRepository), ServiceLifetime.Transient)]
    public class ElectricityRepository : RepositoryBase<BaseEntity>, IElectricityRepository
    {
        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value">值</param>
        /// <returns></returns>
        private static string SqlEscape(string value)
        {
            // Doubles every single quote so a value can sit inside a '...' SQL literal; for
            // example, a'b becomes a''b. Null stays null, and concatenating null yields the empty
            // literal ''.
            return value?.Replace("'", "''");
        }

        #region 根据条码获取条码信息
        /// <summary>
        /// /根据条码获取条码信息
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="orgId">组织ID</param>
        /// <returns></returns>
        public async Task<List<BarCodeMsg>> GetBarcodeMsg(string barcode, string orgId)
        {
            try
            {
                await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
                // The barcode is first passed through GetAnalysisBarCode on the same context. The
                // query matches on the value it returns, not on the raw input.
                barcode = GetAnalysisBarCode(dbContext, barcode, string.Empty);
                // Joins the barcode row to the names of its material, stock, location, auxiliary
                // property, supplier and stock status, with stock status matched on its FNUMBER.
                // FEXPIRYDATE is filled only when FKFDATE is non-empty, FISKFPERIOD is 1 and
                // FKFPERIOD is above 0. It adds FKFPERIOD years when FKFUNIT is 2, months when it
                // is 1, and days otherwise, so a period of 6 with unit 1 gives FKFDATE plus six
                // months.
                string sqlStr = @"SELECT 
                                A.*, 
                                B.FNUMBER AS FITEMNUMBER, 
                                B.FNAME AS FITEMNAME,
                                B.FSPECIFICATION,
                                B.FKFPERIOD,
                                B.FKFUNIT,
                                (CASE WHEN ISNULL(A.FKFDATE,'')<> '' AND B.FISKFPERIOD = 1 AND B.FKFPERIOD > 0 THEN(CASE B.FKFUNIT WHEN 2 THEN DATEADD(YEAR, B.FKFPERIOD, A.FKFDATE) WHEN 1 THEN DATEADD(MONTH, B.FKFPERIOD, A.FKFDATE) ELSE DATEADD(DAY, B.FKFPERIOD, A.FKFDATE) END) ELSE NULL END) AS FEXPIRYDATE
                                ,C.FNAME AS FSTOCKNAME
                                ,D.FNAME AS FSTOCKLOCNAME
                                ,E.FNAME AS FAUXPROPNAME
                                ,F.FNAME AS FSUPPLYNAME
                                ,G.FNAME AS FSTOCKSTATUSNAME
                                FROM T_BD_BARCODERS A
                                LEFT JOIN T_BD_MATERIAL B ON B.FINTERID = A.FMATERIALID
                                LEFT JOIN T_BD_STOCK C ON A.FSTOCKID=C.FINTERID
                                LEFT JOIN T_BAS_FLEXVALUESDETAIL D ON A.FSTOCKLOCID=D.FINTERID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV E ON A.FAUXPROPID=E.FINTERID
								LEFT JOIN SYS_SUPPLIER F ON A.FSUPPLYID=F.FINTERID
                                LEFT JOIN T_BD_STOCKSTATUS G ON A.FSTOCKSTATUSID=G.FNUMBER
                                WHERE A.FBARCODE ='" + SqlEscape(barcode) + "'";
                // A blank orgId skips the company condition entirely. Otherwise, rows of that
                // company and rows with an empty FCOMPANYID both match.
                if (!orgId.IsNullOrWhiteSpace())
                {
                    sqlStr += " AND (A.FCOMPANYID='" + SqlEscape(orgId) + "' OR A.FCOMPANYID='') ";
                }
                return await dbContext.Database.SqlQueryAsync<BarCodeMsg>(sqlStr);
            }
            catch (Exception e)
            {
                // Errors from creating the context, analysing the barcode or running the query all
                // surface as O3AppException carrying the original message.
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// /获取所有扫描条码
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <returns></returns>
        public async Task<List<BarcodeCheckInfo>> GetBarcodeCheckInfoAsync(string barcode)
        {
            try
            {
                await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
                // Matches the raw barcode, with no analysis step and no company condition, unlike
                // GetBarcodeMsg and GetBarcodeCheckInfo.
                string sqlStr = @"SELECT * FROM T_BD_BARCODERS
                                WHERE FBARCODE ='" + SqlEscape(barcode) + "'";
                return await dbContext.Database.SqlQueryAsync<BarcodeCheckInfo>(sqlStr);
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }
        #endregion

        #region 获取表单嵌套数据信息
        /// <summary>
        /// 获取表单嵌套数据信息
        /// </summary>
        /// <param name="sql">SQL</param>
        /// <param name="billType">表单类型 1</param>
        /// <returns></returns>
        public async Task<string> GetInfoAsync(string sql, int billType)
        {
            // The context is created before the try, so a failure while opening it is not wrapped
            // into O3AppException.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // billType selects the row type that the caller's SQL is mapped onto before JSON
                // serialization: 1 is EnergyInfoDto, 2 is BarcodeInfoDto2, 3 is EnergyInfoDto2, 4
                // is RealTimePower and 5 is DataList.
                switch (billType)
                {
                    case 1:
                        return JsonOperator.JsonSerialize(await dbContext.Database.SqlQueryAsync<EnergyInfoDto>(sql));
                    case 2:
                        return JsonOperator.JsonSerialize(await dbContext.Database.SqlQueryAsync<BarcodeInfoDto2>(sql));
                    case 3:
                        return JsonOperator.JsonSerialize(await dbContext.Database.SqlQueryAsync<EnergyInfoDto2>(sql));
                    case 4:
                        return JsonOperator.JsonSerialize(await dbContext.Database.SqlQueryAsync<RealTimePower>(sql));
                    case 5:
                        return JsonOperator.JsonSerialize(await dbContext.Database.SqlQueryAsync<DataList>(sql));
                    // Any other billType runs no query and falls through to return an empty
                    // string.
                    default:
                        break;
                }

            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
            return "";
        }


        /// <summary>
        /// 获取表
        /// </summary>
        /// <param name="sql">SQL</param>
        /// <returns></returns>
        public async Task<DataTable> GetDataTale(string sql)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // The query runs synchronously through SqlQuery, and its DataTable is returned as
                // produced.
                var dt = dbContext.Database.SqlQuery(sql);
                return dt;
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        #endregion

        #region 条码拆箱
        /// <summary>
        /// 获取箱码附加的条码信息
        /// </summary>
        /// <param name="sql">SQL</param>
        /// <returns></returns>
        public async Task<List<BD_BARCODERSENTRY>> GetBoxedBarcodeAsync(string sql)
        {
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
        /// 获取SP码附加的条码信息
        /// </summary>
        /// <param name="sql">SQL</param>
        /// <returns></returns>
        public async Task<List<SpMeBarcodeInfoDto>> GetSpMeBarcodeInfoAsync(string sql)
        {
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
        /// 获取是箱码的条码信息
        /// </summary>
        /// <param name="sql">SQL</param>
        /// <returns></returns>
        public async Task<List<InBoxBarcodeInfoDto>> GetInBoxBarcodeInfoAsync(string sql)
        {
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
        /// 根据条码获取箱码明细XML字符串
        /// </summary>
        /// <param name="sql">SQL</param>
        /// <returns></returns>
        public async Task<string> GetBoxRootInfoXmlStrAsync(string sql)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // Only the first row's FBOXINFO XML is used; GetBoxRootInfo deserializes it into
                // BARCODE.
                var rootInfo = await dbContext.Database.SqlQueryAsync<BD_BARCODERS4>(sql);
                // No row means the box has no root detail, and the message asks the user to scan
                // again. The catch below wraps this exception again, keeping it as the inner
                // exception.
                if (rootInfo.Count == 0)
                {
                    throw new O3AppException("箱码底阶明细未找到，请重新扫描！"); ;
                }
                var result = rootInfo.FirstOrDefault();
                return result.FBOXINFO;
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message, ex);
            }
        }

        /// <summary>
        /// 获取单位数据
        /// </summary>
        /// <param name="sql">SQL</param>
        /// <returns></returns>
        public async Task<string> GetUnit(string sql)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                var rootInfo = dbContext.Database.SqlQueryString(sql);
                // Only an exact empty string counts as missing unit data and raises the error; any
                // other value is returned unchanged.
                if (rootInfo == string.Empty)
                {
                    throw new O3AppException("无单位数据。"); ;
                }
                return rootInfo;
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message, ex);
            }
        }

        /// <summary>
        /// 获取基本单位数量
        /// </summary>
        /// <param name="materialId">物料ID</param>
        /// <param name="unitId">单位ID</param>
        /// <param name="baseUnitId">基本单位ID</param>
        /// <param name="qty">数量</param>
        /// <returns></returns>
        public async Task<decimal> GetBaseUnitQtyAsync(string materialId, string unitId, string baseUnitId, decimal qty)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // The conversion is delegated to GetMaterQty2 on the same context, with a fixed
                // final argument of 6.
                return GetMaterQty2(dbContext, materialId, unitId, baseUnitId, qty, 6);
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }



        /// <summary>
        /// 修改被拆分箱条码数量为0修改条码状态为 “拆箱中”
        /// </summary>
        /// <param name="sql">SQL</param>
        public async Task<int> UpdateBarcodeQtyAsync(string sql)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                var result = await dbContext.Database.SqlNonQueryAsync(sql);
                // The caller's statement must affect exactly one row. Zero rows means the barcode
                // is gone, and both this and the duplicate case throw inside the try, so the catch
                // rolls the update back before rethrowing.
                if (result == 0)
                {
                    throw new Exception("更新被拆分条码数量失败，条码已不存在！");
                }
                // For example, an update matching two rows changes both, is then rolled back, and
                // is reported as a duplicate barcode.
                if (result > 1)
                {
                    throw new Exception("更新被拆分条码数量失败，存在重复的条码！");
                }
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
                return result;
            }
            catch (Exception ex)
            {
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="sql">SQL</param>
        /// <returns>受影响行数</returns>
        public async Task<int> ExecuteSqlNoneQueryAsync(string sql)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                // The affected-row count is returned after commit without any check, so an update
                // touching zero rows still commits.
                var result = await dbContext.Database.SqlNonQueryAsync(sql);
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
                return result;
            }
            catch (Exception ex)
            {
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// 执行SQL语句列表
        /// </summary>
        /// <param name="sqlStrList">SQL列表</param>
        /// <returns></returns>
        public async Task<int> ExecuteSqlNoneQueryAsync(List<string> sqlStrList)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                var result = 0;
                // All statements share one transaction and run in list order, so a failure in any
                // one rolls back every earlier statement. An empty list just begins and commits.
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                foreach (var itemSql in sqlStrList)
                {
                    await dbContext.Database.SqlNonQueryAsync(itemSql);
                }
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
                return result;
            }
            catch (Exception ex)
            {
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// 拆箱
        /// </summary>
        /// <param name="inputDto">请求对象</param>
        /// <returns></returns>
        public async Task SplitBox(OutBoxInputDto inputDto)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                #region 获取箱码根明细信息

                // Loads the box's root list, one barcode and quantity per item, from the XML in
                // T_BD_BARCODERS4. If the box has no root row this throws, and the catch rolls the
                // transaction back.
                var rootInfo = await GetBoxRootInfo(inputDto.BoxCode);

                #endregion
                //生成SQL列表
                var sqlList = new List<string>();
                var boxedBarcodeInfoSqlStr = @"SELECT * FROM  T_BD_BARCODERSENTRY WHERE FBOXCODE='" + SqlEscape(inputDto.BoxCode) + "'";
                var boxedBarcodeInfoList = await dbContext.Database.SqlQueryAsync<BD_BARCODERSENTRY>(boxedBarcodeInfoSqlStr);
                // A non-empty OutBoxInfo keeps the listed detail ids in the box and takes out the
                // rest. An empty OutBoxInfo dissolves the whole box in the else branch.
                if (inputDto.OutBoxInfo.Count > 0)
                {
                    foreach (var entry in boxedBarcodeInfoList)
                    {
                        // Each entry whose FDETAILID is not among the kept DetailId values is
                        // handled in three steps. Its entry row is deleted, its barcode's FINBOX
                        // is set to 0, and its DATA item is dropped from the root list.
                        if (!inputDto.OutBoxInfo.Exists(o => o.DetailId == entry.FDETAILID))
                        {
                            sqlList.Add("DELETE T FROM T_BD_BARCODERSENTRY T WHERE T.FDETAILID='" + entry.FDETAILID + "'");
                            sqlList.Add("UPDATE T_BD_BARCODERS SET FINBOX=0 WHERE FBARCODE='" + SqlEscape(entry.FBARCODE) + "'");

                            // If the root list has no item for that barcode, FirstOrDefault
                            // returns null and List.Remove just returns false, leaving the list as
                            // it is.
                            var item = rootInfo.FirstOrDefault(o => o.FBARCODE == entry.FBARCODE);
                            rootInfo.Remove(item);
                        }
                    }
                    // The box totals and XML are rewritten only when at least one entry was taken
                    // out. FQTY and FBASEQTY become the sums over OutBoxInfo; for example, kept
                    // quantities of 5 and 3 give FQTY 8.
                    if (sqlList.Count > 0)
                    {
                        sqlList.Add(string.Format(@"UPDATE T_BD_BARCODERS
                                SET FQTY={0},
                                    FBASEQTY={1}
                                WHERE FBARCODE='{2}'", inputDto.OutBoxInfo.Sum(o => o.Qty), inputDto.OutBoxInfo.Sum(o => o.BaseQty), SqlEscape(inputDto.BoxCode)));
                        //更新箱码根明细
                        sqlList.Add(@"UPDATE T_BD_BARCODERS4 
                                SET FBOXINFO='" + SqlEscape(XmlHelper.XmlSerialize(rootInfo, System.Text.Encoding.UTF8)) + "' " +
                                                "WHERE FBARCODE='" + SqlEscape(inputDto.BoxCode) + "'");
                    }
                    // The statements run now, inside the transaction, so the re-read below sees
                    // only the entries that remain.
                    foreach (var itemSql in sqlList)
                    {
                        await dbContext.Database.SqlNonQueryAsync(itemSql);
                    }
                    sqlList.Clear();
                    // The remaining entries are renumbered from 1 in their old FENTRYID order; for
                    // example, entries 1, 2 and 3 with 2 removed become 1 and 2. Each update
                    // matches on FBARCODE.
                    var entryId = 1;
                    boxedBarcodeInfoList = await dbContext.Database.SqlQueryAsync<BD_BARCODERSENTRY>(boxedBarcodeInfoSqlStr); boxedBarcodeInfoList = boxedBarcodeInfoList.OrderBy(o => o.FENTRYID).ToList();
                    foreach (var entry in boxedBarcodeInfoList)
                    {
                        sqlList.Add(string.Format(@"UPDATE T_BD_BARCODERSENTRY SET FENTRYID={0} WHERE FBARCODE='{1}'", entryId++, SqlEscape(entry.FBARCODE)));
                    }
                    foreach (var itemSql in sqlList)
                    {
                        await dbContext.Database.SqlNonQueryAsync(itemSql);
                    }
                }
                else
                {
                    // The FINBOX reset reaches the barcodes by joining through
                    // T_BD_BARCODERSENTRY, so it must run before those entry rows are deleted.
                    // After that, the root XML row and the box's own barcode row are removed.
                    sqlList.Add(@"UPDATE T1
                            SET T1.FINBOX=0
                            FROM T_BD_BARCODERS T1
                            INNER JOIN T_BD_BARCODERSENTRY T2 ON T2.FBARCODE=T1.FBARCODE
                            WHERE T2.FBOXCODE='" + SqlEscape(inputDto.BoxCode) + "'");
                    sqlList.Add("DELETE FROM T_BD_BARCODERSENTRY WHERE FBOXCODE='" + SqlEscape(inputDto.BoxCode) + "'");
                    sqlList.Add("DELETE FROM T_BD_BARCODERS4 WHERE FBARCODE='" + SqlEscape(inputDto.BoxCode) + "'");
                    sqlList.Add("DELETE FROM T_BD_BARCODERS WHERE FBARCODE='" + SqlEscape(inputDto.BoxCode) + "'");
                    foreach (var itemSql in sqlList)
                    {
                        await dbContext.Database.SqlNonQueryAsync(itemSql);
                    }
                }

                // The commit happens only after every statement in the chosen branch has
                // succeeded; any exception rolls all of them back.
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                throw new O3AppException(e.Message);
            }
        }
        /// <summary>
        /// 获取箱码明细
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <returns></returns>
        private async Task<BARCODE> GetBoxRootInfo(string barcode)
        {

            try
            {
                // Reads the box's T_BD_BARCODERS4 row through GetBoxRootInfoXmlStrAsync, which
                // uses its own context. FBOXINFO is then deserialized as UTF-8 XML into the
                // BARCODE list that SplitBox edits and writes back.
                var boxRootInfoXmlSqlStr = @"SELECT * FROM T_BD_BARCODERS4 WHERE FBARCODE='" + SqlEscape(barcode) + "'";
                var boxRootInfoXml = await GetBoxRootInfoXmlStrAsync(boxRootInfoXmlSqlStr);
                return XmlHelper.XmlDeserialize<BARCODE>(boxRootInfoXml, System.Text.Encoding.UTF8);
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }
        #endregion

        #region 获取DataSet
        /// <summary>
        /// 获取DataSet
        /// </summary>
        /// <param name="sqlList">SQL表</param>
        /// <returns></returns>
        public async Task<DataSet> GetDataSet(List<string> sqlList)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {

                var dsData = new DataSet();
                foreach (var itemSql in sqlList)
                {
                    // Tables are added in the order of sqlList. Copy gives each result as a table
                    // not held by any other DataSet, since a DataTable can belong to only one.
                    dsData.Tables.Add(dbContext.Database.SqlQuery(itemSql).Copy());
                }
                return dsData;
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }
        #endregion


        #region 获取所有扫描条码
        /// <summary>
        /// /获取所有扫描条码
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="orgId">组织ID</param>
        /// <returns></returns>
        public async Task<List<BarcodeCheckInfo>> GetBarcodeCheckInfo(string barcode, string orgId)
        {
            try
            {
                await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
                string sqlStr = @"SELECT * FROM T_BD_BARCODERS WHERE FBARCODE ='" + SqlEscape(barcode) + "'";
                // Uses the same company rule as GetBarcodeMsg, but the barcode is matched as
                // given, without GetAnalysisBarCode.
                if (!orgId.IsNullOrWhiteSpace())
                {
                    sqlStr += " AND (FCOMPANYID='" + SqlEscape(orgId) + "' OR FCOMPANYID='')";
                }
                return await dbContext.Database.SqlQueryAsync<BarcodeCheckInfo>(sqlStr);
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        #endregion

        #region 单据gang
        /// <summary>
        /// 生成单据文案
        /// </summary>
        /// <param name="billInfoJson">单据内容</param>
        /// <returns></returns>
        public async Task<string> CreateBillNo(string billInfoJson)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // Numbering is delegated to CreateBilllNO with the fixed key STK_BARCODESPLIT, the
                // table T_BD_BARCODERSCHANGE and the column FBILLNO, followed by two empty
                // arguments.
                return CreateBilllNO(dbContext, billInfoJson, "STK_BARCODESPLIT", "T_BD_BARCODERSCHANGE", "FBILLNO", "", "");
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// Creates a barcode number through CreateBarCodeNo, using the caller's program key against
        /// FBARCODE of T_BD_BARCODERS. Context lifetime and error wrapping are the same as in
        /// CreateBillNo.
        /// </summary>
        public async Task<string> CreateBarcode(string billDataJson, string prgKey)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                return CreateBarCodeNo(dbContext, billDataJson, prgKey, "T_BD_BARCODERS", "FBARCODE", "", "");
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
		/// 获取系统参数
		/// </summary>
		/// <param name="key">系统参数关系表名</param>
		/// <returns></returns>
		public async Task<Hashtable> GetSystemParameters(string key)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // Returns the Hashtable that PBValue produces for the given key on a fresh
                // context.
                return dbContext.PBValue(key);
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Gives the XML shape of FBOXINFO: a BARCODE root holding one DATA element per item.
        /// GetBoxRootInfo reads it, and SplitBox writes it back after items are removed.
        /// </summary>
        [Serializable]
        [XmlRoot("BARCODE")]
        public class BARCODE : List<DATA>
        {
        }

        [Serializable]
        [XmlRoot("DATA")]
        public class DATA
        {
            /// <summary>
            /// Each item carries its barcode and its quantity as XML attributes, not as child
            /// elements.
            /// </summary>
            [XmlAttribute("FBARCODE")]
            public string FBARCODE { get; set; }

            [XmlAttribute("FQTY")]
            public decimal FQTY { get; set; }
        }
    }
}

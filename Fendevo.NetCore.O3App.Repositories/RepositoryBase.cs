/*
 * Shared data-access helpers for repositories that work through an APPServerContext, mostly with
 * hand-built SQL. They map a source bill to a bill type from flow mappings, and turn a stock
 * barcode into stock and location ids, inserting a new location combination row when none matches.
 * They also read stock statuses and system parameters, issue bill, batch and barcode numbers from
 * rule tables and per-key counters, convert quantities between units, cut scanned barcodes by
 * configured schemes and work out expiry dates. The caller sets OrgID and LoginInfo: OrgID narrows
 * stock lookup when the stock template isolates by company, and LoginInfo.UserID is stamped on new
 * counter rows.
 */
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Enums.CommonEnum;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.Data.Model;
using System.Threading.Tasks;
using Basic = Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model.Basic;

namespace Fendevo.NetCore.O3App.Repositories
{
    /// <summary>
    /// Base class for entity repositories. TEntity only sets the logger category and carries the
    /// BaseEntity constraint, because no member here reads or returns a TEntity. Callers fill OrgID
    /// and LoginInfo on the instance before they use the stock or numbering helpers.
    /// </summary>
    public abstract class RepositoryBase<TEntity> where TEntity : BaseEntity
    {
        /// <summary>
        /// Set only by the constructor that takes a logger. An instance built with the
        /// parameterless constructor has a null Logger, and no method in this class writes to it.
        /// </summary>
        protected ILogger Logger { get; }

        public RepositoryBase() { }

        /// <summary>
        /// Takes ILogger&lt;TEntity&gt;, so the injected logger's category follows the entity type,
        /// and keeps it as a plain ILogger for subclasses.
        /// </summary>
        public RepositoryBase(ILogger<TEntity> logger)
        {
            Logger = Guard.ArgumentNotNull(logger, nameof(logger));
        }

        public string OrgID { get; set; }

        /// <summary>
        /// The three numbering methods read this for C_USER when they create a new counter row. It
        /// must be assigned before any call that may start a new counter key; an existing counter
        /// row is updated without touching it.
        /// </summary>
        public LoginRequest LoginInfo { get; set; }

        #region 通用方法

        /// <summary>
        /// Runs a statement with no parameters and returns its rows as a DataTable, so every value
        /// must already be written into sql.
        /// </summary>
        protected DataTable SqlQuery(APPServerContext dbContext, string sql)
        {
            return dbContext.Database.SqlQuery(sql);
        }

        /// <summary>
        /// Sends the whole list of statements in one call and returns the DataSet that the
        /// context's Database builds from them.
        /// </summary>
        protected DataSet SqlQuery(APPServerContext dbContext, List<string> sqlList)
        {
            return dbContext.Database.SqlQuery(sqlList);
        }

        /// <summary>
        /// Reads the first column of the first row. An empty result gives null. Because the cell is
        /// converted with 'as', a cell whose runtime type is not T, such as DBNull or an int when T
        /// is string, also gives null instead of throwing.
        /// </summary>
        protected T SqlQueryOneValue<T>(APPServerContext dbContext, string sql)
           where T : class
        {
            DataTable dataTable = dbContext.Database.SqlQuery(sql);
            if (dataTable.Rows.Count == 0)
                return default(T);
            return dataTable.Rows[0][0] as T;
        }

        /// <summary>
        /// Maps a source bill to a target bill type through the in/out flow configuration. The
        /// return value is an error message and is empty on success; only then does billTypeID hold
        /// the mapped FDESTID. The lookup goes from the flow list, to the flow row for the source
        /// form, to its mapping lines, to the line for the source bill type. It stops with a
        /// specific message at the first step that finds nothing.
        /// </summary>
        public string GetBillType(string sourceType, string sourceBillTypeID, List<BOS_SELBILL> selBillList, out string billTypeID)
        {
            var result = string.Empty;
            billTypeID = string.Empty;
            // Null becomes empty, so the ToUpper call below cannot fail on it. This also lets a
            // call without a source form match a flow row whose FSRCFORMID is empty, the case the
            // messages show as 无源单.
            sourceType = string.IsNullOrEmpty(sourceType) ? string.Empty : sourceType;
            if (selBillList == null || !(selBillList.Count > 0))
            {
                result = "单据类型异常：出入库流程信息未找到";
                return result;
            }
            // Form ids are compared without regard to case, by upper-casing both sides. When
            // several flow rows match, the first in list order wins.
            var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID.ToUpper() == sourceType.ToUpper());
            if (selBill == null)
            {
                result = "单据类型异常：出入库流程中未找到源单类型为【" + (sourceType.IsNullOrEmpty() ? "无源单" : sourceType) + "】的单据";
                return result;
            }
            if (selBill.FSELBILLENTRY == null || !(selBill.FSELBILLENTRY.Count > 0))
            {
                result = "单据类型异常：源单类型【" + (sourceType.IsNullOrEmpty() ? "无源单" : sourceType) + "】未配置单据类型映射关系";
                return result;
            }
            // Unlike the form match, this comparison is exact and case-sensitive, so
            // sourceBillTypeID must match FSOURCEID character for character. The first matching
            // line is used.
            var selBillEntry = selBill.FSELBILLENTRY.FirstOrDefault(o => o.FSOURCEID == sourceBillTypeID);
            if (selBillEntry == null)
            {
                result = "单据类型异常：源单类型【" + (sourceType.IsNullOrEmpty() ? "无源单" : sourceType) + "】对应的单据类型映射中未找到符合要求的单据类型";
                return result;
            }
            // billTypeID was cleared on entry, so every failure path above leaves it empty.
            // Callers can rely on it only when the returned message is empty.
            billTypeID = selBillEntry.FDESTID;
            return result;
        }

        #region 解析仓位码

        /// <summary>
        /// Splits a scanned stock barcode into a stock number and location text, using the
        /// STOCKCHAR and FLEXCHAR system parameters. With '-' and '.', 'W01-A.03.2' gives stock
        /// 'W01' and location 'A.03.2'. The stock is looked up first. The location is resolved or
        /// created through GetPosition only when that stock uses location management. Segments
        /// after a second stock separator are ignored.
        /// </summary>
        public async Task<LOCATION> AnalyzingStock(APPServerContext context, string stockBarCode, bool isVirtual)
        {
            // Asks the context for two parameters in the 'NAME,TYPE;' list format, both of type C.
            // This is the context's own PBValue, not the PBValue method further down in this
            // class.
            var sysParams = context.PBValue($"{"STOCKCHAR"},{"C"};{"FLEXCHAR"},{"C"};");
            // The '??' fallbacks apply only when ToStringEx returns null. An empty parameter value
            // reaches Split unchanged.
            var stockChar = sysParams["STOCKCHAR"].ToStringEx() ?? "-";
            var flexChar = sysParams["FLEXCHAR"].ToStringEx() ?? ".";
            var stockArr = stockBarCode.Split(stockChar);
            // When the barcode contains no stock separator, the whole barcode is taken as the
            // stock number.
            var result = await GetStock(context, stockArr[0], isVirtual);
            // Stocks without location management skip location parsing entirely. FSTOCKLOCNUMBER
            // and FSTOCKLOCID then stay as GetStock returned them, even if the barcode carries a
            // location part.
            if (result.FISOPENLOCATION)
            {
                // The guard condition is true when nothing follows the stock separator; its
                // message says the stock uses location management and the location may not be
                // empty. It has to run before stockArr[1] is read.
                Guard.For<O3AppException>(() => stockArr.Length <= 1, $"仓库{result.FSTOCKNUMBER}已启用仓位管理，仓位不可以为空");
                result.FSTOCKLOCNUMBER = stockArr[1];
                // The location is resolved against the stock's FINTERID, which GetStock returns
                // under the alias FSTOCKID.
                result.FSTOCKLOCID = await GetPosition(context, flexChar, result.FSTOCKLOCNUMBER, result.FSTOCKID);
            }
            // FLOCATION keeps the full scanned text, stock and location together, for callers that
            // need the code as scanned.
            result.FLOCATION = stockBarCode;
            return result;
        }
        /// <summary>
        /// Looks up a stock by its number among rows with FDELETED=0; the parameter named stockID
        /// holds FNUMBER, not an id. Rows are filtered by company when the BD_STOCK template
        /// enables it, and by the isVirtual choice. The guard fails when no row is found.
        /// </summary>
        private async Task<LOCATION> GetStock(APPServerContext context, string stockID, bool isVirtual)
        {
            // Reads the company-isolation switch from the BD_STOCK bill template. With no template
            // row the switch stays false, and stocks of every company are searched.
            var dt = context.Database.SqlQuery(@" select FISENABLEOR,FNUMBER from SYS_BILLTEMPLATE where FNUMBER='BD_STOCK' ");
            var ISENABLEOR = false;
            if (dt.Rows.Count > 0)
            {
                ISENABLEOR = dt.Rows[0]["FISENABLEOR"].ToBoolean();

            }

            // Both parameters are always passed to the query below, but the SQL refers to
            // @FCOMPANYID only when the isolation switch is on.
            var param1 = context.CreateParameter("@FCOMPANYID", OrgID);
            var param2 = context.CreateParameter("@FNUMBER", stockID);
            // isVirtual true keeps only stocks whose FSTOCKSTATUSTYPE is '8'; false keeps every
            // other value. The same number can therefore resolve differently, or not at all,
            // depending on the flag.
            var virtualStr = isVirtual ? " AND T1.FSTOCKSTATUSTYPE='8'" : " AND T1.FSTOCKSTATUSTYPE<>'8'";

            //默认是组织本身
            var strWhere = "";
            if (ISENABLEOR)
            {
                // Uses the parameter's own ParameterName as the placeholder, so the SQL contains
                // whatever name the context gave the parameter.
                strWhere = " AND T1.FCOMPANYID=" + param1.ParameterName + " ";
            }

            // The two LEFT JOINs fetch display names for the default stock status and the default
            // receive status, by matching T_BD_STOCKSTATUS.FNUMBER to the stored ids. A missing
            // status leaves its name null but keeps the stock row. The column aliases must match
            // LOCATION's property names for SqlQueryAsync to fill them.
            string stockSql = $@"SELECT 
                                 T1.FINTERID AS FSTOCKID
                                ,T1.FNUMBER AS FSTOCKNUMBER
                                ,T1.FNAME AS FSTOCKNAME
                                ,T1.FISOPENLOCATION
                                ,T1.FALLOWMINUSQTY 
                                ,T1.FSTOCKSTATUSTYPE
                                ,T1.FDEFSTOCKSTATUSID
                                ,T1.FDEFRECEIVESTATUSID
                                ,T1.FCOMPANYID
                                ,T2.FNAME AS FDEFSTOCKSTATUSNAME
                                ,T3.FNAME AS FDEFRECEIVESTATUSNAME
                                FROM T_BD_STOCK T1
                                LEFT JOIN T_BD_STOCKSTATUS T2 ON T2.FNUMBER=T1.FDEFSTOCKSTATUSID
                                LEFT JOIN T_BD_STOCKSTATUS T3 ON T3.FNUMBER=T1.FDEFRECEIVESTATUSID
                                WHERE T1.FDELETED=0 " + strWhere + " AND T1.FNUMBER = " + param2.ParameterName + " " + virtualStr;
            var stocks = await context.Database.SqlQueryAsync<LOCATION>(stockSql, param1, param2);
            // An empty or null list makes the guard condition true, and the guard reports that the
            // stock number does not exist.
            Guard.For<O3AppException>(() => stocks == null || stocks.Count == 0, $"仓库{stockID}不存在");
            // With isolation off, the same number may exist in several companies. The first row
            // returned is used, and the query states no order.
            return stocks.First();
        }
        /// <summary>
        /// Turns the location text into the id of a T_BAS_FLEXVALUESDETAIL combination row. Each
        /// segment is matched to an entry detail id, in the stock's dimension order, and the
        /// resulting set of column-to-detail pairs is looked up. If no row has exactly that
        /// combination, a new one is inserted with a fresh id and joined names. Repeated scans of
        /// the same location therefore return the same id.
        /// </summary>
        private async Task<string> GetPosition(APPServerContext context, string flexChar, string positionNumbers, string stockId)
        {
            // With flexChar '.', 'A.03.2' becomes the three segments 'A', '03' and '2'.
            var spArr = positionNumbers.Split(flexChar);
            // Returns every flex dimension, each marked IsHave when this stock uses it.
            var positions = await GetCurrentPositions(context, stockId);
            // Fails when there are fewer segments than dimensions the stock uses; surplus segments
            // are allowed and never read. With three used dimensions, 'A.03' gives 2 < 3, so the
            // guard condition is true.
            Guard.For<O3AppException>(() => spArr.Length < positions.Count(p => p.IsHave), "不是正确的仓库仓位条码");
            // Keyed by each dimension's FFLEXNUMBER, which is also a column name of
            // T_BAS_FLEXVALUESDETAIL. Unused dimensions are included with an empty value, so both
            // the lookup and the insert cover every column. A repeated FFLEXNUMBER would make Add
            // throw.
            var whereConditions = new Dictionary<string, string>();
            // Holds only the dimensions this stock uses, keyed the same way. It is kept for
            // building the display names of a new row.
            var needKey = new Dictionary<string, string>(); //需要的
            // Index of the next unread segment. It advances only on used dimensions, so segments
            // are consumed in the order in which GetCurrentPositions returns the used dimensions.
            var i = 0;
            foreach (var position in positions)
            {
                var entryNo = string.Empty;
                if (position.IsHave)
                {
                    entryNo = spArr[i];
                    i++;
                }
                // Runs one query per dimension, awaited in turn. For a used dimension, a nonblank
                // segment that matches no allowed entry stops the whole parse through the guard in
                // GetWhereString.
                var condition = await GetWhereString(context, position, entryNo, stockId);
                whereConditions.Add(condition.Key, condition.Value);
                if (position.IsHave) needKey.Add(position.FFLEXNUMBER, condition.Value);
            }
            var whereParts = new List<string>();
            var whereParams = new List<object>();
            var n = 0;
            // A blank value becomes '(col IS NULL OR col = '')', so a combination row matches only
            // if it leaves that dimension empty. Nonblank detail ids are bound as @PW0, @PW1 and
            // so on. Two used dimensions plus one unused one give two parameters and one null
            // test, all joined with AND.
            foreach (var p in whereConditions)
            {
                if (p.Value.IsNullOrWhiteSpace())
                {
                    whereParts.Add($" ({p.Key} IS NULL OR {p.Key} = '' ) ");
                }
                else
                {
                    var parName = "@PW" + n++;
                    whereParts.Add($" {p.Key} = {context.GetDBParName(parName)} ");
                    whereParams.Add(context.CreateParameter(parName, p.Value));
                }
            }
            var whereSql = string.Join(" AND ", whereParts);
            // Looks for an existing row with exactly this combination. The first FINTERID found,
            // as text, becomes the result.
            var dtId = context.Database.SqlQuery($" select FINTERID from T_BAS_FLEXVALUESDETAIL WHERE " + whereSql, whereParams.ToArray());
            var positionId = dtId != null && dtId.Rows.Count > 0 ? dtId.Rows[0][0].ToStringEx() : string.Empty;
            if (positionId.IsNullOrWhiteSpace())
            {
                // Allocates the next id as the current maximum plus one. When the table is empty,
                // MAX returns null and ISNULL gives 100001. With a maximum of 100250, the new id
                // is 100251. The id is read back as a string and used as such.
                positionId = context.Database.SqlQueryString($"select ISNULL(max(FINTERID)+1,100001) from T_BAS_FLEXVALUESDETAIL");
                // @PS0 carries the stock id for the join that orders the names by the stock's
                // dimension entries.
                var nameParams = new List<object> { context.CreateParameter("@PS0", stockId) };
                var keyNames = new List<string>();
                var k = 0;
                // Each used dimension's detail id becomes @PK0, @PK1 and so on in the IN list. A
                // null id is sent as an empty string.
                foreach (var detailId in needKey.Values)
                {
                    var parName = "@PK" + k++;
                    keyNames.Add(context.GetDBParName(parName));
                    nameParams.Add(context.CreateParameter(parName, detailId ?? string.Empty));
                }
                // With no used dimensions, the IN list is the literal '', so the statement stays
                // valid and finds no names.
                var inList = keyNames.Count > 0 ? string.Join(",", keyNames) : "''";
                // Fetches the display name of each chosen entry, sorted by the stock's FENTRYID,
                // so the names come out in the same order as the number segments.
                var dtName = context.Database.SqlQuery(@"select t1.FNAME
                                                            from T_BAS_FLEXVALUESENTRY t1
                                                            left join T_BAS_FLEXVALUES t2 on t2.FINTERID = t1.FINTERID
                                                            left join T_BD_STOCKFLEXITEM t3 on t3.FINTERID = " + context.GetDBParName("@PS0") + " and t3.FFLEXID = t2.FINTERID" + @"
                                                            where t1.FDETAILID in (" + inList
                                                                + @")
                                                            order by t3.FENTRYID ", nameParams.ToArray());
                // Names are joined with commas. Dimensions named Zone A, Row 03 and Level 2 give
                // 'Zone A,Row 03,Level 2', stored beside the number 'A.03.2'.
                var positionNames = string.Join(",", dtName.AsEnumerable().Select(o => o["FNAME"].ToStringEx()).ToList());
                // The new row stores the location text as scanned, together with the full
                // condition map, including the empty unused dimensions.
                await SavePosition(context, positionId, whereConditions, positionNumbers, positionNames);

            }
            // Returns either the matched id or the freshly inserted one; AnalyzingStock stores it
            // as FSTOCKLOCID.
            return positionId;
        }
        /// <summary>
        /// Lists every row of T_BAS_FLEXVALUES, not just this stock's, with IsHave set to 1 when
        /// T_BD_STOCKFLEXITEM links the dimension to the stock. Rows are ordered by the stock's
        /// FENTRYID. Unused dimensions have a null FENTRYID and sort first in ascending SQL Server
        /// order, which does not disturb segment assignment, because they consume no segment.
        /// </summary>
        private async Task<List<POSITIONVALUES>> GetCurrentPositions(APPServerContext context, string stockId)
        {
            var paramId = "@FINTERID"; 
            // The formatted name from GetDBParName is used both in the SQL text and as the
            // parameter's name.
            string sqlIdString = context.GetDBParName(paramId);
            var idPrameters = context.CreateParameter(sqlIdString, stockId); 
            
            var strSQL = $@" select 
                                T1.FINTERID
                                ,T1.FNUMBER
                                ,T1.FNAME
                                ,T1.FFLEXNUMBER,                 
                                CASE WHEN T2.FINTERID IS NULL THEN 0 ELSE 1 END AS IsHave                      
                                from T_BAS_FLEXVALUES T1                   
                                left join T_BD_STOCKFLEXITEM T2 on T2.FINTERID = {sqlIdString} and T2.FFLEXID = T1.FINTERID  
                                order by T2.FENTRYID ";

            var positionEntrys = await context.Database.SqlQueryAsync<POSITIONVALUES>(strSQL, idPrameters);

            return positionEntrys;
        }
        /// <summary>
        /// Resolves one dimension to a pair of column name and entry detail id. A used dimension
        /// looks up the entry whose number equals the segment. An unused dimension returns an empty
        /// id without querying the database.
        /// </summary>
        private async Task<KeyValuePair<string, string>> GetWhereString(APPServerContext context, POSITIONVALUES position, string entryNo, string stockId)
        {
            if (position.IsHave)
            {
                //获取编码
                var idPrameters = context.CreateParameter("@FINTERID", position.FINTERID);
                var noPrameters = context.CreateParameter("@FNUMBER", entryNo);
                var stockPrameters = context.CreateParameter("@FSTOCKID", stockId);

                // The entry must belong to this dimension and carry the scanned number. If the
                // stock has no restriction rows for the dimension in T_BD_STOCKFLEXDETAIL, any
                // such entry is accepted. Otherwise the second EXISTS clause requires the entry's
                // FDETAILID to be among the listed ones.
                var sql = @"SELECT 
                                 FNUMBER
                                ,FINTERID
                                ,FDETAILID
                                FROM T_BAS_FLEXVALUESENTRY T1
                                WHERE FINTERID=" + idPrameters.ParameterName + " AND FNUMBER = " + noPrameters.ParameterName + @"  
                                and (
                                    not exists(select 1 from T_BD_STOCKFLEXDETAIL TX (nolock) join T_BD_STOCKFLEXITEM TB on TX.FBODYID=TB.FDETAILID  where TX.FINTERID=" + stockPrameters.ParameterName + " and TB.FFLEXID=T1.FINTERID) "
                                    + @" or exists (select 1 from T_BD_STOCKFLEXDETAIL TY (nolock) join T_BD_STOCKFLEXITEM TA on TY.FBODYID=TA.FDETAILID where TY.FINTERID=" + stockPrameters.ParameterName + " and TA.FFLEXID = T1.FINTERID and TY.FFLEXENTRYID = T1.FDETAILID )"
                                    + @"
                               )
                              ";
                var entrys = await context.Database.SqlQueryAsync<POSITIONENTRY>(sql, idPrameters, noPrameters, stockPrameters);
                // When several entries qualify, the first one returned is used.
                var entry = entrys.FirstOrDefault();
                // An empty segment passes even without a match and yields a null id, which
                // GetPosition later turns into the IS NULL test. A nonempty segment must resolve
                // to an entry with a detail id, or the guard reports an invalid location barcode.
                Guard.For<O3AppException>(() => entryNo.NotNullOrWhiteSpace() && (entry == null || entry.FDETAILID.IsNullOrWhiteSpace()), "不是正确的仓库仓位条码");
                return KeyValuePair.Create(position.FFLEXNUMBER, entry?.FDETAILID);
            }
            else
            {
                // Unused dimensions map to an empty string, which GetPosition treats like a blank
                // column.
                return KeyValuePair.Create(position.FFLEXNUMBER, string.Empty);
            }
        }
        /// <summary>
        /// Inserts one combination row. The column list comes from the map's keys and the value
        /// placeholders from its values. Dictionary enumerates Keys and Values in the same pair
        /// order, which keeps each column paired with its detail id.
        /// </summary>
        private async Task SavePosition(APPServerContext context, string positionId,
           Dictionary<string, string> whereConditions, string positionNumbers, string positionNames)
        {
            var fields = string.Join(",", whereConditions.Keys);
            // The four fixed parameters carry the id, the location text, the joined names and the
            // creating user. The user comes from the context's UserID, not from LoginInfo.
            var parameters = new List<object>
            {
                context.CreateParameter("@PA1", positionId),
                context.CreateParameter("@PA2", positionNumbers.Replace(".", ".")),
                context.CreateParameter("@PA3", positionNames),
                context.CreateParameter("@PA4", context.UserID)
            };
            var valueNames = new List<string>();
            var n = 0;
            foreach (var value in whereConditions.Values)
            {
                // One parameter per column, named @PV0, @PV1 and so on. A null value is stored as
                // an empty string.
                var parName = "@PV" + n++;
                valueNames.Add(context.GetDBParName(parName));
                parameters.Add(context.CreateParameter(parName, value ?? string.Empty));
            }
            var values = string.Join(",", valueNames);
            // UID comes from NEWID and C_YMD from GETDATE on the database side, so neither is
            // passed as a parameter.
            var sql = $@" insert into T_BAS_FLEXVALUESDETAIL(FINTERID, FNUMBER, FNAME, UID, " + fields + @", C_YMD, C_USER) 
                             values(" + context.GetDBParName("@PA1") + "," + context.GetDBParName("@PA2") + ", " + context.GetDBParName("@PA3") + ", NEWID(), " + values + ", GETDATE(), " + context.GetDBParName("@PA4") + ")";
            await context.Database.SqlNonQueryAsync(sql, parameters.ToArray());
        }
        #endregion

        #region 得到仓库状态信息 
        /// <summary>
        /// 得到库存状态 组织库存状态
        /// </summary>
        /// <param name="context"></param>
        /// <param name="stocktype">类型 1组织　0库存、组织</param>
        /// <param name="isAll">类型是否全部</param>
        /// <returns></returns>
        public async Task<List<Basic>> GetStockStatus(APPServerContext context, string stocktype, bool isAll = false)
        {
            // When isAll is false, stocktype is a comma-separated list of FTYPE values, each bound
            // as its own parameter: '1,0' gives 'FTYPE in (@PA0,@PA1)'. stocktype must then be
            // non-null, because it is split directly. When isAll is true, the filter and
            // parameters are left out and every status is returned.
            string addWhere = string.Empty;
            var parameters = new List<object>();
            if (!isAll)
            {
                var listStr = stocktype.Split(",").ToList();
                var paramNames = new List<string>();
                for (int i = 0; i < listStr.Count; i++)
                {
                    paramNames.Add(context.GetDBParName("@PA" + i));
                    parameters.Add(context.CreateParameter("@PA" + i, listStr[i]));
                }
                addWhere = @" where T1.FTYPE in (" + string.Join(",", paramNames) + ") ";
            }
            // Columns are aliased to FID and FNO so that they fill the Basic model, and rows are
            // ordered by FTYPE.
            var strSQL = @" select 
                                 T1.FINTERID AS FID
                                ,T1.FNUMBER AS FNO
                                ,T1.FNAME                
                                from T_BD_STOCKSTATUS T1            
                                " + addWhere + @"
                                order by T1.FTYPE";
            return await context.Database.SqlQueryAsync<Basic>(strSQL, parameters.ToArray());
        }

        #endregion

        #region 通用编号方法

        /// <summary>
        /// 层叠式编号(日期自动重排)
        /// </summary>
        /// <param name="DBContext"></param>
        /// <param name="strJSON">编号使用到的单据头字段,根据编号规则设置的字段</param>
        /// <param name="wPrgKey">编号规则档案ID</param>
        /// <param name="TableName">查重表</param>
        /// <param name="FBillNOField">单据编号字段</param>
        /// <param name="KeyList">查重其他字段横向,逗号分割</param>
        /// <param name="ValueList">查重其他字段纵向,逗号分割</param>
        /// <returns></returns>
        protected string CreateBilllNO(APPServerContext DBContext, string strJSON, string wPrgKey, string TableName, string FBillNOField, string KeyList, string ValueList)
        {
            // Builds a bill number from the rule lines in SYS_LISTCODEENTRY for wPrgKey. A first
            // pass joins the lines marked ISSERIAL, leaving out sequence lines, into a counter
            // key. The SYS_LISTCODENO row for that wPrgKey and key supplies the last sequence. A
            // second pass builds the number from lines marked ISMEMBER, now with the padded
            // sequence, and repeats with the next sequence while TableName already holds the
            // candidate. Example: rules fixed 'PO', string field 'WH1' and a 4-digit sequence; key
            // 'POWH1' with FSEQ 7 yields 'POWH10008'.
            try
            {
                // strJSON must be a JSON object, because the result is cast to JObject. Its
                // property names are the FIELDID values that the rule lines refer to.
                JObject jsonObject = (JObject)JsonConvert.DeserializeObject(strJSON);
                string wKeyCode = "";
                string mFJsonKey = "";
                string mFJsonValue = "";
                string mFFormat = "";
                string mFChar = "";
                int mFLenghth = 0;
                string mFBillNO = "";
                string mAlignment = "";
                bool mIsSerial = false;
                bool mIsMember = false;
                string mCodeContrast = "";
                // Rule lines for this scheme in FENTRYID order. Both passes walk this same table,
                // so the order of segments in the number follows FENTRYID. A null wPrgKey is bound
                // as an empty string.
                DataTable dvEntry = DBContext.Database.SqlQuery(" select * from SYS_LISTCODEENTRY where FCLASSTYPEID =" + DBContext.GetDBParName("@PA0") + " order by FENTRYID ", DBContext.CreateParameter("@PA0", wPrgKey ?? string.Empty));
                bool wIsAdd = true;
                // Captured once, so every date segment without a usable JSON value gets the same
                // moment in both passes, and the key and the final number agree.
                DateTime wDate = DateTime.Now;
                // Running sequence value. It is loaded from the counter and advanced once for each
                // candidate number.
                int i = 0;
                #region 拼出CODE
                // With no rule lines, the else branch issues a plain date followed by a four-digit
                // number.
                if (dvEntry.Rows.Count > 0)
                {
                    foreach (DataRow dr in dvEntry.Rows)
                    {
                        mFJsonKey = dr["FIELDID"].ToStringEx();
                        mFJsonValue = dr["FVALUE"].ToStringEx();

                        mIsSerial = dr["ISSERIAL"].ToBoolean();
                        mFLenghth = dr["FLENGHT"].ToInt();
                        mFFormat = dr["FORMATSTRING"].ToStringEx();
                        mFChar = dr["FCHAR"].ToStringEx().Trim();
                        mIsMember = dr["ISMEMBER"].ToBoolean();
                        mAlignment = dr["FCHARALIGNMENT"].ToStringEx();
                        mCodeContrast = dr["FCODECONTRAST"].ToStringEx();
                        // FTYPE picks the segment kind. 1 is the fixed FVALUE text; 2 is a string
                        // field, 5 a numeric field and 3 a date field, all read from the JSON by
                        // FIELDID. 4 is the sequence, which this key pass leaves out.
                        switch (dr["FTYPE"].ToStringEx())
                        {
                            case "1":
                                if (mIsSerial) wKeyCode += mFJsonValue;
                                break;
                            case "2":
                                #region 字符类型
                                if (mIsSerial)
                                {
                                    mFBillNO = jsonObject[mFJsonKey].ToStringEx();
                                    // A positive FLENGHT fixes the segment width: the value is cut
                                    // to that length, then padded back to it. The pad character is
                                    // the first character of FCHAR, or a space when FCHAR is
                                    // blank. FCHARALIGNMENT 'R' pads on the right and any other
                                    // value on the left, so 'AB' with length 5, FCHAR '0' and left
                                    // padding becomes '000AB'.
                                    if (mFLenghth > 0)
                                    {
                                        mFBillNO = mFBillNO.SubStringEx(0, mFLenghth); //截取固定长
                                        string mKChar = " ";
                                        if (mFChar != "") mKChar = mFChar;
                                        if (mAlignment == "R")
                                            mFBillNO = mFBillNO.PadRight(mFLenghth, mKChar[0]);
                                        else
                                            mFBillNO = mFBillNO.PadLeft(mFLenghth, mKChar[0]);
                                    }

                                    // A FORMATSTRING of 'U' or 'L', in either case, upper- or
                                    // lower-cases the segment. Any other value leaves it
                                    // unchanged.
                                    switch (mFFormat.ToUpper())
                                    {
                                        case "U":
                                            mFBillNO = mFBillNO.ToUpper();
                                            break;
                                        case "L":
                                            mFBillNO = mFBillNO.ToLower();
                                            break;
                                    }
                                    // When FCODECONTRAST names a code-contrast table, the segment
                                    // is replaced by the FCODE mapped to its value there; a value
                                    // with no mapping row is kept. The lookup runs after padding
                                    // and case change, so the mapping must list the padded form.
                                    if (!string.IsNullOrEmpty(mCodeContrast))
                                    {
                                        var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                    from SYS_CODECONTRASTENTRY T1 
                                                    join SYS_CODECONTRAST T2 on T1.FInterID=T2.FInterID
                                                    where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                              , DBContext.CreateParameter("@PA1", mCodeContrast)
                                              , DBContext.CreateParameter("@PA2", mFBillNO)
                                       );
                                        if (dt.Rows.Count > 0)
                                        {
                                            mFBillNO = dt.Rows[0]["FCODE"].ToStringEx();
                                        }
                                    }
                                    wKeyCode += mFBillNO;
                                }
                                #endregion
                                break;
                            case "5":
                                #region 数字类型
                                if (mIsSerial)
                                {
                                    // Numbers are written with optional decimals only, so 12.50
                                    // becomes '12.5' and 3.0 becomes '3'. The decimal separator
                                    // follows the current culture.
                                    var dValue = jsonObject[mFJsonKey].ToDecimal();

                                    mFBillNO = dValue.ToString("0.###################");
                                   
                                    if (mFLenghth > 0)
                                    {
                                        mFBillNO = mFBillNO.SubStringEx(0, mFLenghth); //截取固定长
                                        string mKChar = " ";
                                        if (mFChar != "")  {mKChar = mFChar; }
                                        if (mAlignment == "R")
                                            mFBillNO = mFBillNO.PadRight(mFLenghth, mKChar[0]);
                                        else
                                            mFBillNO = mFBillNO.PadLeft(mFLenghth, mKChar[0]);
                                    }
                                    switch (mFFormat.ToUpper())
                                    {
                                        case "U":
                                            mFBillNO = mFBillNO.ToUpper();
                                            break;
                                        case "L":
                                            mFBillNO = mFBillNO.ToLower();
                                            break;
                                    }
                                    if (!string.IsNullOrEmpty(mCodeContrast))
                                    {
                                        var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                    from SYS_CODECONTRASTENTRY T1 
                                                    join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                    where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                             , DBContext.CreateParameter("@PA1", mCodeContrast)
                                             , DBContext.CreateParameter("@PA2", mFBillNO)
                                      );
                                        if (dt.Rows.Count > 0)
                                        {
                                            mFBillNO = dt.Rows[0]["FCODE"].ToStringEx();
                                        }
                                    }
                                    wKeyCode += mFBillNO;
                                }
                                #endregion
                                break;
                            case "3":
                                #region 日期类型
                                // Date lines count only when ISSERIAL is set. The JSON value is
                                // converted to a DateTime, and a missing or unconvertible value
                                // falls back to wDate.
                                if (!mIsSerial) break;
                                DateTime wDate1 = wDate;
                                try
                                {
                                    if (jsonObject[mFJsonKey] != null && !Convert.IsDBNull(jsonObject[mFJsonKey]))
                                    {
                                        wDate1 = Convert.ToDateTime(jsonObject[mFJsonKey]);
                                    }
                                }
                                catch (Exception)
                                {
                                    wDate1 = wDate;
                                }
                                string wDateStr = "";
                                if (string.IsNullOrEmpty(mFFormat))
                                {
                                    // With no FORMATSTRING, the date is written as yyyyMMdd;
                                    // otherwise FORMATSTRING is used as a .NET custom date format.
                                    wDateStr = wDate1.ToString("yyyyMMdd");
                                }
                                else
                                {
                                    wDateStr = wDate1.ToString(mFFormat);
                                }
                                //自动截取有效长度 如长度输入YY然后日期自动截取年份后俩位
                                wDateStr = wDateStr.SubStringEx(0, mFLenghth, true);

                                if (!string.IsNullOrEmpty(mCodeContrast))
                                {
                                    var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                    from SYS_CODECONTRASTENTRY T1 
                                                    join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                    where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                              , DBContext.CreateParameter("@PA1", mCodeContrast)
                                              , DBContext.CreateParameter("@PA2", wDateStr)
                                       );
                                    if (dt.Rows.Count > 0)
                                    {
                                        wDateStr = dt.Rows[0]["FCODE"].ToStringEx();
                                    }
                                }
                                wKeyCode += wDateStr;
                                #endregion
                                break;
                            // The sequence has no part in the key, so there is one counter row per
                            // distinct combination of the other key segments. A date segment in
                            // the key therefore restarts the count whenever its text changes.
                            case "4":
                                break;
                        }
                    }
                    #endregion
                    //获取编码表
                    var mSYSBILLNO = Queryable.SingleOrDefault<sysListCodeNO>(DBContext.SYS_LISTCODENO, o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(wKeyCode));
                    // The SingleOrDefault call above returns null when this key has never been
                    // used, and throws if two counter rows share the class id and key.
                    if (mSYSBILLNO == null)
                    {
                        // A new key starts at sequence 0, so its first number uses 1. LoginInfo
                        // must be set at this point, because its UserID becomes C_USER.
                        mSYSBILLNO = new sysListCodeNO();
                        i = 0;
                        mSYSBILLNO.C_YMD = DateTime.Now;
                        mSYSBILLNO.UID = Guid.NewGuid().ToString();
                        mSYSBILLNO.FINTERID = Guid.NewGuid().ToString();
                        mSYSBILLNO.C_USER = LoginInfo.UserID;
                        mSYSBILLNO.FCLASSTYPEID = wPrgKey;
                        mSYSBILLNO.FBILLCODE = wKeyCode;
                        mSYSBILLNO.FSEQ = 0; //手动新建的
                        wIsAdd = true;
                    }
                    else
                    {
                        // An existing counter resumes after the last sequence it recorded.
                        i = mSYSBILLNO.FSEQ;
                        wIsAdd = false;
                    }

                    // p counts the candidates tried in this call. After 1000 taken numbers in a
                    // row, the method throws an exception instead of looping further.
                    int p = 0;
                    while (true)
                    {
                        i = i + 1;
                        p++; //防止死循环
                        if (p > 1000)
                        {
                            throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");
                        }
                        //拼出单据编号
                        wKeyCode = "";
                        // Second pass over the same lines, now selecting by ISMEMBER instead of
                        // ISSERIAL. A segment can therefore shape the counter key without
                        // appearing in the number, or the other way round.
                        foreach (DataRow _line in dvEntry.Rows)
                        {
                            mFJsonKey = _line["FIELDID"].ToStringEx();
                            mFJsonValue = _line["FVALUE"].ToStringEx();

                            mIsSerial = _line["ISSERIAL"].ToBoolean();
                            mFLenghth = _line["FLENGHT"].ToInt();
                            mFFormat = _line["FORMATSTRING"].ToStringEx();
                            mFChar = _line["FCHAR"].ToStringEx().Trim();
                            mIsMember = _line["ISMEMBER"].ToBoolean();
                            mAlignment = _line["FCHARALIGNMENT"].ToStringEx();
                            mCodeContrast = _line["FCODECONTRAST"].ToStringEx();
                            switch (_line["FTYPE"].ToStringEx())
                            {
                                case "1":
                                    if (mIsMember) wKeyCode += mFJsonValue;
                                    break;
                                case "2":
                                    if (mIsMember)
                                    {
                                        mFBillNO = jsonObject[mFJsonKey].ToStringEx();
                                        if (mFLenghth > 0)
                                        {
                                            mFBillNO = mFBillNO.SubStringEx(0, mFLenghth); //截取固定长
                                            string mKChar = " ";
                                            if (mFChar != "") mKChar = mFChar;
                                            if (mAlignment == "R")
                                                mFBillNO = mFBillNO.PadRight(mFLenghth, mKChar[0]);
                                            else
                                                mFBillNO = mFBillNO.PadLeft(mFLenghth, mKChar[0]);
                                        }
                                        switch (mFFormat.ToUpper())
                                        {
                                            case "U":
                                                mFBillNO = mFBillNO.ToUpper();
                                                break;
                                            case "L":
                                                mFBillNO = mFBillNO.ToLower();
                                                break;
                                        }
                                        if (!string.IsNullOrEmpty(mCodeContrast))
                                        {
                                            var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                            from SYS_CODECONTRASTENTRY T1 
                                                            join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                            where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                                      , DBContext.CreateParameter("@PA1", mCodeContrast)
                                                      , DBContext.CreateParameter("@PA2", mFBillNO)
                                               );
                                            if (dt.Rows.Count > 0)
                                            {
                                                mFBillNO = dt.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }
                                        wKeyCode += mFBillNO;
                                    }
                                    break;
                                case "5":
                                    if (mIsMember)
                                    {
                                        var dValue = jsonObject[mFJsonKey].ToDecimal();
                                        mFBillNO = dValue.ToString("0.###################");
                                        if (mFLenghth > 0)
                                        {
                                            mFBillNO = mFBillNO.SubStringEx(0, mFLenghth); //截取固定长
                                            string mKChar = " ";
                                            if (mFChar != "") mKChar = mFChar;
                                            if (mAlignment == "R")
                                                mFBillNO = mFBillNO.PadRight(mFLenghth, mKChar[0]);
                                            else
                                                mFBillNO = mFBillNO.PadLeft(mFLenghth, mKChar[0]);
                                        }
                                        switch (mFFormat.ToUpper())
                                        {
                                            case "U":
                                                mFBillNO = mFBillNO.ToUpper();
                                                break;
                                            case "L":
                                                mFBillNO = mFBillNO.ToLower();
                                                break;
                                        }
                                        if (!string.IsNullOrEmpty(mCodeContrast))
                                        {
                                            var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                            from SYS_CODECONTRASTENTRY T1 
                                                            join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                            where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                                      , DBContext.CreateParameter("@PA1", mCodeContrast)
                                                      , DBContext.CreateParameter("@PA2", mFBillNO)
                                               );
                                            if (dt.Rows.Count > 0)
                                            {
                                                mFBillNO = dt.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }
                                        wKeyCode += mFBillNO;
                                    }
                                    break;
                                case "3":
                                    // Date lines in the number pass read the same JSON value and
                                    // wDate as in the key pass, so the printed date matches the
                                    // date in the key.
                                    if (!mIsMember) break;
                                    DateTime wDate1 = wDate;
                                    try
                                    {
                                        if (jsonObject[mFJsonKey] != null && !Convert.IsDBNull(jsonObject[mFJsonKey]))
                                        {
                                            wDate1 = Convert.ToDateTime(jsonObject[mFJsonKey]);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        wDate1 = wDate;
                                    }
                                    string wDateStr = "";
                                    if (string.IsNullOrEmpty(mFFormat))
                                    {
                                        wDateStr = wDate1.ToString("yyyyMMdd");
                                    }
                                    else
                                    {
                                        wDateStr = wDate1.ToString(mFFormat);
                                    }
                                    //自动截取有效长度 如长度输入YY然后日期自动截取年份后俩位
                                    wDateStr = wDateStr.SubStringEx(0, mFLenghth, true);

                                    if (!string.IsNullOrEmpty(mCodeContrast))
                                    {
                                        var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                            from SYS_CODECONTRASTENTRY T1 
                                                            join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                            where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                                  , DBContext.CreateParameter("@PA1", mCodeContrast)
                                                  , DBContext.CreateParameter("@PA2", wDateStr)
                                           );
                                        if (dt.Rows.Count > 0)
                                        {
                                            wDateStr = dt.Rows[0]["FCODE"].ToStringEx();
                                        }
                                    }


                                    wKeyCode += wDateStr;
                                    break;
                                case "4":
                                    // The sequence is left-padded with zeros to FLENGHT: sequence
                                    // 8 with length 4 gives '0008'. PadLeft never shortens, so
                                    // sequence 12345 with length 4 stays '12345'.
                                    wKeyCode += i.ToString().PadLeft(mFLenghth, '0');
                                    break;
                            }
                        }

                        //判断是否重复
                        var mFKeyList = "";
                        // KeyList and ValueList add equality tests on further columns, so a number
                        // counts as taken only where those columns match too. An empty KeyList
                        // checks the number alone.
                        if (KeyList != "") mFKeyList = GetWhereSql(KeyList, ValueList, "=");
                        // TableName, FBillNOField and the GetWhereSql text are written into the
                        // statement as text, while the candidate number is bound as @PA0.
                        string mSQL = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + DBContext.GetDBParName("@PA0") + " " + (mFKeyList == "" ? "" : " and " + mFKeyList);
                        var dvCheck = DBContext.Database.SqlQuery(mSQL, DBContext.CreateParameter("@PA0", wKeyCode));
                        // A taken number moves on to the next sequence; the first free one ends
                        // the loop with wKeyCode holding it. FSEQ then stores the sequence
                        // actually used. For example, with the counter at 7 and numbers 8 and 9
                        // already in the table, the call returns sequence 10 and saves FSEQ 10.
                        if (dvCheck.Rows.Count > 0)
                            continue; //如果已经存在则继续生成
                        else
                            break;
                    }

                    //设置当前编号值
                    mSYSBILLNO.FSEQ = i;
                    //保存自动编号
                    if (wIsAdd)
                        //生成单据表体,增加一条记录
                        DBContext.Add(mSYSBILLNO);
                    else
                        DBContext.Update(mSYSBILLNO);
                }
                else
                //按年月日+4位累计值
                {
                    //拼出单据编号
                    var mFKeyValue = string.Format("{0}", DateTime.Now.ToString("yyyyMMdd"));
                    // The same counter table is used, with the date text as FBILLCODE for this
                    // wPrgKey.
                    var mSYSBILLNO = Queryable.SingleOrDefault<sysListCodeNO>(DBContext.SYS_LISTCODENO, o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(mFKeyValue));
                    if (mSYSBILLNO == null)
                    {
                        mSYSBILLNO = new sysListCodeNO();
                        i = 0;
                        mSYSBILLNO.C_YMD = DateTime.Now;
                        mSYSBILLNO.UID = Guid.NewGuid().ToString();
                        mSYSBILLNO.FINTERID = Guid.NewGuid().ToString();
                        mSYSBILLNO.C_USER = LoginInfo.UserID;
                        mSYSBILLNO.FCLASSTYPEID = wPrgKey;
                        mSYSBILLNO.FBILLCODE = mFKeyValue;
                        mSYSBILLNO.FSEQ = 0; //手动新建的
                        wIsAdd = true;
                    }
                    else
                    {
                        i = mSYSBILLNO.FSEQ;
                        wIsAdd = false;
                    }
                    int p = 0;
                    while (true)
                    {
                        i = i + 1;
                        p++;
                        //防止死循环
                        if (p > 1000)
                        {
                            throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");
                        }
                        // The number is the date key followed by the sequence padded to four
                        // digits, so sequence 13 gives the key plus '0013'. Past 9999 the sequence
                        // part simply grows longer.
                        wKeyCode = mFKeyValue + i.ToString().PadLeft(4, '0');
                        var mFKeyList = "";
                        if (KeyList != "") mFKeyList = GetWhereSql(KeyList, ValueList, "=");
                        string mSQL = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + DBContext.GetDBParName("@PA0") + " " + (mFKeyList == "" ? "" : " and " + mFKeyList);
                        var dvCheck = DBContext.Database.SqlQuery(mSQL, DBContext.CreateParameter("@PA0", wKeyCode));
                        if (dvCheck.Rows.Count > 0)
                            continue; //如果已经存在则继续生成
                        else
                            break;
                    }
                    //设置编号值
                    mSYSBILLNO.FSEQ = i;
                    //保存序号
                    if (wIsAdd)
                        //生成单据表体,增加一条记录
                        DBContext.Add(mSYSBILLNO);
                    else
                        DBContext.Update(mSYSBILLNO);
                }
                // The counter row above was only added or marked updated; this call writes it,
                // along with anything else the context is tracking. This method does not write the
                // bill that carries the number, so the next call depends on the saved counter and
                // on the table check.
                DBContext.SaveChanges();
                return wKeyCode;
            }
            catch (Exception ex)
            {
                // Every failure reaches the caller from here, for example JSON that is not an
                // object, a duplicate counter row or the candidate limit.
                throw ex;
            }
        }
        /// <summary>
        /// Same two-pass scheme as CreateBilllNO, but rule lines come from SYS_BATCHCODEENTRY and
        /// counters are sysBatchCodeNO rows in SYS_BATCHCODENO. Batch numbers therefore count
        /// separately from bill numbers, even under the same wPrgKey. Both branches give up after
        /// 1000 taken candidates.
        /// </summary>
        protected string CreateBatchNO(APPServerContext DBContext, string strJSON, string wPrgKey, string TableName, string FBillNOField, string KeyList, string ValueList)
        {
            try
            {
                JObject jsonObject = (JObject)JsonConvert.DeserializeObject(strJSON);
                string wKeyCode = "";
                string mFJsonKey = "";
                string mFJsonValue = "";
                string mFFormat = "";
                string mFChar = "";
                int mFLenghth = 0;
                string mFBillNO = "";
                string mAlignment = "";
                bool mIsSerial = false;
                bool mIsMember = false;
                string mCodeContrast = "";
                // Batch rule lines for wPrgKey, ordered by FENTRYID. An empty result sends the
                // call to the date-plus-four-digit branch.
                DataTable dvEntry = DBContext.Database.SqlQuery("select * from SYS_BATCHCODEENTRY where FCLASSTYPEID =" + DBContext.GetDBParName("@PA0") + " order by FENTRYID ", DBContext.CreateParameter("@PA0", wPrgKey ?? string.Empty));
                bool wIsAdd = true;
                DateTime wDate = DateTime.Now;
                int i = 0;
                #region 拼出CODE

                if (dvEntry.Rows.Count > 0)
                {
                    foreach (DataRow dr in dvEntry.Rows)
                    {
                        mFJsonKey = dr["FIELDID"].ToStringEx();
                        mFJsonValue = dr["FVALUE"].ToStringEx();

                        mIsSerial = dr["ISSERIAL"].ToBoolean();
                        mFLenghth = dr["FLENGHT"].ToInt();
                        mFFormat = dr["FORMATSTRING"].ToStringEx();
                        mFChar = dr["FCHAR"].ToStringEx().Trim();
                        mIsMember = dr["ISMEMBER"].ToBoolean();
                        mAlignment = dr["FCHARALIGNMENT"].ToStringEx();
                        mCodeContrast = dr["FCODECONTRAST"].ToStringEx();
                        switch (dr["FTYPE"].ToStringEx())
                        {
                            case "1":
                                // Fixed FVALUE text joins the batch counter key only when its line
                                // is marked ISSERIAL.
                                if (mIsSerial) wKeyCode += mFJsonValue;
                                break;
                            case "2":
                                #region 字符类型
                                if (mIsSerial)
                                {
                                    mFBillNO = jsonObject[mFJsonKey].ToStringEx();
                                    if (mFLenghth > 0)
                                    {
                                        // 'ABCDEFG' with length 4 is cut to 'ABCD' and needs no
                                        // padding. A shorter value is padded with the first
                                        // character of FCHAR, on the side that FCHARALIGNMENT
                                        // gives.
                                        mFBillNO = mFBillNO.SubStringEx(0, mFLenghth); //截取固定长
                                        string mKChar = " ";
                                        if (mFChar != "") mKChar = mFChar;
                                        if (mAlignment == "R")
                                            mFBillNO = mFBillNO.PadRight(mFLenghth, mKChar[0]);
                                        else
                                            mFBillNO = mFBillNO.PadLeft(mFLenghth, mKChar[0]);
                                    }

                                    switch (mFFormat.ToUpper())
                                    {
                                        case "U":
                                            mFBillNO = mFBillNO.ToUpper();
                                            break;
                                        case "L":
                                            mFBillNO = mFBillNO.ToLower();
                                            break;
                                    }
                                    if (!string.IsNullOrEmpty(mCodeContrast))
                                    {
                                        var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                    from SYS_CODECONTRASTENTRY T1 
                                                    join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                    where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                              , DBContext.CreateParameter("@PA1", mCodeContrast)
                                              , DBContext.CreateParameter("@PA2", mFBillNO)
                                       );
                                        if (dt.Rows.Count > 0)
                                        {
                                            mFBillNO = dt.Rows[0]["FCODE"].ToStringEx();
                                        }
                                    }
                                    wKeyCode += mFBillNO;
                                }
                                #endregion
                                break;
                            case "5":
                                #region 数字类型
                                if (mIsSerial)
                                {
                                    var dValue = jsonObject[mFJsonKey].ToDecimal();

                                    // A numeric field holding 0.50 gives '0.5' before any width
                                    // handling.
                                    mFBillNO = dValue.ToString("0.###################");

                                    if (mFLenghth > 0)
                                    {
                                        mFBillNO = mFBillNO.SubStringEx(0, mFLenghth); //截取固定长
                                        string mKChar = " ";
                                        if (mFChar != "") { mKChar = mFChar; }
                                        if (mAlignment == "R")
                                            mFBillNO = mFBillNO.PadRight(mFLenghth, mKChar[0]);
                                        else
                                            mFBillNO = mFBillNO.PadLeft(mFLenghth, mKChar[0]);
                                    }
                                    switch (mFFormat.ToUpper())
                                    {
                                        case "U":
                                            mFBillNO = mFBillNO.ToUpper();
                                            break;
                                        case "L":
                                            mFBillNO = mFBillNO.ToLower();
                                            break;
                                    }
                                    if (!string.IsNullOrEmpty(mCodeContrast))
                                    {
                                        var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                    from SYS_CODECONTRASTENTRY T1 
                                                    join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                    where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                             , DBContext.CreateParameter("@PA1", mCodeContrast)
                                             , DBContext.CreateParameter("@PA2", mFBillNO)
                                      );
                                        if (dt.Rows.Count > 0)
                                        {
                                            mFBillNO = dt.Rows[0]["FCODE"].ToStringEx();
                                        }
                                    }
                                    wKeyCode += mFBillNO;
                                }
                                #endregion
                                break;
                            case "3":
                                #region 日期类型
                                if (!mIsSerial) break;
                                DateTime wDate1 = wDate;
                                try
                                {
                                    if (jsonObject[mFJsonKey] != null && !Convert.IsDBNull(jsonObject[mFJsonKey]))
                                    {
                                        wDate1 = Convert.ToDateTime(jsonObject[mFJsonKey]);
                                    }
                                }
                                catch (Exception)
                                {
                                    wDate1 = wDate;
                                }
                                string wDateStr = "";
                                if (string.IsNullOrEmpty(mFFormat))
                                {
                                    wDateStr = wDate1.ToString("yyyyMMdd");
                                }
                                else
                                {
                                    wDateStr = wDate1.ToString(mFFormat);
                                }
                                //自动截取有效长度 如长度输入YY然后日期自动截取年份后俩位
                                wDateStr = wDateStr.SubStringEx(0, mFLenghth, true);

                                if (!string.IsNullOrEmpty(mCodeContrast))
                                {
                                    var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                    from SYS_CODECONTRASTENTRY T1 
                                                    join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                    where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                              , DBContext.CreateParameter("@PA1", mCodeContrast)
                                              , DBContext.CreateParameter("@PA2", wDateStr)
                                       );
                                    if (dt.Rows.Count > 0)
                                    {
                                        wDateStr = dt.Rows[0]["FCODE"].ToStringEx();
                                    }
                                }
                                wKeyCode += wDateStr;
                                #endregion
                                break;
                            // Sequence lines add nothing to the batch counter key.
                            case "4":
                                break;
                        }
                    }
                    #endregion
                    //获取编码表
                    var mSYSBILLNO = Queryable.SingleOrDefault<sysBatchCodeNO>(DBContext.SYS_BATCHCODENO, o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(wKeyCode));
                    // The batch counter row is found by class id and by the key built above.
                    // SingleOrDefault throws if two rows share that pair.
                    if (mSYSBILLNO == null)
                    {
                        mSYSBILLNO = new sysBatchCodeNO();
                        i = 0;
                        mSYSBILLNO.C_YMD = DateTime.Now;
                        mSYSBILLNO.UID = Guid.NewGuid().ToString();
                        mSYSBILLNO.FINTERID = Guid.NewGuid().ToString();
                        // C_USER comes from LoginInfo, which must be assigned before a new batch
                        // key is used for the first time.
                        mSYSBILLNO.C_USER = LoginInfo.UserID;
                        mSYSBILLNO.FCLASSTYPEID = wPrgKey;
                        mSYSBILLNO.FBILLCODE = wKeyCode;
                        mSYSBILLNO.FSEQ = 0; //手动新建的
                        wIsAdd = true;
                    }
                    else
                    {
                        i = mSYSBILLNO.FSEQ;
                        wIsAdd = false;
                    }

                    int p = 0;
                    while (true)
                    {
                        // The pre-increment has the same effect as 'i = i + 1' in CreateBilllNO:
                        // the first candidate is the stored sequence plus one.
                        ++i;
                        p++; //防止死循环
                        if (p > 1000)
                        {
                            throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");
                        }
                        //拼出单据编号
                        wKeyCode = "";
                        // The batch number is rebuilt from scratch for each candidate, so only the
                        // sequence segment differs between attempts.
                        foreach (DataRow _line in dvEntry.Rows)
                        {
                            mFJsonKey = _line["FIELDID"].ToStringEx();
                            mFJsonValue = _line["FVALUE"].ToStringEx();

                            mIsSerial = _line["ISSERIAL"].ToBoolean();
                            mFLenghth = _line["FLENGHT"].ToInt();
                            mFFormat = _line["FORMATSTRING"].ToStringEx();
                            mFChar = _line["FCHAR"].ToStringEx().Trim();
                            mIsMember = _line["ISMEMBER"].ToBoolean();
                            mAlignment = _line["FCHARALIGNMENT"].ToStringEx();
                            mCodeContrast = _line["FCODECONTRAST"].ToStringEx();
                            switch (_line["FTYPE"].ToStringEx())
                            {
                                case "1":
                                    // In the number pass, a fixed line appears only when ISMEMBER
                                    // is set.
                                    if (mIsMember) wKeyCode += mFJsonValue;
                                    break;
                                case "2":
                                    if (mIsMember)
                                    {
                                        mFBillNO = jsonObject[mFJsonKey].ToStringEx();
                                        if (mFLenghth > 0)
                                        {
                                            mFBillNO = mFBillNO.SubStringEx(0, mFLenghth); //截取固定长
                                            string mKChar = " ";
                                            if (mFChar != "") mKChar = mFChar;
                                            if (mAlignment == "R")
                                                mFBillNO = mFBillNO.PadRight(mFLenghth, mKChar[0]);
                                            else
                                                mFBillNO = mFBillNO.PadLeft(mFLenghth, mKChar[0]);
                                        }
                                        switch (mFFormat.ToUpper())
                                        {
                                            case "U":
                                                mFBillNO = mFBillNO.ToUpper();
                                                break;
                                            case "L":
                                                mFBillNO = mFBillNO.ToLower();
                                                break;
                                        }
                                        if (!string.IsNullOrEmpty(mCodeContrast))
                                        {
                                            var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                            from SYS_CODECONTRASTENTRY T1 
                                                            join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                            where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                                      , DBContext.CreateParameter("@PA1", mCodeContrast)
                                                      , DBContext.CreateParameter("@PA2", mFBillNO)
                                               );
                                            if (dt.Rows.Count > 0)
                                            {
                                                mFBillNO = dt.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }
                                        wKeyCode += mFBillNO;
                                    }
                                    break;
                                case "5":
                                    if (mIsMember)
                                    {
                                        var dValue = jsonObject[mFJsonKey].ToDecimal();
                                        mFBillNO = dValue.ToString("0.###################");
                                        if (mFLenghth > 0)
                                        {
                                            mFBillNO = mFBillNO.SubStringEx(0, mFLenghth); //截取固定长
                                            string mKChar = " ";
                                            if (mFChar != "") mKChar = mFChar;
                                            if (mAlignment == "R")
                                                mFBillNO = mFBillNO.PadRight(mFLenghth, mKChar[0]);
                                            else
                                                mFBillNO = mFBillNO.PadLeft(mFLenghth, mKChar[0]);
                                        }
                                        switch (mFFormat.ToUpper())
                                        {
                                            case "U":
                                                mFBillNO = mFBillNO.ToUpper();
                                                break;
                                            case "L":
                                                mFBillNO = mFBillNO.ToLower();
                                                break;
                                        }
                                        if (!string.IsNullOrEmpty(mCodeContrast))
                                        {
                                            var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                            from SYS_CODECONTRASTENTRY T1 
                                                            join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                            where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                                      , DBContext.CreateParameter("@PA1", mCodeContrast)
                                                      , DBContext.CreateParameter("@PA2", mFBillNO)
                                               );
                                            if (dt.Rows.Count > 0)
                                            {
                                                mFBillNO = dt.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }
                                        wKeyCode += mFBillNO;
                                    }
                                    break;
                                case "3":
                                    if (!mIsMember) break;
                                    DateTime wDate1 = wDate;
                                    try
                                    {
                                        // A missing JSON property skips the conversion, and a
                                        // conversion error is caught, so wDate1 keeps the moment
                                        // captured at the start in both cases.
                                        if (jsonObject[mFJsonKey] != null && !Convert.IsDBNull(jsonObject[mFJsonKey]))
                                        {
                                            wDate1 = Convert.ToDateTime(jsonObject[mFJsonKey]);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        wDate1 = wDate;
                                    }
                                    string wDateStr = "";
                                    if (string.IsNullOrEmpty(mFFormat))
                                    {
                                        wDateStr = wDate1.ToString("yyyyMMdd");
                                    }
                                    else
                                    {
                                        wDateStr = wDate1.ToString(mFFormat);
                                    }
                                    //自动截取有效长度 如长度输入YY然后日期自动截取年份后俩位
                                    wDateStr = wDateStr.SubStringEx(0, mFLenghth, true);

                                    if (!string.IsNullOrEmpty(mCodeContrast))
                                    {
                                        var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                            from SYS_CODECONTRASTENTRY T1 
                                                            join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                            where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                                  , DBContext.CreateParameter("@PA1", mCodeContrast)
                                                  , DBContext.CreateParameter("@PA2", wDateStr)
                                           );
                                        if (dt.Rows.Count > 0)
                                        {
                                            wDateStr = dt.Rows[0]["FCODE"].ToStringEx();
                                        }
                                    }


                                    wKeyCode += wDateStr;
                                    break;
                                case "4":
                                    // Batch sequence padded with zeros to the line's FLENGHT. A
                                    // length of zero leaves it unpadded, so sequence 5 stays '5'.
                                    wKeyCode += i.ToString().PadLeft(mFLenghth, '0');
                                    break;
                            }
                        }

                        //判断是否重复
                        var mFKeyList = "";
                        // The duplicate test uses the same extra-column filter for every
                        // candidate, because KeyList and ValueList do not change inside the loop.
                        if (KeyList != "") mFKeyList = GetWhereSql(KeyList, ValueList, "=");
                        string mSQL = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + DBContext.GetDBParName("@PA0") + " " + (mFKeyList == "" ? "" : " and " + mFKeyList);
                        var dvCheck = DBContext.Database.SqlQuery(mSQL, DBContext.CreateParameter("@PA0", wKeyCode));
                        // A batch number already present in TableName sends the loop back for the
                        // next sequence.
                        if (dvCheck.Rows.Count > 0)
                            continue; //如果已经存在则继续生成
                        else
                            break;
                    }

                    //设置当前编号值
                    mSYSBILLNO.FSEQ = i;
                    //保存自动编号
                    if (wIsAdd)
                        //生成单据表体,增加一条记录
                        DBContext.Add(mSYSBILLNO);
                    else
                        DBContext.Update(mSYSBILLNO);
                }
                else
                //按年月日+4位累计值
                {
                    //拼出单据编号
                    var mFKeyValue = string.Format("{0}", DateTime.Now.ToString("yyyyMMdd"));
                    // The date-based batch counter is keyed by the current date in yyyyMMdd,
                    // separately from the bill counter table.
                    var mSYSBILLNO = Queryable.SingleOrDefault<sysBatchCodeNO>(DBContext.SYS_BATCHCODENO, o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(mFKeyValue));
                    if (mSYSBILLNO == null)
                    {
                        mSYSBILLNO = new sysBatchCodeNO();
                        i = 0;
                        mSYSBILLNO.C_YMD = DateTime.Now;
                        mSYSBILLNO.UID = Guid.NewGuid().ToString();
                        mSYSBILLNO.FINTERID = Guid.NewGuid().ToString();
                        mSYSBILLNO.C_USER = LoginInfo.UserID;
                        mSYSBILLNO.FCLASSTYPEID = wPrgKey;
                        mSYSBILLNO.FBILLCODE = mFKeyValue;
                        mSYSBILLNO.FSEQ = 0; //手动新建的
                        wIsAdd = true;
                    }
                    else
                    {
                        i = mSYSBILLNO.FSEQ;
                        wIsAdd = false;
                    }
                    int p = 0;
                    while (true)
                    {
                        ++i;
                        p++;
                        //防止死循环
                        if (p > 1000)
                        {
                            throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");
                        }
                        // Date-based batch number: the current date as yyyyMMdd, followed by the
                        // sequence padded to four zeros.
                        wKeyCode = mFKeyValue + i.ToString().PadLeft(4, '0');
                        var mFKeyList = "";
                        if (KeyList != "") mFKeyList = GetWhereSql(KeyList, ValueList, "=");
                        string mSQL = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + DBContext.GetDBParName("@PA0") + " " + (mFKeyList == "" ? "" : " and " + mFKeyList);
                        var dvCheck = DBContext.Database.SqlQuery(mSQL, DBContext.CreateParameter("@PA0", wKeyCode));
                        if (dvCheck.Rows.Count > 0)
                            continue; //如果已经存在则继续生成
                        else
                            break;
                    }
                    //设置编号值
                    mSYSBILLNO.FSEQ = i;
                    //保存序号
                    if (wIsAdd)
                        //生成单据表体,增加一条记录
                        DBContext.Add(mSYSBILLNO);
                    else
                        DBContext.Update(mSYSBILLNO);
                }
                // Writes the batch counter row through the context and returns the batch number it
                // reserved.
                DBContext.SaveChanges();
                return wKeyCode;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Same scheme for barcodes, using SYS_BARCODEENTRY rule lines and SYS_BARCODENO counters.
        /// The rule-based branch allows 1000 candidates like the other two methods. The date-based
        /// branch here allows 3000 before giving up.
        /// </summary>
        protected string CreateBarCodeNo(APPServerContext DBContext, string strJSON, string wPrgKey, string TableName, string FBillNOField, string KeyList, string ValueList)
        {
            try
            {
                JObject jsonObject = (JObject)JsonConvert.DeserializeObject(strJSON);
                string wKeyCode = "";
                string mFJsonKey = "";
                string mFJsonValue = "";
                string mFFormat = "";
                string mFChar = "";
                int mFLenghth = 0;
                string mFBillNO = "";
                string mAlignment = "";
                bool mIsSerial = false;
                bool mIsMember = false;
                string mCodeContrast = "";
                // Barcode rule lines for wPrgKey in FENTRYID order; both passes below read them.
                DataTable dvEntry = DBContext.Database.SqlQuery("select * from SYS_BARCODEENTRY where FCLASSTYPEID =" + DBContext.GetDBParName("@PA0") + " order by FENTRYID ", DBContext.CreateParameter("@PA0", wPrgKey ?? string.Empty));
                bool wIsAdd = true;
                DateTime wDate = DateTime.Now;
                int i = 0;
                #region 拼出CODE
                if (dvEntry.Rows.Count > 0)
                {
                    foreach (DataRow dr in dvEntry.Rows)
                    {
                        mFJsonKey = dr["FIELDID"].ToStringEx();
                        mFJsonValue = dr["FVALUE"].ToStringEx();

                        mIsSerial = dr["ISSERIAL"].ToBoolean();
                        mFLenghth = dr["FLENGHT"].ToInt();
                        mFFormat = dr["FORMATSTRING"].ToStringEx();
                        mFChar = dr["FCHAR"].ToStringEx().Trim();
                        mIsMember = dr["ISMEMBER"].ToBoolean();
                        mAlignment = dr["FCHARALIGNMENT"].ToStringEx();
                        mCodeContrast = dr["FCODECONTRAST"].ToStringEx();
                        switch (dr["FTYPE"].ToStringEx())
                        {
                            case "1":
                                // A fixed text line counts toward the barcode counter key only
                                // when ISSERIAL is set.
                                if (mIsSerial) wKeyCode += mFJsonValue;
                                break;
                            case "2":
                                #region 字符类型
                                if (mIsSerial)
                                {
                                    // String field read from the JSON by FIELDID. Width, case and
                                    // code-contrast handling follow the same steps as in the other
                                    // two numbering methods.
                                    mFBillNO = jsonObject[mFJsonKey].ToStringEx();
                                    if (mFLenghth > 0)
                                    {
                                        mFBillNO = mFBillNO.SubStringEx(0, mFLenghth); //截取固定长
                                        string mKChar = " ";
                                        if (mFChar != "") mKChar = mFChar;
                                        if (mAlignment == "R")
                                            mFBillNO = mFBillNO.PadRight(mFLenghth, mKChar[0]);
                                        else
                                            mFBillNO = mFBillNO.PadLeft(mFLenghth, mKChar[0]);
                                    }

                                    switch (mFFormat.ToUpper())
                                    {
                                        case "U":
                                            mFBillNO = mFBillNO.ToUpper();
                                            break;
                                        case "L":
                                            mFBillNO = mFBillNO.ToLower();
                                            break;
                                    }
                                    if (!string.IsNullOrEmpty(mCodeContrast))
                                    {
                                        var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                    from SYS_CODECONTRASTENTRY T1 
                                                    join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                    where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                              , DBContext.CreateParameter("@PA1", mCodeContrast)
                                              , DBContext.CreateParameter("@PA2", mFBillNO)
                                       );
                                        if (dt.Rows.Count > 0)
                                        {
                                            mFBillNO = dt.Rows[0]["FCODE"].ToStringEx();
                                        }
                                    }
                                    wKeyCode += mFBillNO;
                                }
                                #endregion
                                break;
                            case "5":
                                #region 数字类型
                                if (mIsSerial)
                                {
                                    // Numeric field converted to decimal before formatting with
                                    // optional decimals only.
                                    var dValue = jsonObject[mFJsonKey].ToDecimal();

                                    mFBillNO = dValue.ToString("0.###################");

                                    if (mFLenghth > 0)
                                    {
                                        mFBillNO = mFBillNO.SubStringEx(0, mFLenghth); //截取固定长
                                        string mKChar = " ";
                                        if (mFChar != "") { mKChar = mFChar; }
                                        if (mAlignment == "R")
                                            mFBillNO = mFBillNO.PadRight(mFLenghth, mKChar[0]);
                                        else
                                            mFBillNO = mFBillNO.PadLeft(mFLenghth, mKChar[0]);
                                    }
                                    switch (mFFormat.ToUpper())
                                    {
                                        case "U":
                                            mFBillNO = mFBillNO.ToUpper();
                                            break;
                                        case "L":
                                            mFBillNO = mFBillNO.ToLower();
                                            break;
                                    }
                                    if (!string.IsNullOrEmpty(mCodeContrast))
                                    {
                                        var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                    from SYS_CODECONTRASTENTRY T1 
                                                    join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                    where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                             , DBContext.CreateParameter("@PA1", mCodeContrast)
                                             , DBContext.CreateParameter("@PA2", mFBillNO)
                                      );
                                        if (dt.Rows.Count > 0)
                                        {
                                            mFBillNO = dt.Rows[0]["FCODE"].ToStringEx();
                                        }
                                    }
                                    wKeyCode += mFBillNO;
                                }
                                #endregion
                                break;
                            case "3":
                                #region 日期类型
                                if (!mIsSerial) break;
                                DateTime wDate1 = wDate;
                                try
                                {
                                    // A missing or unconvertible JSON date keeps wDate, the moment
                                    // taken at the start of the call.
                                    if (jsonObject[mFJsonKey] != null && !Convert.IsDBNull(jsonObject[mFJsonKey]))
                                    {
                                        wDate1 = Convert.ToDateTime(jsonObject[mFJsonKey]);
                                    }
                                }
                                catch (Exception)
                                {
                                    wDate1 = wDate;
                                }
                                string wDateStr = "";
                                if (string.IsNullOrEmpty(mFFormat))
                                {
                                    wDateStr = wDate1.ToString("yyyyMMdd");
                                }
                                else
                                {
                                    wDateStr = wDate1.ToString(mFFormat);
                                }
                                //自动截取有效长度 如长度输入YY然后日期自动截取年份后俩位
                                wDateStr = wDateStr.SubStringEx(0, mFLenghth, true);

                                if (!string.IsNullOrEmpty(mCodeContrast))
                                {
                                    var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                    from SYS_CODECONTRASTENTRY T1 
                                                    join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                    where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                              , DBContext.CreateParameter("@PA1", mCodeContrast)
                                              , DBContext.CreateParameter("@PA2", wDateStr)
                                       );
                                    if (dt.Rows.Count > 0)
                                    {
                                        wDateStr = dt.Rows[0]["FCODE"].ToStringEx();
                                    }
                                }


                                wKeyCode += wDateStr;
                                #endregion
                                break;
                            case "4":
                                // Sequence lines are left out of the barcode counter key.
                                break;
                        }
                    }
                    #endregion
                    //获取编码表
                    var mSYSBILLNO = Queryable.SingleOrDefault<sysBarCodeNO>(DBContext.SYS_BARCODENO, o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(wKeyCode));
                    // A counter row found for this key supplies the last sequence. A missing one
                    // is created below, starting at 0.
                    if (mSYSBILLNO == null)
                    {
                        mSYSBILLNO = new sysBarCodeNO();
                        i = 0;
                        mSYSBILLNO.C_YMD = DateTime.Now;
                        mSYSBILLNO.UID = Guid.NewGuid().ToString();
                        mSYSBILLNO.FINTERID = Guid.NewGuid().ToString();
                        // LoginInfo must be set here, because a first barcode for a new key
                        // records its UserID.
                        mSYSBILLNO.C_USER = LoginInfo.UserID;
                        mSYSBILLNO.FCLASSTYPEID = wPrgKey;
                        mSYSBILLNO.FBILLCODE = wKeyCode;
                        mSYSBILLNO.FSEQ = 0; //手动新建的
                        wIsAdd = true;
                    }
                    else
                    {
                        i = mSYSBILLNO.FSEQ;
                        wIsAdd = false;
                    }

                    int p = 0;
                    while (true)
                    {
                        // Each attempt takes the next sequence value, beginning one past the
                        // stored FSEQ.
                        ++i;
                        p++; //防止死循环
                        if (p > 1000)
                        {
                            throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");
                        }
                        //拼出单据编号
                        wKeyCode = "";
                        // Builds the candidate barcode from lines marked ISMEMBER, in FENTRYID
                        // order.
                        foreach (DataRow _line in dvEntry.Rows)
                        {
                            mFJsonKey = _line["FIELDID"].ToStringEx();
                            mFJsonValue = _line["FVALUE"].ToStringEx();

                            mIsSerial = _line["ISSERIAL"].ToBoolean();
                            mFLenghth = _line["FLENGHT"].ToInt();
                            mFFormat = _line["FORMATSTRING"].ToStringEx();
                            mFChar = _line["FCHAR"].ToStringEx().Trim();
                            mIsMember = _line["ISMEMBER"].ToBoolean();
                            mAlignment = _line["FCHARALIGNMENT"].ToStringEx();
                            mCodeContrast = _line["FCODECONTRAST"].ToStringEx();
                            switch (_line["FTYPE"].ToStringEx())
                            {
                                case "1":
                                    if (mIsMember) wKeyCode += mFJsonValue;
                                    break;
                                case "2":
                                    if (mIsMember)
                                    {
                                        mFBillNO = jsonObject[mFJsonKey].ToStringEx();
                                        if (mFLenghth > 0)
                                        {
                                            mFBillNO = mFBillNO.SubStringEx(0, mFLenghth); //截取固定长
                                            string mKChar = " ";
                                            if (mFChar != "") mKChar = mFChar;
                                            if (mAlignment == "R")
                                                mFBillNO = mFBillNO.PadRight(mFLenghth, mKChar[0]);
                                            else
                                                mFBillNO = mFBillNO.PadLeft(mFLenghth, mKChar[0]);
                                        }
                                        switch (mFFormat.ToUpper())
                                        {
                                            case "U":
                                                mFBillNO = mFBillNO.ToUpper();
                                                break;
                                            case "L":
                                                mFBillNO = mFBillNO.ToLower();
                                                break;
                                        }
                                        if (!string.IsNullOrEmpty(mCodeContrast))
                                        {
                                            var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                            from SYS_CODECONTRASTENTRY T1 
                                                            join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                            where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                                      , DBContext.CreateParameter("@PA1", mCodeContrast)
                                                      , DBContext.CreateParameter("@PA2", mFBillNO)
                                               );
                                            if (dt.Rows.Count > 0)
                                            {
                                                mFBillNO = dt.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }
                                        wKeyCode += mFBillNO;
                                    }
                                    break;
                                case "5":
                                    if (mIsMember)
                                    {
                                        var dValue = jsonObject[mFJsonKey].ToDecimal();
                                        mFBillNO = dValue.ToString("0.###################");
                                        if (mFLenghth > 0)
                                        {
                                            mFBillNO = mFBillNO.SubStringEx(0, mFLenghth); //截取固定长
                                            string mKChar = " ";
                                            if (mFChar != "") mKChar = mFChar;
                                            if (mAlignment == "R")
                                                mFBillNO = mFBillNO.PadRight(mFLenghth, mKChar[0]);
                                            else
                                                mFBillNO = mFBillNO.PadLeft(mFLenghth, mKChar[0]);
                                        }
                                        switch (mFFormat.ToUpper())
                                        {
                                            case "U":
                                                mFBillNO = mFBillNO.ToUpper();
                                                break;
                                            case "L":
                                                mFBillNO = mFBillNO.ToLower();
                                                break;
                                        }
                                        if (!string.IsNullOrEmpty(mCodeContrast))
                                        {
                                            var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                            from SYS_CODECONTRASTENTRY T1 
                                                            join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                            where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                                      , DBContext.CreateParameter("@PA1", mCodeContrast)
                                                      , DBContext.CreateParameter("@PA2", mFBillNO)
                                               );
                                            if (dt.Rows.Count > 0)
                                            {
                                                mFBillNO = dt.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }
                                        wKeyCode += mFBillNO;
                                    }
                                    break;
                                case "3":
                                    if (!mIsMember) break;
                                    DateTime wDate1 = wDate;
                                    try
                                    {
                                        if (jsonObject[mFJsonKey] != null && !Convert.IsDBNull(jsonObject[mFJsonKey]))
                                        {
                                            wDate1 = Convert.ToDateTime(jsonObject[mFJsonKey]);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        wDate1 = wDate;
                                    }
                                    string wDateStr = "";
                                    if (string.IsNullOrEmpty(mFFormat))
                                    {
                                        wDateStr = wDate1.ToString("yyyyMMdd");
                                    }
                                    else
                                    {
                                        wDateStr = wDate1.ToString(mFFormat);
                                    }
                                    //自动截取有效长度 如长度输入YY然后日期自动截取年份后俩位
                                    wDateStr = wDateStr.SubStringEx(0, mFLenghth, true);

                                    if (!string.IsNullOrEmpty(mCodeContrast))
                                    {
                                        var dt = DBContext.Database.SqlQuery($@" select T1.FCODE
                                                            from SYS_CODECONTRASTENTRY T1 
                                                            join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                                            where T2.FNUMBER={ DBContext.GetDBParName("@PA1")} and T1.FVALUE={ DBContext.GetDBParName("@PA2")} "
                                                  , DBContext.CreateParameter("@PA1", mCodeContrast)
                                                  , DBContext.CreateParameter("@PA2", wDateStr)
                                           );
                                        if (dt.Rows.Count > 0)
                                        {
                                            wDateStr = dt.Rows[0]["FCODE"].ToStringEx();
                                        }
                                    }


                                    wKeyCode += wDateStr;
                                    break;
                                case "4":
                                    // The sequence is padded with zeros to the line's length. A
                                    // sequence longer than the length is kept whole.
                                    wKeyCode += i.ToString().PadLeft(mFLenghth, '0');
                                    break;
                            }
                        }

                        //判断是否重复
                        var mFKeyList = "";
                        // Optional extra columns narrow the duplicate check, as in the other
                        // numbering methods.
                        if (KeyList != "") mFKeyList = GetWhereSql(KeyList, ValueList, "=");
                        string mSQL = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + DBContext.GetDBParName("@PA0") + " " + (mFKeyList == "" ? "" : " and " + mFKeyList);
                        var dvCheck = DBContext.Database.SqlQuery(mSQL, DBContext.CreateParameter("@PA0", wKeyCode));
                        if (dvCheck.Rows.Count > 0)
                            continue; //如果已经存在则继续生成
                        else
                            break;
                    }

                    //设置当前编号值
                    mSYSBILLNO.FSEQ = i;
                    //保存自动编号
                    if (wIsAdd)
                        //生成单据表体,增加一条记录
                        DBContext.Add(mSYSBILLNO);
                    else
                        DBContext.Update(mSYSBILLNO);
                }
                else
                //按年月日+4位累计值
                {
                    //拼出单据编号
                    var mFKeyValue = string.Format("{0}", DateTime.Now.ToString("yyyyMMdd"));
                    // Date-keyed barcode counter, looked up by class id and the yyyyMMdd key text.
                    var mSYSBILLNO = Queryable.SingleOrDefault<sysBarCodeNO>(DBContext.SYS_BARCODENO, o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(mFKeyValue));
                    if (mSYSBILLNO == null)
                    {
                        mSYSBILLNO = new sysBarCodeNO();
                        i = 0;
                        mSYSBILLNO.C_YMD = DateTime.Now;
                        mSYSBILLNO.UID = Guid.NewGuid().ToString();
                        mSYSBILLNO.FINTERID = Guid.NewGuid().ToString();
                        mSYSBILLNO.C_USER = LoginInfo.UserID;
                        mSYSBILLNO.FCLASSTYPEID = wPrgKey;
                        mSYSBILLNO.FBILLCODE = mFKeyValue;
                        mSYSBILLNO.FSEQ = 0; //手动新建的
                        wIsAdd = true;
                    }
                    else
                    {
                        i = mSYSBILLNO.FSEQ;
                        wIsAdd = false;
                    }
                    int p = 0;
                    while (true)
                    {
                        ++i;
                        p++;
                        //防止死循环
                        if (p > 3000)
                        {
                            // The limit and its message read 3000 in this branch only. The
                            // rule-based loop above still stops at 1000.
                            throw new Exception("单据编号已经循环超过3千次，有可能是死循环！");
                        }
                        // Date-based barcode number: the yyyyMMdd key followed by four zero-padded
                        // digits.
                        wKeyCode = mFKeyValue + i.ToString().PadLeft(4, '0');
                        var mFKeyList = "";
                        if (KeyList != "") mFKeyList = GetWhereSql(KeyList, ValueList, "=");
                        string mSQL = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + DBContext.GetDBParName("@PA0") + " " + (mFKeyList == "" ? "" : " and " + mFKeyList);
                        var dvCheck = DBContext.Database.SqlQuery(mSQL, DBContext.CreateParameter("@PA0", wKeyCode));
                        if (dvCheck.Rows.Count > 0)
                            continue; //如果已经存在则继续生成
                        else
                            break;
                    }
                    //设置编号值
                    mSYSBILLNO.FSEQ = i;
                    //保存序号
                    if (wIsAdd)
                        //生成单据表体,增加一条记录
                        DBContext.Add(mSYSBILLNO);
                    else
                        DBContext.Update(mSYSBILLNO);
                }
                // Writes the barcode counter row. The returned code is the first candidate not
                // found in TableName.
                DBContext.SaveChanges();
                return wKeyCode;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion 

         
        /// <summary>  
        ///  获取数量转换
        /// </summary>
        /// <param name="DBContext">上下文</param>
        /// <param name="MaterialID">物料ID</param>
        /// <param name="UnitID">第一单位ID</param>
        /// <param name="BaseUnitID">第二单位ID</param>
        /// <param name="Qty">需要转换的数量</param>
        /// <param name="iRand">保留小数位数</param>
        /// <returns></returns>
        protected decimal GetMaterQty2(APPServerContext DBContext, string MaterialID, string UnitID, string BaseUnitID, decimal Qty, int iRand = 6)
        {

            // Converts Qty from UnitID into BaseUnitID for one material. A blank id throws. A zero
            // quantity, or identical units, returns Qty without any query. Each unit must appear
            // as FCURRENTUNITID somewhere in T_BD_UNITCONVERTRATE before the real conversion runs.
            if (MaterialID.IsNullOrWhiteSpace())
                throw new Exception("数量转换异常：物料为空!");
            if (UnitID.IsNullOrWhiteSpace())
                throw new Exception("数量转换异常：第一单位为空!");
            if (BaseUnitID.IsNullOrWhiteSpace())
                throw new Exception("数量转换异常：第二单位为空!");
            if (Qty == 0)
                return Qty;
            if (UnitID.Equals(BaseUnitID))
                return Qty;
            // These two probes only confirm that each unit has some conversion row, for any
            // material. They let the method fail early with a message naming the missing unit.
            var dtUnit = DBContext.Database.SqlQuery("select 1 from T_BD_UNITCONVERTRATE where FCURRENTUNITID=" + DBContext.GetDBParName("@PA0"), DBContext.CreateParameter("@PA0", UnitID));
            var dtBaseUnit = DBContext.Database.SqlQuery("select 1 from T_BD_UNITCONVERTRATE where FCURRENTUNITID=" + DBContext.GetDBParName("@PA0"), DBContext.CreateParameter("@PA0", BaseUnitID));
            if (dtUnit == null || !(dtUnit.Rows.Count > 0))
                throw new Exception("单位转换异常:单位转换表中未找到第一单位信息!");
            if (dtBaseUnit == null || !(dtBaseUnit.Rows.Count > 0))
                throw new Exception("单位转换异常:单位转换表中未找到第二单位信息!");
            // Each unit's factor is numerator over denominator. It comes from a material-specific
            // row (FUNITID '-1', FCURRENTUNITID the unit, FMATERIALID the material) when one
            // exists, otherwise from a row whose FUNITID is the unit. The result is Qty times the
            // first factor divided by the second, rounded to iRand places: 2 boxes at 12/1 into
            // pieces at 1/1 gives 24.
            var strSQL = $@" select                                                                                                                                                                        
 round({DBContext.GetDBParName("@PA5")} *                                                                                                                                
     (case when TU1.FCURRENTUNITID is null then(TU1F.FConvertNumerator / TU1F.FConvertDenominator)                                                                             
         else (TU1.FConvertNumerator / TU1.FConvertDenominator) end ) /                                                                                                        
     (case when TU2.FCURRENTUNITID is null then(TU2F.FConvertNumerator / TU2F.FConvertDenominator)                                                                             
         else (TU2.FConvertNumerator / TU2.FConvertDenominator) end)," +DBContext.GetDBParName("@PA1")+
                $@")                                                                   
 as FQty2                                                                                                                                                                      
 from T_BD_MATERIAL T1                                                                                                                                                         
 left join T_BD_UNITCONVERTRATE TU1 on TU1.FUNITID = '-1' and TU1.FCURRENTUNITID = "+ DBContext.GetDBParName("@PA2") + $@" and TU1.FMATERIALID = T1.FINTERID                      
 left join T_BD_UNITCONVERTRATE TU1F on TU1F.FUNITID = "+ DBContext.GetDBParName("@PA2") + $@"                                                                                  
 left join T_BD_UNITCONVERTRATE TU2 on TU2.FUNITID = '-1' and TU2.FCURRENTUNITID = "+ DBContext.GetDBParName("@PA3") + $@" and TU2.FMATERIALID = T1.FINTERID                      
 left join T_BD_UNITCONVERTRATE TU2F on TU2F.FUNITID = "+ DBContext.GetDBParName("@PA3") + $@"                                                                                  
 where T1.FINTERID = "+ DBContext.GetDBParName("@PA4") + $@"                                                                                                                    
";
            // @PA5 carries Qty, @PA1 the number of decimal places, @PA2 and @PA3 the two units,
            // and @PA4 the material id.
            var  dataTable = DBContext.Database.SqlQuery(strSQL, DBContext.CreateParameter("@PA1", iRand), DBContext.CreateParameter("@PA2", UnitID), DBContext.CreateParameter("@PA3", BaseUnitID), DBContext.CreateParameter("@PA4", MaterialID), DBContext.CreateParameter("@PA5", Qty));
            // No material row means no result row, which is reported as a missing conversion. If
            // several rows come back, only the first value is used.
            if (dataTable.Rows.Count > 0)
                return dataTable.Rows[0][0].ToDecimal();
            else 
                throw new Exception("此物料没有建立相关单位换算关系!");
        }

        /// <summary>
        /// Builds an AND-joined filter from two parallel comma lists. A key may end in a
        /// three-character type tag such as '(N)'. With 'FORGID(C),FQTY(N)' and values 'A01,5', the
        /// result is " FORGID='A01'  and FQTY=5 ". C, D and untagged keys are quoted, with
        /// apostrophes doubled; other tags go through ToSqlNumber.
        /// </summary>
        private string GetWhereSql(String KeyList, string ValueList, string flg_Type)
        {
            // An empty or null key list yields the filter ' 1=1 ', which is true for every row.
            if (KeyList == null || KeyList.Trim() == "")
                return " 1=1 ";
            string mSQL = "";
            string mFColumnCmp = "";
            // An empty flg_Type means '>='. The numbering methods pass '='.
            if (flg_Type != "")
                mFColumnCmp = flg_Type;
            else
                mFColumnCmp = ">=";
            string[] aryKeys = KeyList.Split(',');
            string[] aryValues = ValueList.Split(',');
            string[] aryColumn = new string[aryKeys.GetLength(0)];
            string[] aryType = new string[aryKeys.GetLength(0)];
            //取出数据类型
            for (int i = 0; i < aryKeys.GetLength(0); i++)
            {
                string wKeyStr = aryKeys[i];
                // A tag is recognized whenever the key contains '(' and has at least three
                // characters. The last three characters are dropped to get the column, and the
                // middle one of them is the type, so 'FQTY(N)' gives column FQTY and type N.
                if (wKeyStr.Length >= 3 && wKeyStr.IndexOf('(') >= 0)
                {
                    
                        aryColumn[i] = wKeyStr.Substring(0, wKeyStr.Length - 3);
                        aryType[i] = wKeyStr.Substring(wKeyStr.Length - 2, 1);
                    
                }
                else
                {
                    aryColumn[i] = wKeyStr;
                    aryType[i] = "C";
                }
            }
            for (int i = 0; i < aryKeys.GetLength(0); i++)
            {
                // Keys beyond the number of values are skipped, and surplus values are ignored.
                if (i >= aryValues.GetLength(0))
                    continue;
                if (i == 0)
                {
                    if (aryType[i].ToUpperEx() == "C" || aryType[i].ToUpperEx() == "D")
                        mSQL = " " + aryColumn[i] + mFColumnCmp + "'" + aryValues[i].Replace("'", "''") + "' ";
                    else
                        mSQL = " " + aryColumn[i] + mFColumnCmp + ToSqlNumber(aryValues[i]) + " ";
                }
                else
                {
                    if (aryType[i].ToUpperEx() == "C" || aryType[i].ToUpperEx() == "D")
                        mSQL = mSQL + " and " + aryColumn[i] + mFColumnCmp + "'" + aryValues[i].Replace("'", "''") + "' ";
                    else
                        mSQL = mSQL + " and " + aryColumn[i] + mFColumnCmp + ToSqlNumber(aryValues[i]) + " ";
                }
            }
            return mSQL;
        }

        /// <summary>
        /// Text that parses as a number in invariant format is written as it is; anything else is
        /// quoted, with apostrophes doubled. So '12.5' stays 12.5 and a'b becomes 'a''b'.
        /// </summary>
        private static string ToSqlNumber(string value)
        {
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _)) return value;
            return "'" + value.Replace("'", "''") + "'";
        }







        #region 系统参数
        /// <summary>
        /// 根据参数的编码取的参数的值
        /// </summary>
        /// <param name="DBContext"></param>
        /// <param name="KeyList">系统参数编码列表;隔开;pType表示参数类型例如；FALLOWMINUSQTY,N,</param>
        /// <returns>Hashtable</returns>
        public Hashtable PBValue(APPServerContext DBContext, String KeyList)
        {
            // Wraps PrivatePBValue into a Hashtable keyed by parameter name; Hashtable.Add throws
            // if KeyList names the same parameter twice. A parameter missing from SYS_PARAMETERS
            // keeps whatever value tagParas gave it when built from its key text.
            Hashtable StrValue = new Hashtable();
            foreach (tagParas o in PrivatePBValue(DBContext, KeyList))
            {
                StrValue.Add(o.Name, o.ParValue);
            }
            return StrValue;
        }
        /// <summary>
        /// 根据参数的编码取的参数的值
        /// </summary>
        /// <param name="DBContext"></param>
        /// <param name="KeyList">系统参数编码列表;隔开;pType表示参数类型例如；FALLOWMINUSQTY,N,</param>
        /// <returns>参数列表</returns>
        public List<tagParas> PrivatePBValue(APPServerContext DBContext, String KeyList)
        {
            List<tagParas> ParaValues = new List<tagParas>();
            // KeyList holds entries separated by ';', such as 'FALLOWMINUSQTY,N,'. Each whole
            // entry is handed to the tagParas constructor, which supplies Name and pType.
            string[] aryKeys = KeyList.Split(';');
            for (int i = 0; i < aryKeys.GetLength(0); i++)
            {
                tagParas o = new tagParas(aryKeys[i]);
                ParaValues.Add(o);
            }
            List<string> listStr = new List<string>();
            // Each requested name is wrapped in apostrophes for the IN list of the query.
            foreach (tagParas o in ParaValues)
                listStr.Add("'" + o.Name + "'");
            string sqlKeys = string.Join(",", listStr);
          
            var strSQL = " select * from SYS_PARAMETERS where FNUMBER in (" + sqlKeys + ") ";
            //获取数据
            DataTable dt = DBContext.Database.SqlQuery(strSQL);

            try
            {
                // Each database row is given to the first requested parameter with the same name,
                // compared case-sensitively. The break below leaves only the inner loop.
                foreach (DataRow dr in dt.Rows)
                    foreach (tagParas p in ParaValues)
                    {
                        if (p.Name == dr["FNUMBER"].ToString())
                        {
                            switch (p.pType)
                            {
                                case tagParType.Logic:
                                    // A logical value is true for 'TRUE' or 'Y' in any case, and
                                    // false for anything else, including an empty value.
                                    if (dr["FVALUE"].ToStringEx().ToUpper() == "TRUE" || dr["FVALUE"].ToStringEx().ToUpper() == "Y")
                                        p.ParValue = true;
                                    else
                                        p.ParValue = false;
                                    break;
                                case tagParType.Number:
                                    // A value that fails decimal conversion becomes 0 instead of
                                    // failing the whole read.
                                    try
                                    {
                                        p.ParValue = dr["FVALUE"].ToDecimal();
                                    }
                                    catch
                                    {
                                        p.ParValue = 0;
                                    }
                                    break;
                                case tagParType.String:
                                    p.ParValue = dr["FVALUE"].ToStringEx();
                                    break;
                            }
                            break;
                        }
                    }
                return ParaValues;
            }
            catch (Exception ex)
            {
                // A failure inside the loop reaches the caller with its original exception type.
                throw ex;
            }
        }
        #endregion

        #region 条码解析

        /// <summary>
        /// 根据特征码得到对应的ID
        /// </summary>
        /// <param name="DBContext"></param>
        /// <param name="strBarCode"></param>
        /// <param name="strPrgKey"></param>
        public string GetAnalysisBarCode(APPServerContext DBContext, string strBarCode, string strPrgKey)
        {
            var result = strBarCode; //获取ID值
            return result;
        }

        #region 新增方法

        /// <summary>
        /// 根据单据类型及条码解析方案查找条码解析明细
        /// </summary>
        /// <param name="DBContext"></param>
        /// <param name="resolBarCodeObj"></param>
        public ResolBarCodeReturn AnalysisBarCode(APPServerContext DBContext,
            ResolBarCodeAfferent resolBarCodeObj)
        {
            // Chooses a parsing scheme and applies it. It tries first the FTYPE=2 scheme whose
            // FMODELKEY equals FormId, then, if there is none or it reports '200', the first
            // FTYPE=1 scheme. '100' marks success and '200' failure throughout. If a form scheme
            // fails and no FTYPE=1 scheme exists, the form scheme's failure is returned.
            var rtnObj = new ResolBarCodeReturn();
            // Strips byte-order marks, zero-width spaces, line breaks and tabs from both ends,
            // which would otherwise shift the fixed start and end positions the rules cut at.
            // BarCodeMes must not be null.
            resolBarCodeObj.BarCodeMes = resolBarCodeObj.BarCodeMes.Trim('\uFEFF', '\u200B', '\r', '\n', '\t');
            var labelId = string.Empty; //找到的条码解析方案ID
            #region 根据条件查找匹配的条码解析方案
            #region 1.单据类型
            if (!string.IsNullOrEmpty(resolBarCodeObj.FormId))
            {
                var sqlLabel = @"SELECT FINTERID FROM T_BD_RESOLBARCODESCH  
                            WHERE FTYPE=2 AND FMODELKEY=" + DBContext.GetDBParName("@PA1") + " ";
                // When several schemes exist for the same form, the first row returned is used.
                var dt = DBContext.Database.SqlQuery(sqlLabel, DBContext.CreateParameter("@PA1", resolBarCodeObj.FormId));
                if (dt != null && dt.Rows.Count > 0)
                {
                    labelId = dt.Rows[0]["FINTERID"].ToStringEx();
                }
            }
            if (!string.IsNullOrEmpty(labelId))
            {
                rtnObj = BraCodeReturn(DBContext, labelId, resolBarCodeObj);
            }
            #endregion

            #region 2.未找到或解析失败时使用默认方案
            // A failing form scheme is retried with the default scheme, whose result replaces the
            // earlier one.
            if (string.IsNullOrEmpty(labelId) || rtnObj.RetStatus == "200")
            {
                var dr = DBContext.Database.SqlQuery("SELECT FINTERID FROM T_BD_RESOLBARCODESCH WHERE FTYPE=1 ");
                if (dr != null && dr.Rows.Count > 0)
                {
                    labelId = dr.Rows[0]["FINTERID"].ToStringEx();
                    rtnObj = BraCodeReturn(DBContext, labelId, resolBarCodeObj);
                }
            }
            #endregion
            #endregion

            // labelId is still empty only when neither query found a scheme.
            if (string.IsNullOrEmpty(labelId))
            {
                #region 未找到匹配的条码解析方案,提示对应的条码解析方案
                rtnObj.RetStatus = "200";
                rtnObj.Message = string.Format("未找到对应的条码解析方案，请确认！");
                #endregion
                return rtnObj;
            }

            return rtnObj;
        }

        /// <summary>
        /// 解析
        /// </summary>
        /// <param name="labelID">条码解析方案ID</param>
        /// <param name="resolBarCodeObj">传输对象</param>
        /// <returns></returns>
        private ResolBarCodeReturn BraCodeReturn(APPServerContext DBContext, string labelID, ResolBarCodeAfferent resolBarCodeObj)
        {
            // Applies the scheme's rules, in FENTRYID order, to the whole scanned text. A CodeResA
            // rule cuts the part that becomes BarCode. CodeResB and CodeResC rules cut a check
            // segment that must occur in the fixed string chosen by the rule's FDIVIDER. Rules
            // with any other FCOLUMNID are passed over.
            var rtnObj = new ResolBarCodeReturn();
            #region 获取条码解析规则
            // labelID is trimmed and placed between apostrophes in the statement text.
            var dtRule = DBContext.Database.SqlQuery(@"SELECT FENTRYID,FCOLUMNID,FDIVIDER,FCOMPONENT,FSTARTSPLIT,FENDSPLIT
                            FROM T_BD_RESOLBARCODERULE T1  WHERE T1.FINTERID='" + labelID.Trim() + "' ORDER BY FENTRYID ");
            if (dtRule == null || dtRule.Rows.Count < 1)
            {
                #region 未找到匹配的条码解析方案,提示对应的条码解析方案
                rtnObj.RetStatus = "200";
                rtnObj.Message = "未匹配到条码解析详细规则，请确认！";
                #endregion
                return rtnObj;
            }
            #endregion

            #region 获取切割符

            // Loads every entry of the 'CodeSplitStr' assistant data. Each rule's FDIVIDER picks
            // one entry by FNUMBER, and that entry's FDATAVALUE is the fixed string for the rule.
            var dtAssData = DBContext.Database.SqlQuery(@"SELECT A.FDATAVALUE,A.FNUMBER
            FROM T_BAS_ASSISTANTDATAENTRY A
            LEFT JOIN T_BAS_ASSISTANTDATA B ON A.FID = B.FINTERID
            WHERE B.FNUMBER='CodeSplitStr'");

            // Without any such entries no barcode can be parsed, even one whose rules are all
            // CodeResA.
            if (dtAssData == null || dtAssData.Rows.Count < 1)
            {
                rtnObj.RetStatus = "200";
                rtnObj.Message = string.Format("条码解析失败：固定字符串为空，请确认！");
                return rtnObj;
            }
            #endregion

            //条码数据
            var temp = resolBarCodeObj.BarCodeMes;
            //切割符
            var tempSplit = string.Empty;
            //条码内容
            var tempStr = string.Empty;

            for (int i = 0; i < dtRule.Rows.Count; i++)
            {
                var item = new CommonRetObj();
                // DataTable.Select filters the loaded entries in memory. When no entry matches,
                // tempSplit keeps the value chosen for an earlier rule, or stays empty.
                DataRow[] selectRow = dtAssData.Select("FNUMBER='" + dtRule.Rows[i]["FDIVIDER"].ToStringEx() + "'");
                if (selectRow.Length != 0)
                {
                    tempSplit = selectRow[0]["FDATAVALUE"].ToStringEx();
                }
                switch (dtRule.Rows[i]["FCOLUMNID"].ToStringEx())
                {
                    #region 条码内容1
                    case "CodeResA":
                        item = SegmentationAnalysis(temp, Convert.ToBoolean(dtRule.Rows[i]["FCOMPONENT"]),
                            dtRule.Rows[i]["FSTARTSPLIT"].ToInt(), dtRule.Rows[i]["FENDSPLIT"].ToInt(), ref tempStr);

                        // A successful cut becomes BarCode and parsing continues with the next
                        // rule; a later CodeResA rule would overwrite it.
                        if (item.RetStatus == "100")
                        {
                            //条码截取内容
                            rtnObj.BarCode = item.DataObj.ToStringEx();
                            continue;
                        }

                        rtnObj.RetStatus = "200";
                        rtnObj.Message = item.Message;
                        return rtnObj;
                    #endregion
                    #region 条码内容2
                    case "CodeResB":
                        item = SegmentationAnalysis(temp, Convert.ToBoolean(dtRule.Rows[i]["FCOMPONENT"]),
                            dtRule.Rows[i]["FSTARTSPLIT"].ToInt(), dtRule.Rows[i]["FENDSPLIT"].ToInt(), ref tempStr);
                        if (item.RetStatus == "100")
                        {
                            // Contains is a substring test on the fixed string, so with fixed
                            // string 'XYZ' a cut of 'XY' passes. An empty cut passes too.
                            if (tempSplit.Contains(item.DataObj.ToStringEx()))
                                continue;

                            //不符合固定字符串时直接使用整个条码
                            rtnObj.BarCode = temp;
                            // A check segment that does not fit ends parsing at once, with success
                            // and the whole trimmed text as BarCode, and later rules are not
                            // applied. Example: 'AB12345XY' with CodeResA 2..7 and CodeResB 7..9
                            // gives '12345' when 'XY' fits and 'AB12345XY' when it does not.
                            rtnObj.RetStatus = "100";
                            return rtnObj;
                        }

                        // A failed cut, such as a start that is not below the end, stops parsing
                        // with the cut's message.
                        rtnObj.RetStatus = "200";
                        rtnObj.Message = item.Message;
                        return rtnObj;
                    #endregion
                    #region 条码内容3
                    case "CodeResC":
                        item = SegmentationAnalysis(temp, Convert.ToBoolean(dtRule.Rows[i]["FCOMPONENT"]),
                            dtRule.Rows[i]["FSTARTSPLIT"].ToInt(), dtRule.Rows[i]["FENDSPLIT"].ToInt(), ref tempStr);

                        if (item.RetStatus == "100")
                        {
                            if (tempSplit.Contains(item.DataObj.ToStringEx()))
                                continue;

                            //不符合固定字符串时直接使用整个条码
                            rtnObj.BarCode = temp;
                            rtnObj.RetStatus = "100";
                            return rtnObj;
                        }
                        rtnObj.RetStatus = "200";
                        rtnObj.Message = item.Message;
                        return rtnObj;
                        #endregion
                }
            }

            //解析匹配成功
            rtnObj.RetStatus = "100";
            // Reached when every rule either cut successfully or was passed over. If the scheme
            // had no CodeResA rule, BarCode is left unset.
            return rtnObj;
        }

        /// <summary>
        /// 条码解析
        /// </summary>
        /// <param name="barCodeMes">条码数据</param>
        /// <param name="component">条码内容规则</param>
        /// <param name="startNum">截取开始位置</param>
        /// <param name="endNum">截取结束位置</param>
        /// <param name="barCode">条码数据返回值</param>
        private CommonRetObj SegmentationAnalysis(string barCodeMes, bool component, int startNum, int endNum, ref string barCode)
        {
            // Cuts endNum − startNum characters starting at startNum, so start 2 and end 7 take
            // five characters. The start must be below the end. Equal or reversed positions, and
            // any exception from the cut, give status '200' with a message.
            var returnResult = new CommonRetObj();
            try
            {
                if (!(startNum < endNum))
                {
                    returnResult.RetStatus = "200";
                    returnResult.Message = string.Format("条码解析失败：字符串截取位数设置异常，请确认！");
                    return returnResult;

                }
                returnResult.DataObj = barCodeMes.SubStringEx(startNum, endNum - startNum, true);
            }
            catch
            {
                returnResult.RetStatus = "200";
                returnResult.Message = string.Format("条码解析失败：字符串截取异常，请确认！");
                return returnResult;
            }
            returnResult.RetStatus = "100";
            return returnResult;
        }

        #region 日期处理

        /// <summary>
        /// Reads a date from text. Anything DateTime.TryParse accepts under the current culture is
        /// taken first. Otherwise one kind of separator ('.', '/' or '-') is removed if 8, 6 or 4
        /// characters remain, and plain text of those lengths is used directly; GetMFGTime reads
        /// the result. Any other shape throws, with the text in the message.
        /// </summary>
        private DateTime GetChange(string strValue)
        {
            #region 明确格式
            DateTime outData;
            outData = new DateTime();
            //如果有明确格式，用date.try转换
            if (DateTime.TryParse(strValue, out outData))
            {
            }
            #region .
            else if (strValue.Contains(".") && (strValue.Replace(".", "").Length == 8 || strValue.Replace(".", "").Length == 6 || strValue.Replace(".", "").Length == 4))
            {
                // Only reached when TryParse rejected the text. The dots are removed, and the
                // remaining length decides how GetMFGTime reads it.
                strValue = strValue.Replace(".", "");
                outData = GetMFGTime(strValue);
            }
            #endregion
            #region /
            else if (strValue.Contains("/") && (strValue.Replace("/", "").Length == 8 || strValue.Replace("/", "").Length == 6 || strValue.Replace("/", "").Length == 4))
            {
                strValue = strValue.Replace("/", "");
                outData = GetMFGTime(strValue);
            }
            #endregion
            #region -
            else if (strValue.Contains("-") && (strValue.Replace("-", "").Length == 8 || strValue.Replace("-", "").Length == 6 || strValue.Replace("-", "").Length == 4))
            {
                strValue = strValue.Replace("-", "");
                outData = GetMFGTime(strValue);
            }
            #endregion
            #region 数字类型  6位 8位或者4位
            else if (strValue.Length == 8 || strValue.Length == 6 || strValue.Length == 4)
            {
                outData = GetMFGTime(strValue);
            }
            #endregion
            else
            {
                throw new Exception(string.Format("[{0}]日期格式解析错误", strValue));
            }
            #endregion
            return outData;
        }

        /// <summary>
        /// The length picks the layout: 8 is yyyyMMdd, 6 is yyMMdd, and 4 is a two-digit year
        /// followed by a week number. Any other length leaves the result at default(DateTime).
        /// </summary>
        private DateTime GetMFGTime(string strValue)
        {
            var lenValue = strValue.Length;
            var outTime = new DateTime();
            try
            {
                switch (lenValue)
                {
                    case 8: //20190502
                        outTime = new DateTime(strValue.SubStringEx(0, 4, true).ToInt(),
                            strValue.SubStringEx(4, 2, true).ToInt(), strValue.SubStringEx(6, 2, true).ToInt());
                        break;
                    case 6://190502
                        {
                            //计算当前世纪数
                            var decadeNumber = (int)(Math.Floor((decimal)DateTime.Today.Year / 100) * 100);
                            // Two-digit years are placed in the current century. decadeNumber is
                            // the current year with its last two digits zeroed, and the parsed
                            // year is added to it.
                            outTime = new DateTime(strValue.SubStringEx(0, 2, true).ToInt() + decadeNumber,
                          strValue.SubStringEx(2, 2, true).ToInt(), strValue.SubStringEx(4, 2, true).ToInt());
                            break;
                        }
                    case 4: //04-19 年份 周
                        {
                            //计算当前世纪数
                            var decadeNumber = (int)(Math.Floor((decimal)DateTime.Today.Year / 100) * 100);
                            var tempYear = strValue.SubStringEx(0, 2, true).ToInt() + decadeNumber;//年份
                            var tempWeek = strValue.Substring(2, 2).ToInt();//周
                            // Turns the year and week number into a day through FirstDayOfWeek.
                            outTime = FirstDayOfWeek(tempYear, tempWeek);
                            break;
                        }
                }
            }
            catch
            {
            }

            // Invalid parts such as month 13 are swallowed by the empty catch. The caller then
            // gets default(DateTime), which is DateTime.MinValue, instead of an error.
            return outTime;
        }

        /// <summary>
        /// Gives the first day of week n, where week 1 is the partial week containing 1 January and
        /// later weeks start on Monday. Starting from 1 January, it adds (n − 1)·7 days minus the
        /// weekday number less one, with Monday 1 through Sunday 7. If 1 January is a Wednesday,
        /// week 2 adds 7 − 2 = 5 days and lands on the following Monday.
        /// </summary>
        public DateTime FirstDayOfWeek(int year, int weeks)
        {
            var tempDate = DateTime.Parse(string.Format("{0}-{1}-{2}", year, "1", "1"));
            var dayInWeek = 0;
            switch (tempDate.DayOfWeek)
            {
                case DayOfWeek.Monday: dayInWeek = 1; break;
                case DayOfWeek.Tuesday: dayInWeek = 2; break;
                case DayOfWeek.Wednesday: dayInWeek = 3; break;
                case DayOfWeek.Thursday: dayInWeek = 4; break;
                case DayOfWeek.Friday: dayInWeek = 5; break;
                case DayOfWeek.Saturday: dayInWeek = 6; break;
                case DayOfWeek.Sunday: dayInWeek = 7; break;
            }
            // Day offset from 1 January before the weekday correction; week 1 gives 0.
            var count = (weeks - 1) * 7;
            if (dayInWeek > 1)
                count -= dayInWeek - 1;
            // Week 1 or lower would give a negative offset, so the result is clamped to 1 January.
            if (count < 0)
                count = 0;
            return tempDate.AddDays(count);
        }
        /// <summary>
        /// 根据计量单位和有效期得到有效期截至日期
        /// </summary>
        /// <param name="dbContext"></param>
        /// <param name="kfDate"></param>
        /// <param name="kfUnit">有效期单位：0天，1月，2年</param>
        /// <param name="kfEriod"></param>
        /// <returns></returns>
        public DateTime? GetExpiryDate(APPServerContext dbContext, DateTime kfDate, int kfUnit, int kfEriod)
        {
            // Works out the expiry day from a production date, a unit code and a period. Unit 0,
            // and any unknown unit, adds the period in days. Units 1 and 2 add months or years,
            // then the FUSEFULDAYS system parameter as extra days. With unit 1, period 6 and
            // FUSEFULDAYS 3, the result is six months plus three days after kfDate.
            if (string.IsNullOrWhiteSpace(kfDate.ToStringEx()))
                return null;
            // Uses this class's PBValue with the single entry 'FUSEFULDAYS, N, ', reads the result
            // back under the key FUSEFULDAYS and converts it to an int. The parameter is read even
            // for unit 0, where it is not added.
            var iNUSEFULDAYS = PBValue(dbContext, $"{"FUSEFULDAYS"}, {"N"}, ")["FUSEFULDAYS"].ToInt(); //临过期判断天数
            switch (kfUnit)
            {
                case 0:
                    // Unit 0 adds only the period in days; FUSEFULDAYS plays no part.
                    return kfDate.AddDays(kfEriod);
                case 1:
                    return kfDate.AddMonths(kfEriod).AddDays(iNUSEFULDAYS);
                case 2:
                    return kfDate.AddYears(kfEriod).AddDays(iNUSEFULDAYS);
            }
            // Unit codes outside 0 to 2 fall back to adding the period in days.
            return kfDate.AddDays(kfEriod);
        }
        #endregion
        #endregion
        #endregion
        #endregion
    }
}

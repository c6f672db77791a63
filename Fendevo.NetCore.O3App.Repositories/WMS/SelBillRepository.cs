/*
 * Loads the active selection-bill header rows and their entry rows with two raw SQL queries, then
 * attaches each header's entries to it by matching FINTERID. The two QuerySelBill overloads run
 * identical SQL and matching logic. One opens and disposes its own APPServerContext built from
 * LoginInfo; the other works on a context the caller supplies. An optional data value narrows both
 * queries to one destination transaction type, compared in upper case. The class is registered as
 * the transient implementation of ISelBillRepository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    [MapTo(typeof(ISelBillRepository), ServiceLifetime.Transient)]
    public partial class SelBillRepository : RepositoryBase<BaseEntity>, ISelBillRepository
    {
        public SelBillRepository(ILogger<BaseEntity> logger)
            : base(logger)
        {

        }


        /// <summary>
        /// 查询选单
        /// </summary>
        /// <returns></returns>
        public async Task<List<BOS_SELBILL>> QuerySelBill(string orgID, string data)
        {

            // The context is built from LoginInfo.DBAias and LoginInfo.UserID and disposed when
            // this block ends, so both queries must be fully awaited inside it.
            using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // Only headers with FSTATUS 40, FISUSE 1 and FDELETED 0 are returned. The
                // SYS_BILLTEMPLATE joins supply display names only; when the source template is
                // missing or has an empty name, FSRCNAME falls back to a fixed literal.
                string sql = @"SELECT 
                         T01.FNAME 
                        ,T01.FNUMBER 
                        ,T01.FSOURCETRANTYPE AS FSRCFORMID
                        ,CASE WHEN ISNULL(T02.FNAME,'')='' THEN '无源单' ELSE T02.FNAME END AS FSRCNAME
                        ,UPPER(FDESTTRANTYPE) AS FTRANTYPE
                        ,T03.FNAME AS FTRANTYPENAME 
                        ,T01.FISCONTROLQTY 
                        ,T01.FISOPENSOURCE 
                        ,T01.FDEFAULT 
                        ,T01.FCHECK 
                        ,T01.FKIND 
                        ,T01.FISWHOLEOUT 
                        ,T01.FISDEFAULTSTOCK 
						,T01.FISCHECKLOT
						,T01.FISCHECKAUX
						,T01.FISCHECKKFDATE
                        ,T01.FCANSYNERP
                        ,T01.FISUSECODERULE
                        ,T01.FCHECKERPSTOCK
                        ,T01.FINTERID 
                        ,T01.FCOMPANYID 
                        ,T01.UID 
                        FROM T_BOS_SELBILL T01
                        LEFT JOIN SYS_BILLTEMPLATE T02 ON T01.FSOURCETRANTYPE = T02.FNUMBER 
                        LEFT JOIN SYS_BILLTEMPLATE T03 ON T01.FDESTTRANTYPE = T03.FNUMBER 
                        WHERE T01.FSTATUS = 40 AND T01.FISUSE=1 AND T01.FDELETED=0";

                // The join back to T_BOS_SELBILL exists only so the same FDESTTRANTYPE filter can
                // be applied to entries. WHERE 1=1 lets that filter start with AND. With no
                // filter, entries of every header come back, including headers the first query
                // excluded.
                string sql2 = @"SELECT 
                        T.FINTERID, 
                        T.FSOURCEID,
                        T.FDESTID,
                        T.FDEFAULT,
                        T02.FNUMBER AS FSOURCENUMBER, 
                        T02.FNAME AS FSOURCENAME,
                        T03.FNUMBER AS FDESTNUMBER, 
                        T03.FNAME AS FDESTNAME
                        FROM T_BOS_SELBILLENTRY T
                        LEFT JOIN T_BOS_SELBILL T01 ON T.FINTERID = T01.FINTERID
                        LEFT JOIN T_BAS_BILLTYPE T02 ON T.FSOURCEID = T02.FINTERID
                        LEFT JOIN T_BAS_BILLTYPE T03 ON T.FDESTID = T03.FINTERID
                       WHERE 1=1 ";

                // When data is null, empty or whitespace, neither the filter nor ORDER BY is
                // appended, so row order is left to the database. With a value, rows with a higher
                // FDEFAULT come first.
                if (!string.IsNullOrWhiteSpace(data))
                {
                    // Each single quote is doubled so the value stays one SQL string literal, e.g.
                    // data "in'x" becomes 'IN''X'.
                    sql += " AND UPPER(T01.FDESTTRANTYPE)='" + data.ToUpper().Replace("'", "''") + "' ORDER BY T01.FDEFAULT DESC";
                    sql2 += " AND UPPER(T01.FDESTTRANTYPE)='" + data.ToUpper().Replace("'", "''") + "' ORDER BY T.FDEFAULT DESC";
                }


                //查询数据集
                List<BOS_SELBILL> retData = await context.Database.SqlQueryAsync<BOS_SELBILL>(sql);
                List<BOS_SELBILLENTRY> retData2 = await context.Database.SqlQueryAsync<BOS_SELBILLENTRY>(sql2);



                // If either list is empty, the headers are returned without matching, and
                // FSELBILLENTRY keeps whatever value the model gave it.
                if (retData != null && retData.Count > 0 && retData2 != null && retData2.Count > 0)
                {

                    retData.ForEach(o =>
                    {
                        // For example, headers 1 and 2 with entries whose FINTERID is 1, 1 and 3:
                        // header 1 gets two entries, header 2 gets a new empty list, and entry 3
                        // is dropped. AddRange appends to the existing list, so it needs a
                        // non-null FSELBILLENTRY.
                        if (retData2.Exists(x => x.FINTERID == o.FINTERID))
                        {
                            o.FSELBILLENTRY.AddRange(retData2.Where(y => y.FINTERID == o.FINTERID));
                        }
                        else
                        {
                            o.FSELBILLENTRY = new List<BOS_SELBILLENTRY>();
                        }
                    });
                }


                // The headers are returned with their entries attached in place; no copy is made.
                return retData;
            }
        }



        /// <summary>
        /// 查询选单
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task<List<BOS_SELBILL>> QuerySelBill(APPServerContext context, string orgID, string data)
        {
            // This runs the same two queries as the overload above but on the caller's context,
            // which is not disposed here, so its lifetime stays with the caller. SQL changes in
            // one overload need to be mirrored in the other.
            string sql = @"SELECT 
                         T01.FNAME 
                        ,T01.FNUMBER 
                        ,T01.FSOURCETRANTYPE AS FSRCFORMID
                        ,CASE WHEN ISNULL(T02.FNAME,'')='' THEN '无源单' ELSE T02.FNAME END AS FSRCNAME
                        ,UPPER(FDESTTRANTYPE) AS FTRANTYPE
                        ,T03.FNAME AS FTRANTYPENAME 
                        ,T01.FISCONTROLQTY 
                        ,T01.FISOPENSOURCE 
                        ,T01.FDEFAULT 
                        ,T01.FCHECK 
                        ,T01.FKIND 
                        ,T01.FISWHOLEOUT 
                        ,T01.FISDEFAULTSTOCK 
						,T01.FISCHECKLOT
						,T01.FISCHECKAUX
						,T01.FISCHECKKFDATE
                        ,T01.FCANSYNERP
                        ,T01.FISUSECODERULE
                        ,T01.FCHECKERPSTOCK
                        ,T01.FINTERID 
                        ,T01.FCOMPANYID 
                        ,T01.UID 
                        FROM T_BOS_SELBILL T01
                        LEFT JOIN SYS_BILLTEMPLATE T02 ON T01.FSOURCETRANTYPE = T02.FNUMBER 
                        LEFT JOIN SYS_BILLTEMPLATE T03 ON T01.FDESTTRANTYPE = T03.FNUMBER 
                        WHERE T01.FSTATUS = 40 AND T01.FISUSE=1 AND T01.FDELETED=0";

            string sql2 = @"SELECT 
                        T.FINTERID, 
                        T.FSOURCEID,
                        T.FDESTID,
                        T.FDEFAULT,
                        T02.FNUMBER AS FSOURCENUMBER, 
                        T02.FNAME AS FSOURCENAME,
                        T03.FNUMBER AS FDESTNUMBER, 
                        T03.FNAME AS FDESTNAME
                        FROM T_BOS_SELBILLENTRY T
                        LEFT JOIN T_BOS_SELBILL T01 ON T.FINTERID = T01.FINTERID
                        LEFT JOIN T_BAS_BILLTYPE T02 ON T.FSOURCEID = T02.FINTERID
                        LEFT JOIN T_BAS_BILLTYPE T03 ON T.FDESTID = T03.FINTERID
                       WHERE 1=1 ";

            // Blank data leaves both queries unfiltered and unordered, as in the other overload.
            if (!string.IsNullOrWhiteSpace(data))
            {
                sql += " AND UPPER(T01.FDESTTRANTYPE)='" + data.ToUpper().Replace("'", "''") + "' ORDER BY T01.FDEFAULT DESC";
                sql2 += " AND UPPER(T01.FDESTTRANTYPE)='" + data.ToUpper().Replace("'", "''") + "' ORDER BY T.FDEFAULT DESC";
            }


            //查询数据集
            List<BOS_SELBILL> retData = await context.Database.SqlQueryAsync<BOS_SELBILL>(sql);
            List<BOS_SELBILLENTRY> retData2 = await context.Database.SqlQueryAsync<BOS_SELBILLENTRY>(sql2);



            // Matching is skipped when either result is empty, leaving FSELBILLENTRY as the model
            // initialised it.
            if (retData != null && retData.Count > 0 && retData2 != null && retData2.Count > 0)
            {

                retData.ForEach(o =>
                {
                    // Headers with matching entries have them appended; headers without any get a
                    // fresh empty list.
                    if (retData2.Exists(x => x.FINTERID == o.FINTERID))
                    {
                        o.FSELBILLENTRY.AddRange(retData2.Where(y => y.FINTERID == o.FINTERID));
                    }
                    else
                    {
                        o.FSELBILLENTRY = new List<BOS_SELBILLENTRY>();
                    }
                });
            }


            return retData;

        }



    }
}

/*
 * Reads and updates personal message rows in SYS_PRESONINFO. Each method opens its own
 * APPServerContext from LoginInfo, builds SQL text by formatting values into quoted literals, and
 * disposes the context when it returns. The two read methods first map the incoming userId to a
 * PA_ID through SYS_LOGINUSER. They then keep only messages from the last 30 days whose receiver,
 * joined through T_HR_EMPINFO, has that PA_ID as its FNUMBER. The update method writes a status
 * and then reads the same rows back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using System.Dynamic;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Newtonsoft.Json;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.Repositories.BaseData
{
    [MapTo(typeof(IPersonalMessageRepository), ServiceLifetime.Transient)]
    public class PersonalMessageRepository : RepositoryBase<SYS_PRESONINFO>, IPersonalMessageRepository
    {
        /// <summary>
        /// 取得我的消息数据
        /// </summary>
        /// <param name="data">包含userId、pageNum、pageCount的JSON数据</param>
        public async Task<GetPersonalMessage> GetAllPersonalMessage(Object data)
        {
            var getData = JsonOperator.JsonDeserialize<dynamic>(data.ToString());
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // Single quotes in userId are doubled before it goes inside the SQL literal; an
            // unknown user stops the call with an exception.
            var dtUser = context.Database.SqlQuery(string.Format("SELECT PA_ID,USER_ID FROM SYS_LOGINUSER WHERE USER_ID='{0}'", Convert.ToString((object)getData.userId).Replace("'", "''")));
            if (dtUser == null || dtUser.Rows.Count == 0)
                throw new Exception("该用户不存在");
            // ROW_NUMBER numbers rows newest first by C_YMD, which gives the paging query below a
            // stable index; only statuses 1, 2 and 3 are listed.
            string sqlAll = @" SELECT 
                         ROW_NUMBER() OVER(ORDER BY T01.C_YMD desc) AS RowNumber,
                         T01.FNUMBER,T01.FNAME,T01.C_YMD,T01.FINFOSTATUS,T01.FCONTENT,T01.FMESSAGETYPE,
                         T03.FNAME AS FRECEIVERNAME 
                         FROM SYS_PRESONINFO T01
                         LEFT JOIN T_HR_EMPINFO T03 ON T01.FRECEIVER = T03.FINTERID 
                         WHERE DATEDIFF(DD,T01.C_YMD,GETDATE())<=30 
                         AND FINFOSTATUS IN ('1','2','3')
                         AND T03.FNUMBER='" + dtUser.Rows[0]["PA_ID"].ToStringEx().Replace("'", "''")+"'";
            GetPersonalMessage retData = new GetPersonalMessage();
            // The full unpaged set is loaded once only so that SumCount holds the total across all
            // pages.
            retData.Data = await context.Database.SqlQueryAsync<PersonalMessage>(sqlAll);
            retData.SumCount = retData.Data.Count;
            int pageNum = TypeExtend.ToInt((object)getData.pageNum);
            int pageCount = TypeExtend.ToInt((object)getData.pageCount);
            // For page pageNum of size pageCount, rows (pageNum-1)*pageCount+1 through
            // pageNum*pageCount are kept; pageNum 2 with pageCount 10 gives rows 11 to 20.
            var sql = string.Format(
                        @"SELECT S.*
                            FROM
                            (
                          {0}
                            ) AS S
                            WHERE S.RowNumber BETWEEN ({1}-1)*{2}+1 AND ({3}*{4})
                            ORDER BY RowNumber", sqlAll, pageNum, pageCount, pageNum, pageCount);
            // Data is replaced by the single page, while SumCount keeps the total from the earlier
            // query.
            retData.Data = await context.Database.SqlQueryAsync<PersonalMessage>(sql);
            return retData;
        }

        /// <summary>
        /// 更新消息状态
        /// </summary>
        public async Task<GetPersonalMessage> UpdatePersonalMessage(UpdatePersonalMeaasge data)
        {
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            GetPersonalMessage retData = new GetPersonalMessage();
            // Quotes in each number are doubled, and the numbers are joined with "','" so the
            // outer quotes close the list; ["A1","B2"] becomes IN ('A1','B2').
            var messageNos = string.Join("','", data.MeaasgeNoList.Select(no => no?.Replace("'", "''")));
            string sql = string.Format("update SYS_PRESONINFO set FINFOSTATUS='{0}' where FNUMBER IN ('{1}')", Convert.ToString(data.Type).Replace("'", "''"), messageNos);
            // The UPDATE runs through SqlQueryAsync, and its result is discarded.
            await context.Database.SqlQueryAsync<PersonalMessage>(sql);
            // The rows are read back by number alone, with no date or status filter, so every
            // updated row is returned.
            sql = "SELECT \r\n                         T01.FNUMBER,T01.FNAME,T01.C_YMD,T01.FINFOSTATUS,T01.FCONTENT,T01.FMESSAGETYPE,\r\n                         T03.FNAME AS FRECEIVERNAME \r\n                         FROM SYS_PRESONINFO T01\r\n                         LEFT JOIN T_HR_EMPINFO T03 ON T01.FRECEIVER = T03.FINTERID \r\n\t\t\t\t\t\t WHERE T01.FNUMBER IN('" + messageNos + "')";
            retData.Data = await context.Database.SqlQueryAsync<PersonalMessage>(sql);
            retData.SumCount = retData.Data.Count;
            return retData;
        }

        /// <summary>
        /// 取出未处理的消息数量
        /// </summary>
        /// <param name="data">包含userId的JSON数据</param>
        /// <returns>JObject</returns>
        public async Task<dynamic> GetCountUnReadPersonalMessage(Object data)
        {
            JObject jo = new JObject();
            var getData = JsonOperator.JsonDeserialize<dynamic>(data.ToString());
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            var dtUser = context.Database.SqlQuery(string.Format("SELECT PA_ID,USER_ID FROM SYS_LOGINUSER WHERE USER_ID='{0}'", Convert.ToString((object)getData.userId).Replace("'", "''")));
            if (dtUser == null || dtUser.Rows.Count == 0)
                throw new Exception("该用户不存在");
            // Only status '2' rows from the last 30 days are counted; COUNT always yields one row,
            // so Rows[0] exists below.
            var dt = context.Database.SqlQuery(" SELECT count(1) SumCount\r\n                         FROM SYS_PRESONINFO T01\r\n                         LEFT JOIN T_HR_EMPINFO T03 ON T01.FRECEIVER = T03.FINTERID \r\n                         WHERE DATEDIFF(DD,T01.C_YMD,GETDATE())<=30\r\n\t\t\t\t\t\t AND FINFOSTATUS='2' AND T03.FNUMBER='" + dtUser.Rows[0]["PA_ID"].ToStringEx().Replace("'", "''")+"'");
            jo.Add("SumCount", dt.Rows[0]["SumCount"].ToInt());
            // The JObject is already complete; Task.Run only wraps it to match the async
            // signature.
            return await Task.Run(() => jo);
        }
    }
}

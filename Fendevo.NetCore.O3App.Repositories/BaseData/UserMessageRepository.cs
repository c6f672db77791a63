/*
 * Reads and marks system messages, news and customer notices for the logged-in user. The message
 * lists and the unread count all extend one shared query, MessageSql, with a read-state condition.
 * A message counts as read once SYS_USERMESSAGEREAD has a row for its id and the user, and
 * UpdateMessageStatus inserts that row. News bulletins use the same read table, keyed by their
 * bill number. All values reach SQL as parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.Repositories.BaseData
{
    /// <summary>
    /// 系统消息、新闻、公告：消息发给 FTOUSER 或所有用户(FISALL)，已读记录在 SYS_USERMESSAGEREAD
    /// </summary>
    [MapTo(typeof(IUserMessageRepository), ServiceLifetime.Transient)]
    public class UserMessageRepository : RepositoryBase<SYS_USERMESSAGE>, IUserMessageRepository
    {
        /// <summary>
        /// The read table is left-joined only on the current user's rows, so FISREAD is 1 when this
        /// user has read the message, whatever others did. The query ends inside its WHERE clause
        /// so callers can append further AND conditions.
        /// </summary>
        private const string MessageSql = @"SELECT ROW_NUMBER() OVER(ORDER BY T01.FDATETIME DESC) AS RowNumber,
                         T01.FINTERID,T01.FTITLE,T01.FINFO,T01.FFROMUSER,T01.FDATETIME,
                         CASE WHEN T02.FINTERID IS NULL THEN 0 ELSE 1 END AS FISREAD
                         FROM SYS_USERMESSAGE T01
                         LEFT JOIN SYS_USERMESSAGEREAD T02 ON T02.FINTERID = T01.FINTERID AND T02.FREADUSER = @USERID
                         WHERE T01.FDELETED = 0 AND (T01.FTOUSER = @USERID OR T01.FISALL = 1) ";

        /// <summary>
        /// 未读消息（分页）
        /// </summary>
        public async Task<List<UserMessages>> GetAllUserMessage(object data)
        {
            return await QueryMessages(data, " AND T02.FINTERID IS NULL ");
        }

        /// <summary>
        /// 已读消息（分页）
        /// </summary>
        public async Task<List<UserMessages>> GetAllUserMessageRead(object data)
        {
            return await QueryMessages(data, " AND T02.FINTERID IS NOT NULL ");
        }

        /// <summary>
        /// 未读消息数量
        /// </summary>
        public async Task<List<GetAllUserMessageUnReadCountDto>> GetAllUserMessageUnReadCount()
        {
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // Counts the same rows the unread list pages through, returned as a single-row list.
            return await context.Database.SqlQueryAsync<GetAllUserMessageUnReadCountDto>(
                "SELECT COUNT(1) AS NUM FROM (" + MessageSql + " AND T02.FINTERID IS NULL ) S",
                context.CreateParameter("@USERID", LoginInfo.UserID));
        }

        /// <summary>
        /// 设为已读，返回该条的已读记录
        /// </summary>
        public async Task<List<UpdateMessageStatus>> UpdateMessageStatus(object data)
        {
            var getData = JsonOperator.JsonDeserialize<dynamic>(data.ToString());
            string interId = Convert.ToString((object)getData.fInterid);
            // A missing or empty fInterid is rejected before any database work.
            if (string.IsNullOrEmpty(interId))
                throw new Exception("消息内码不能为空");
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // The insert runs only when no read row exists for this message and user, so marking
            // an already read message again keeps the first read time.
            var read = context.Database.SqlQuery("SELECT 1 FROM SYS_USERMESSAGEREAD WHERE FINTERID=@FINTERID AND FREADUSER=@USERID",
                context.CreateParameter("@FINTERID", interId), context.CreateParameter("@USERID", LoginInfo.UserID));
            if (read.Rows.Count == 0)
            {
                await context.Database.SqlNonQueryAsync("INSERT INTO SYS_USERMESSAGEREAD (FINTERID,FREADUSER,FDATETIME,FISREAD) VALUES (@FINTERID,@USERID,GETDATE(),1)",
                    context.CreateParameter("@FINTERID", interId), context.CreateParameter("@USERID", LoginInfo.UserID));
            }
            // The row read back is either the existing one or the one just inserted.
            return await context.Database.SqlQueryAsync<UpdateMessageStatus>(
                "SELECT FREADUSER AS FReadUser,FDATETIME AS FDateTime,FISREAD AS FIsRead FROM SYS_USERMESSAGEREAD WHERE FINTERID=@FINTERID AND FREADUSER=@USERID",
                context.CreateParameter("@FINTERID", interId), context.CreateParameter("@USERID", LoginInfo.UserID));
        }

        /// <summary>
        /// 未查看的已确认新闻公告（分页）
        /// </summary>
        public async Task<List<SYS_NEWS>> GetAllNewsBulletinUnRead(object data)
        {
            var getData = JsonOperator.JsonDeserialize<dynamic>(data.ToString());
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // Only news with FSTATUS 40 is listed, and a bulletin is unread while no read row has
            // FINTERID equal to its FBILLNO for this user. Pages are cut from
            // FCHECKDATE-descending row numbers, e.g. page 1 of size 5 covers rows 1 to 5.
            return await context.Database.SqlQueryAsync<SYS_NEWS>(@"SELECT S.* FROM (
                         SELECT ROW_NUMBER() OVER(ORDER BY T01.FCHECKDATE DESC) AS RowNumber,T01.*
                         FROM SYS_NEWS T01
                         WHERE T01.FSTATUS = 40
                         AND NOT EXISTS (SELECT 1 FROM SYS_USERMESSAGEREAD T02 WHERE T02.FINTERID = T01.FBILLNO AND T02.FREADUSER = @USERID)
                         ) S WHERE S.RowNumber BETWEEN (@PAGENUM-1)*@PAGECOUNT+1 AND @PAGENUM*@PAGECOUNT ORDER BY S.RowNumber",
                context.CreateParameter("@USERID", LoginInfo.UserID),
                context.CreateParameter("@PAGENUM", TypeExtend.ToInt((object)getData.pageNum)),
                context.CreateParameter("@PAGECOUNT", TypeExtend.ToInt((object)getData.pageCount)));
        }

        /// <summary>
        /// 客户公告：2 分页，3 按 UID 取一条，其余为全部已确认公告
        /// </summary>
        public async Task<List<EnAnnou>> Notice(GetNotice SData)
        {
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            var parameters = new List<object>();
            // Base query: notices with FSTATUS 40, numbered by check date, newest first.
            string sql = "SELECT ROW_NUMBER() OVER(ORDER BY FCHECKDATE DESC) AS RowNumber,FIMAGE,FNAME,FCONTENT,C_YMD,UID FROM SYS_ENANNOU WHERE FSTATUS = 40 ";
            switch (SData.basicType)
            {
                case "2":
                    // basicType 2 wraps the base query so the page window can filter on RowNumber;
                    // pageIndex 2 with pageSize 10 returns rows 11 to 20.
                    sql = "SELECT S.* FROM (" + sql + ") S WHERE S.RowNumber BETWEEN (@PAGEINDEX-1)*@PAGESIZE+1 AND @PAGEINDEX*@PAGESIZE ORDER BY S.RowNumber";
                    parameters.Add(context.CreateParameter("@PAGEINDEX", SData.pageIndex.ToInt()));
                    parameters.Add(context.CreateParameter("@PAGESIZE", SData.pageSize.ToInt()));
                    break;
                case "3":
                    // basicType 3 narrows to one notice by UID; any other value returns every
                    // notice matched by the base query.
                    sql += " AND UID = @UID ";
                    parameters.Add(context.CreateParameter("@UID", SData.UID));
                    break;
            }
            var dt = context.Database.SqlQuery(sql, parameters.ToArray());
            var retData = new List<EnAnnou>();
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                // The image column becomes Base64 text when it holds bytes and an empty string
                // when it is null or of another type.
                retData.Add(new EnAnnou
                {
                    FImageBase64 = dr["FIMAGE"] is byte[] image ? Convert.ToBase64String(image) : string.Empty,
                    FName = dr["FNAME"].ToStringEx(),
                    FContent = dr["FCONTENT"].ToStringEx(),
                    C_YMD = dr["C_YMD"].ToStringEx(),
                    UID = dr["UID"].ToStringEx()
                });
            }
            // The query above runs synchronously, so the finished list is only wrapped in a
            // completed task.
            return await Task.FromResult(retData);
        }

        private async Task<List<UserMessages>> QueryMessages(object data, string readWhere)
        {
            var getData = JsonOperator.JsonDeserialize<dynamic>(data.ToString());
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // readWhere is added inside the subquery's WHERE, before ROW_NUMBER is evaluated, so
            // numbers count only read or only unread rows and pages have no gaps; pageNum 2 with
            // pageCount 10 yields rows 11 to 20.
            return await context.Database.SqlQueryAsync<UserMessages>(
                "SELECT S.* FROM (" + MessageSql + readWhere + ") S WHERE S.RowNumber BETWEEN (@PAGENUM-1)*@PAGECOUNT+1 AND @PAGENUM*@PAGECOUNT ORDER BY S.RowNumber",
                context.CreateParameter("@USERID", LoginInfo.UserID),
                context.CreateParameter("@PAGENUM", TypeExtend.ToInt((object)getData.pageNum)),
                context.CreateParameter("@PAGECOUNT", TypeExtend.ToInt((object)getData.pageCount)));
        }
    }
}

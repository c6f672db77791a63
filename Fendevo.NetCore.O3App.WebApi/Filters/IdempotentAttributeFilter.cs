/*
 * Refuses documents dated in a closed period and blocks repeated submissions. Per-request state
 * lives in instance fields that the resource stage fills and the action and result stages read.
 * OnResourceExecuting parses TranType and FDate from the rewound body, finds the user's database
 * from the bearer token, checks stock and ledger closing, and holds an IP:TranType lock for the
 * device. OnActionExecuting records the IP:ID key as NOTSTART, or answers a repeat with 102 or the
 * stored data. The result stage marks SUCCESS on a 200 body, then drops the lock and the key.
 */
using System;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.WebApi.Models;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.WebApi.Filters
{
    /// <summary>
    /// 幂等性操作过滤器
    /// </summary>
    public class IdempotentAttributeFilter : IActionFilter, IResultFilter, IResourceFilter
    {
        /// <summary>
        /// Shared across requests, while the fields below belong only to this instance, which
        /// TypeFilterAttribute creates per use.
        /// </summary>
        readonly IMemoryCache _memoryCache;
        /// <summary>
        /// The IP header, a colon and the ID header; for example dev1 and 42 give dev1:42.
        /// </summary>
        private string _idempotentKey;
        /// <summary>
        /// The IP header, a colon and the body's TranType. It stays null when a header is missing,
        /// which OnResultExecuted checks.
        /// </summary>
        private string _idempotentBillTypeKey;
        private string _tranType;
        private string _date;
        /// <summary>
        /// Set in OnActionExecuting when both idempotency headers exist; the result filters use the
        /// cache only when it is true.
        /// </summary>
        private bool _doCheck;
        private const string IdempotentIpKeyHeaderName = "IdempotencyKey_IP";
        private const string IdempotentIdKeyHeaderName = "IdempotencyKey_ID";

        public IdempotentAttributeFilter(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        /// <summary>
        /// Result执行后的事件
        /// </summary>
        /// <param name="context"></param>
        public void OnResultExecuted(ResultExecutedContext context)
        {
           
            // Both conditions hold only when the headers were present, and the lock is released
            // after the response whatever its status.
            if (!_idempotentBillTypeKey.IsNullOrEmpty() && _doCheck)
            {
                //移除单据类型幂等操作
                if (_memoryCache.TryGetValue(_idempotentBillTypeKey, out string temp))
                {
                    _memoryCache.Remove(_idempotentBillTypeKey);
                }
            }
            if(_doCheck && _memoryCache.TryGetValue(_idempotentKey, out IdempotentCacheData idempotentData))
            {
                // Takes the value of a JsonResult, or failing that of an ObjectResult, and
                // round-trips it through JSON into BaseResponse<object>; any other result type
                // gives null.
                var response = JsonConvert.DeserializeObject<BaseResponse<object>>(JsonConvert.SerializeObject((context.Result as JsonResult)?.Value ?? (context.Result as ObjectResult)?.Value));
                // OnResultExecuting has just set SUCCESS for a 200 body, so the key is dropped
                // right after its response, and a later request with it runs afresh.
                if (idempotentData.ProcessStatus == (int)ProcessStatusState.SUCCESS)
                {
                    //如果处理成功，则把该幂等值删除
                    _memoryCache.Remove(_idempotentKey);
                    return;
                }
                // A NOTSTART entry whose body is not 200 is removed so the same key can be
                // retried.
                if (idempotentData.ProcessStatus == (int)ProcessStatusState.NOTSTART && response.StatusCode != StatusCodes.Status200OK)
                {
                    _memoryCache.Remove(_idempotentKey);
                }
                
            }
        }

        /// <summary>
        /// Result执行前的事件
        /// </summary>
        /// <param name="context"></param>
        public void OnResultExecuting(ResultExecutingContext context)
        {
            // Runs before the response is written; a NOTSTART entry with a 200 body becomes
            // SUCCESS and keeps that body.
            if (_doCheck && _memoryCache.TryGetValue(_idempotentKey, out IdempotentCacheData idempotentData))
            {
                var response = JsonConvert.DeserializeObject<BaseResponse<object>>(JsonConvert.SerializeObject((context.Result as JsonResult)?.Value ?? (context.Result as ObjectResult)?.Value));
                if (idempotentData.ProcessStatus == (int)ProcessStatusState.NOTSTART && response.StatusCode == StatusCodes.Status200OK)
                {
                    // Changes the cached object itself; IMemoryCache holds the reference, so no
                    // Set call is needed.
                    idempotentData.ProcessStatus = (int)ProcessStatusState.SUCCESS;
                    idempotentData.Result = response;
                }
            }
        }

        /// <summary>
        /// Action执行后的事件
        /// </summary>
        /// <param name="context"></param>
        public void OnActionExecuted(ActionExecutedContext context)
        {
           
        }

        /// <summary>
        /// Action执行前动作
        /// </summary>
        /// <param name="context"></param>
        public void OnActionExecuting(ActionExecutingContext context)
        {
            // Without both headers, _doCheck stays false and the action runs untracked.
            if (context.HttpContext.Request.Headers.TryGetValue(IdempotentIpKeyHeaderName, out StringValues headerIp) &&
                context.HttpContext.Request.Headers.TryGetValue(IdempotentIdKeyHeaderName, out StringValues headerId))
            {
                _doCheck = true;
                // Converting StringValues to string joins repeated values with commas, so a
                // repeated header still yields one key.
                var headerIpValue = (string)headerIp;
                var headerIdValue = (string)headerId;
                _idempotentKey = headerIpValue + ":" + headerIdValue;
                //创建一个幂等数据处理
                if (!_memoryCache.TryGetValue(_idempotentKey, out IdempotentCacheData idempotentData))
                {
                    // New key: record NOTSTART with a one-hour sliding expiration, and let the
                    // action run.
                    idempotentData = new IdempotentCacheData
                    {
                        IdempotentKey = _idempotentKey,
                        ProcessStatus = (int)ProcessStatusState.NOTSTART,
                        Result = null
                    };

                    var options = new MemoryCacheEntryOptions()
                        .SetSlidingExpiration(TimeSpan.FromHours(1));

                    //把数据存入缓存中，保存指定时间内为同一订单的创建
                    _memoryCache.Set(_idempotentKey, idempotentData, options);

                }
                else
                {
                    // A key still at NOTSTART means an earlier request with it has not finished,
                    // so reply 102 Processing and skip the action.
                    if (idempotentData.ProcessStatus == (int)ProcessStatusState.NOTSTART)
                    {
                        context.Result = new ObjectResult(new BaseResponse<object>()
                        {
                            Success = false,
                            StatusCode = StatusCodes.Status102Processing,
                            Message = "提交失败！操作执行中，请勿重复提交！",
                            Data = "提交失败！操作执行中，请勿重复提交！"
                        });
                        return;
                    }
                    // A key already at SUCCESS returns the stored Data with 200 instead of running
                    // the action. Result is the BaseResponse<object> saved in OnResultExecuting.
                    if (idempotentData.ProcessStatus == (int)ProcessStatusState.SUCCESS)
                    {
                        //执行成功则不再继续往下走了，直接返回之前的结果
                        context.Result = new ObjectResult(new BaseResponse<object>()
                        {
                            Success = true,
                            StatusCode = StatusCodes.Status200OK,
                            Message = "执行成功！",
                            Data = (idempotentData.Result as BaseResponse<object>).Data
                        });
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Resource执行后的事件
        /// </summary>
        /// <param name="context"></param>
        public void OnResourceExecuted(ResourceExecutedContext context)
        {

           

        }

        /// <summary>
        /// Resource执行前的事件
        /// </summary>
        /// <param name="context"></param>
        public void OnResourceExecuting(ResourceExecutingContext context)
        {
            // Resource filters run before model binding. Buffering, plus setting Position to 0
            // before and after the read, lets binding read the same body again.
            context.HttpContext.Request.EnableBuffering();
            context.HttpContext.Request.Body.Position = 0;
            StreamReader reader = new StreamReader(context.HttpContext.Request.Body);

            string body = reader.ReadToEnd();
            context.HttpContext.Request.Body.Position = 0;
            // 判断关账
            var param = JsonConvert.DeserializeObject<InputBarCode<object>>(body);
            // A null from an empty body leaves _tranType and _date unset.
            if(param != null) {
                _tranType = param.TranType;
                _date = param.FDate;
            }
            if (_date.IsNullOrEmpty()) {
                // No FDate means today, in yyyy/MM/dd, so the closing checks below always parse a
                // date.
                _date = DateTime.Now.ToString("yyyy/MM/dd");
            }
            // Skips the 7 characters of "Bearer " to get the encoded token.
            string jwtEncodedString = context.HttpContext.Request.Headers["Authorization"].ToStringEx().Substring(7);
            string username = "";
            // 根据当前登录用户的数据库进行判断
            JwtSecurityToken token = new JwtSecurityTokenHandler().ReadJwtToken(jwtEncodedString);
            // The name claim gives the user passed to APPServerContext.
            username = token
                    .Claims
                    .First(c => c.Type ==
                        "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name").Value;
            // The userdata claim holds JSON, and its DBaias value names the database the context
            // opens.
            var userdata = JsonConvert.DeserializeObject<dynamic>(token
                   .Claims
                   .First(c => c.Type ==
                       "http://schemas.microsoft.com/ws/2008/06/identity/claims/userdata").Value);
            // The using declaration disposes db when the method exits, including through the early
            // returns.
            string FAccID = userdata.DBaias;
            using APPServerContext db = new APPServerContext(FAccID, username);

            // Only row 0's FDATE is used as the stock close date.
            DataTable dtclose = db.Database.SqlQuery(@"SELECT T01.FDATE 
                  FROM T_STK_CLOSEACCOUNTENTRY T01 
                  LEFT JOIN T_STK_CLOSEACCOUNT T02 ON T01.FINTERID = T02.FINTERID 
                  WHERE UPPER(T02.FBILLNO)='STK_CLOSEACCOUNT' AND T01.FBILLTYPE='A'");
            if (dtclose != null && dtclose.Rows.Count > 0) {
                // Both dates become yyyyMMdd integers, so a document date on or before the close
                // date is refused with 403; neither the lock nor the action runs.
                if (Convert.ToDateTime(_date).ToString("yyyyMMdd").ToInt() <= Convert.ToDateTime(dtclose.Rows[0]["FDATE"]).ToString("yyyyMMdd").ToInt()) {
                    context.Result = new ObjectResult(new BaseResponse<object>() {
                        Success = false,
                        StatusCode = StatusCodes.Status403Forbidden,
                        Message = "现已关账，当前单据提交失败！",
                        Data = "现已关账，当前单据提交失败！"
                    });
                    return;
                }
            }


            // Newest year and period come first, so row 0 is the latest ledger close.
            DataTable dt = db.Database.SqlQuery(@"SELECT FYEAR,FPERIOD FROM T_GL_CLOSEACCOUNT ORDER BY FYEAR DESC,FPERIOD DESC");
            if (dt != null && dt.Rows.Count > 0) {
                // A document year before FYEAR is closed outright, and a later year always passes.
                int FYEAR = dt.Rows[0]["FYEAR"].ToInt32();
                int FPERIOD = dt.Rows[0]["FPERIOD"].ToInt32();
                // 关账时间判断
                if (Convert.ToDateTime(_date).Year < FYEAR)
                {
                    context.Result = new ObjectResult(new BaseResponse<object>()
                    {
                        Success = false,
                        StatusCode = StatusCodes.Status403Forbidden,
                        Message = "已月结，当前单据提交失败！",
                        Data = "已月结，当前单据提交失败！"
                    });
                    return;
                }
                // In the same year FPERIOD is compared with the calendar month; for example,
                // FPERIOD 6 refuses months 1 to 6 and passes month 7.
                if (Convert.ToDateTime(_date).Year == FYEAR)
                {
                    if (Convert.ToDateTime(_date).Month <= FPERIOD)
                    {
                        context.Result = new ObjectResult(new BaseResponse<object>()
                        {
                            Success = false,
                            StatusCode = StatusCodes.Status403Forbidden,
                            Message = "已月结，当前单据提交失败！",
                            Data = "已月结，当前单据提交失败！"
                        });
                        return;
                    }
                }
            }
            // The lock needs both headers, the same condition under which OnActionExecuting tracks
            // the key, but only the IP part forms it.
            if (context.HttpContext.Request.Headers.TryGetValue(IdempotentIpKeyHeaderName, out StringValues headerIp) &&
                context.HttpContext.Request.Headers.TryGetValue(IdempotentIdKeyHeaderName, out StringValues headerId))
            {

                var headerIpValue = (string)headerIp;
                _idempotentBillTypeKey = headerIpValue + ":" + _tranType;
                // A lock still held for this device and TranType refuses the request with 102.
                // Result filters do not run after a resource short-circuit, so the existing lock
                // stays with its owner.
                if (_memoryCache.TryGetValue(_idempotentBillTypeKey, out string temp))
                {
                    context.Result = new ObjectResult(new BaseResponse<object>()
                    {
                        Success = false,
                        StatusCode = StatusCodes.Status102Processing,
                        Message = "提交失败！当前设备有未处理完成的当前单据，请勿重复提交！",
                        Data = "提交失败！当前设备有未处理完成的当前单据，请勿重复提交！"
                    });
                }
                else
                {
                    // Stored without expiration; OnResultExecuted removes it once the response is
                    // done.
                    _memoryCache.Set(_idempotentBillTypeKey, _idempotentBillTypeKey);
                }
            }
        }


    }
}

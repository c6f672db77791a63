/*
 * Guards a document submission in two stages that share this instance's fields during one request.
 * OnResourceExecuting reads TranType and FDate from the rewound JSON body and reads the user and
 * database from the bearer token. It rejects dates inside a closed stock or ledger period with
 * 403, then takes a per-device lock keyed IP:TranType. OnActionExecuting tracks the IP:ID key in
 * IMemoryCache, with status 1 while running and 2 when done, and answers repeats with 102 or the
 * stored data. OnResultExecuting marks status 2 on a 200 JSON result, and OnResultExecuted
 * releases the lock and clears the key.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
namespace Fendevo.NetCore.O3App.WebApi.Filters
{
    /// <summary>
    /// 接口幂等性处理
    /// </summary>
    public class IdempotentAttributeFilter : IActionFilter, IResultFilter, IResourceFilter
    {
        /// <summary>
        /// The IdempotencyKey_IP header, a colon and the IdempotencyKey_ID header; for example dev1
        /// and 42 give dev1:42. It is read only when _doCheck is true.
        /// </summary>
        private string _idempotentKey;
        /// <summary>
        /// The IP header, a colon and the body's TranType. It is set in OnResourceExecuting only
        /// when both headers are present, which is why OnResultExecuted checks it for empty first.
        /// </summary>
        private string _idempotentBillTypeKey;
        private readonly IMemoryCache _memoryCache;
        /// <summary>
        /// True only after OnActionExecuting found both headers; while it is false the result
        /// filters leave the cache alone.
        /// </summary>
        private bool _doCheck = false;

        /// <summary>
        /// Both are filled from the body in OnResourceExecuting, and _date falls back to today when
        /// the body has none.
        /// </summary>
        private string _tranType;
        private string _date;

        //签名辨别标识
        private const string IdempotentIpKeyHeaderName = "IdempotencyKey_IP";

        //签名辨别标识
        private const string IdempotentIdKeyHeaderName = "IdempotencyKey_ID";

        /// <summary>
        /// The cache outlives this per-request instance, and every request sees its entries.
        /// </summary>
        public IdempotentAttributeFilter(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        /// <summary>
        /// 缓存
        /// </summary>
        /// <param name="context"></param>
        public void OnResultExecuted(ResultExecutedContext context)
        {
            // Releases the device's bill-type lock taken in OnResourceExecuting once the response
            // is written, whatever the outcome, so the device's next document of that type can go
            // through.
            if (!_idempotentBillTypeKey.IsNullOrEmpty() && _doCheck == true && _memoryCache.TryGetValue(_idempotentBillTypeKey, out string tmp))
            {
                _memoryCache.Remove(_idempotentBillTypeKey);//删除标识
            }

            //记录缓存IdempotentCacheData.IdempotentKey:IdempotentIpKeyHeaderName:IdempotentIdKeyHeaderName
            //幂等性处理：判断是否已经存在(减少反序列化次数提高性能)
            if (_doCheck == true && _memoryCache.TryGetValue(_idempotentKey, out IdempotentCacheData cacheData))
            {
                // Only a JsonResult yields a value here. For any other result the value is null,
                // round-trips to a null __result, and leaves a status-1 entry in place; an example
                // is the 102 reply to a repeat.
                var result = (context.Result) as JsonResult;
                var __result = JsonConvert.DeserializeObject<BaseResponse<object>>(JsonConvert.SerializeObject(result?.Value));
                // OnResultExecuting has just set status 2, so a completed key is dropped right
                // after its response, and a later request with that key runs again.
                if (cacheData.ProcessStatus == 2)//处理完移除
                {
                    _memoryCache.Remove(_idempotentKey);//删除标识
                }
                else if (cacheData.ProcessStatus == 1)//处理失败才移除
                {
                    // A status-1 entry with a non-200 body is removed so the client can retry with
                    // the same key.
                    if (__result != null && __result.StatusCode != 200)
                    {
                        _memoryCache.Remove(_idempotentKey);//删除标识
                    }
                }
            }
        }
        /// <summary>
        /// 缓存
        /// </summary>
        /// <param name="context"></param>
        public void OnResultExecuting(ResultExecutingContext context)
        {
            //幂等性处理：判断是否已经存在(减少反序列化次数提高性能)
            if (_doCheck == true && _memoryCache.TryGetValue(_idempotentKey, out IdempotentCacheData cacheData))
            {
                // Runs before the response is written, and marks the entry done only when the
                // action returned JSON whose StatusCode is 200.
                var result = (context.Result) as JsonResult;
                var _result = JsonConvert.DeserializeObject<BaseResponse<object>>(JsonConvert.SerializeObject(result?.Value));
                if (_result != null && cacheData.ProcessStatus == 1)//处理中才处理
                {
                    if (_result.StatusCode == 200)//完成处理缓存
                    {
                        // Changes the cached object itself; IMemoryCache holds the reference, so
                        // no Set call is needed and the expiration is unchanged.
                        cacheData.ProcessStatus = 2;//完成处理
                        cacheData.Result = _result;
                    }
                }
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        /// <summary>
        /// 判断拦截（方法执行前验证）
        /// </summary>
        /// <param name="context"></param>
        public void OnActionExecuting(ActionExecutingContext context)
        {
            // Both headers must be present; otherwise _doCheck stays false and the request runs
            // without idempotency tracking.
            if (context.HttpContext.Request.Headers.TryGetValue(IdempotentIpKeyHeaderName, out StringValues idempotentIP) && context.HttpContext.Request.Headers.TryGetValue(IdempotentIdKeyHeaderName, out StringValues idempotentId))
            {
                _doCheck = true;
                _idempotentKey = idempotentIP + ":" + idempotentId;
                //幂等性处理：判断是否已经存在
                IdempotentCacheData cacheData;
                // First sight of the key stores status 1 with a one-hour sliding expiration, so
                // the entry lives while it is touched at least hourly, and the action runs.
                if (!_memoryCache.TryGetValue(_idempotentKey, out cacheData))
                {
                    cacheData = new IdempotentCacheData
                    {
                        IdempotentKey = _idempotentKey,
                        ProcessStatus = 1,//正在处理中
                        Result = null
                    };
                    //限制重复提交1小时
                    MemoryCacheEntryOptions option = new MemoryCacheEntryOptions().SetSlidingExpiration(TimeSpan.FromHours(1));
                    _memoryCache.Set(_idempotentKey, cacheData, option);
                }
                else if (cacheData.ProcessStatus == 1)//正在处理中
                {
                    // Same key while still at status 1: short-circuit with StatusCode 102 in the
                    // body, and the action does not run.
                    context.Result = new ObjectResult(new BaseResponse<object>()
                    {
                        Success = false,
                        StatusCode = 102,
                        Message = "提交失败！操作执行中，请勿重复提交！",
                        Data = "提交失败！操作执行中，请勿重复提交！"
                    });
                }
                else if (cacheData.ProcessStatus == 2)//已经处理完成
                {
                    // Same key already completed: return the stored Data without running the
                    // action again. Result was saved as a BaseResponse<object> by
                    // OnResultExecuting.
                    context.Result = new ObjectResult(new BaseResponse<object>()
                    {
                        Success = true,
                        StatusCode = 200,
                        Message = "执行成功！",
                        Data = (cacheData.Result as BaseResponse<object>).Data
                    });
                }
            }
        }

        public void OnResourceExecuted(ResourceExecutedContext context)
        {
        }

        /// <summary>
        /// Resource filters run before model binding, so this reads the raw body and can refuse the
        /// request before any action filter runs.
        /// </summary>
        public void OnResourceExecuting(ResourceExecutingContext context)
        {
            context.HttpContext.Request.EnableBuffering();//启用倒带功能，就可以让 Request.Body 可以再次读取
            context.HttpContext.Request.Body.Position = 0;
            var stream = new StreamReader(context.HttpContext.Request.Body);
            // The body is read fully and Position is reset to 0 so model binding later reads it
            // from the start. EnableBuffering is what makes the stream rewindable.
            var body = stream.ReadToEnd();
            context.HttpContext.Request.Body.Position = 0;

            // An empty body deserializes to null, leaving _tranType and _date unset.
            InputBarCode<object> model = JsonConvert.DeserializeObject<InputBarCode<object>>(body);
            if (model != null)
            {

                _tranType = model.TranType;
                _date = model.FDate;
            }
            if (_date.IsNullOrEmpty())
            {
                // Uses today's date in yyyy/MM/dd when the body has no FDate, so the period checks
                // always have a date to parse.
                _date = DateTime.Now.ToString("yyyy/MM/dd");
            }

            // Drops the 7-character "Bearer " prefix of the Authorization header to get the
            // encoded token.
            string _authToken = context.HttpContext.Request.Headers["Authorization"].ToStringEx().Substring("Bearer ".Length);

            // 解析IdserverSTSJWT字符串
            var handler = new JwtSecurityTokenHandler();
            // ReadJwtToken parses the token into claims. The name claim gives the user, and the
            // userdata claim holds JSON whose DBaias picks the database for APPServerContext.
            var token = handler.ReadJwtToken(_authToken);//token就是那个加密过的字符串
            var _username = token.Claims.First(c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name").Value;
            dynamic userdata = JsonConvert.DeserializeObject<object>(token.Claims.First(c => c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/userdata").Value);
            string AccountPoolDBName = userdata.DBaias;
            var _session = new APPServerContext(AccountPoolDBName, _username);

            // The finally disposes the context on every path, including the early 403 returns.
            try
            {
                //判断是否关账
                var closeaccount = _session.Database.SqlQuery("SELECT T01.FDATE \r\n                  FROM T_STK_CLOSEACCOUNTENTRY T01 \r\n                  LEFT JOIN T_STK_CLOSEACCOUNT T02 ON T01.FINTERID = T02.FINTERID \r\n                  WHERE UPPER(T02.FBILLNO)='STK_CLOSEACCOUNT' AND T01.FBILLTYPE='A'");
                if (closeaccount != null && closeaccount.Rows.Count > 0)
                {
                    // Both dates become yyyyMMdd integers, so any document date on or before the
                    // close date is refused with 403 and nothing further runs.
                    if (Convert.ToDateTime(_date).ToString("yyyyMMdd").ToInt() <= Convert.ToDateTime(closeaccount.Rows[0]["FDATE"]).ToString("yyyyMMdd").ToInt())
                    {
                        context.Result = new ObjectResult(new BaseResponse<object>()
                        {
                            Success = false,
                            StatusCode = 403,
                            Message = "现已关账，当前单据提交失败！",
                            Data = "现已关账，当前单据提交失败！"
                        });
                        return;
                    }
                }
                //判断是否月结
                var closeaccount2 = _session.Database.SqlQuery("SELECT FYEAR,FPERIOD FROM T_GL_CLOSEACCOUNT ORDER BY FYEAR DESC,FPERIOD DESC");
                if (closeaccount2 != null && closeaccount2.Rows.Count > 0)
                {
                    int _FYEAR = closeaccount2.Rows[0]["FYEAR"].ToInt32();
                    int _FPERIOD = closeaccount2.Rows[0]["FPERIOD"].ToInt32();
                    // An earlier year is closed, and so is the same year with a month not after
                    // FPERIOD. For example, with FYEAR Y and FPERIOD 6, months 1 to 6 of Y are
                    // refused and month 7 passes.
                    if (Convert.ToDateTime(_date).Year < _FYEAR)
                    {
                        context.Result = new ObjectResult(new BaseResponse<object>()
                        {
                            Success = false,
                            StatusCode = 403,
                            Message = "已月结，当前单据提交失败！",
                            Data = "已月结，当前单据提交失败！"
                        });
                        return;
                    }
                    else if (Convert.ToDateTime(_date).Year == _FYEAR)
                    {
                        if (Convert.ToDateTime(_date).Month <= _FPERIOD)
                        {
                            context.Result = new ObjectResult(new BaseResponse<object>()
                            {
                                Success = false,
                                StatusCode = 403,
                                Message = "已月结，当前单据提交失败！",
                                Data = "已月结，当前单据提交失败！"
                            });
                            return;
                        }
                    }
                }
                // The lock needs both headers, the same condition under which OnActionExecuting
                // tracks the key, but only the IP part forms it. One device can hold one
                // unfinished document per TranType.
                if (context.HttpContext.Request.Headers.TryGetValue(IdempotentIpKeyHeaderName, out StringValues idempotentIP) && context.HttpContext.Request.Headers.TryGetValue(IdempotentIdKeyHeaderName, out StringValues idempotentId))
                {
                    _idempotentBillTypeKey = idempotentIP + ":" + _tranType;
                    if (_memoryCache.TryGetValue(_idempotentBillTypeKey, out string tmp))
                    {
                        // An earlier request from this device still holds the lock, so this one is
                        // refused with 102.
                        context.Result = new ObjectResult(new BaseResponse<object>()
                        {
                            Success = false,
                            StatusCode = 102,
                            Message = "提交失败！当前设备有未处理完成的当前单据，请勿重复提交！",
                            Data = "提交失败！当前设备有未处理完成的当前单据，请勿重复提交！"
                        });
                    }
                    else//未处理完成
                    {
                        // Stored without expiration; OnResultExecuted removes it after the
                        // response.
                        _memoryCache.Set(_idempotentBillTypeKey, _idempotentBillTypeKey);
                    }
                }
            }
            finally
            {
                _session?.Dispose();
            }
        }
    }
}

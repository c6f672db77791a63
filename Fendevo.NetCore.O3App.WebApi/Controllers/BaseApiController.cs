/*
 * Gives every API controller built on it a cached login read from the bearer token, logging
 * wrappers for actions, and generators of sequential bill, batch and barcode codes. The wrappers
 * time a delegate and log it; TryProcess turns failures into a BaseResponse, while LogWrapper
 * rethrows after logging. Each generator reads ordered rule rows for a program key and builds a
 * counter key from some segments and the code from others. It resumes the counter stored under
 * that key and probes the target table, using GetWhereSql for extra filters, until the code is
 * unused. It then saves the counter.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using StatusCodes = Microsoft.AspNetCore.Http.StatusCodes;
using Fendevo.Data;
using Fendevo.Data.Model;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
namespace Fendevo.NetCore.O3App.WebApi.Controllers
{
    /// <summary>
    /// XServer通用Api控制器
    /// </summary>
    public abstract class BaseApiController<TController> : Controller
      where TController : BaseApiController<TController>
    {

        /// <summary>
        /// Backing field for LoginInfo. It stays null until the first read and is then reused for
        /// the rest of this controller instance, so the token is parsed at most once per instance
        /// unless parsing yields null.
        /// </summary>
        private LoginRequest _loginInfo;

        // one lock for every controller type: the number is read and saved under it
        private static readonly object _billNoLock = typeof(sysListCodeNO);

        /// <summary>
        /// Holds the ILogger&lt;TController&gt; given to the constructor, so entries are
        /// categorized under the concrete derived controller rather than this generic base.
        /// </summary>
        protected ILogger Logger { get; }

        /// <summary>
        /// 映射器
        /// </summary>
        public IMapper Mapper { get; }
        /// <summary>
        /// The self-referencing TController constraint lets the base ask for a logger typed to the
        /// derived controller without the derived class passing its own type anywhere else.
        /// </summary>
        public BaseApiController(IMapper mapper, ILogger<TController> logger)
        {
            // A null mapper fails construction at once with ArgumentNullException, so no action
            // can run without one.
            this.Mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            // The logger goes through ArgumentNotNull before it is stored; every wrapper below
            // calls Logger without a null check.
            this.Logger = logger.ArgumentNotNull(nameof(logger));
        }

        /// <summary>
        /// The code generators read DBAias and UserID from this property to open their database
        /// context and stamp new counter rows. It can only be resolved while a request with an
        /// Authorization header is being handled.
        /// </summary>
        public LoginRequest LoginInfo
        {
            get
            {
                // The header is parsed only on the first read. A null result from the token
                // service leaves the field null, so the next read parses the header again.
                if (_loginInfo == null)
                {
                    // Substring(7) skips the first seven characters, the length of a "Bearer "
                    // prefix, and passes the rest to the token service. A header value shorter
                    // than seven characters makes Substring throw ArgumentOutOfRangeException.
                    var strToken = TypeExtend.ToStringEx(Request.Headers["Authorization"]).Substring(7);
                    // The parsed login is kept for later reads on this instance, so a token change
                    // within the same request is not seen.
                    _loginInfo = TokenAuthenticationService.GetLoinInfo(strToken);
                }
                return _loginInfo;
            }
        }

        #region 响应模型包装逻辑
        /// <summary>
        /// 带有日志的请求执行逻辑（带出参）
        /// </summary>
        /// <param name="coreProcess"></param>
        /// <param name="input"></param>
        /// <param name="requestId"></param>
        /// <param name="callerName"></param>
        /// <returns></returns>
        protected async Task<BaseResponse<TOut>> TryProcess<TIn, TOut>(Func<TIn, Task<TOut>> coreProcess, TIn input, string requestId = "", [CallerMemberName] string callerName = "")
        {
            // A null input returns a failed response at once: coreProcess is not called, nothing
            // is logged and StatusCode is not set. For a value-type TIn this test is always false.
            if (input == null)
            {
                return new BaseResponse<TOut>
                {
                    Success = false,
                    Message = "参数不能为空"
                };
            }
            Dictionary<string, object> extraInfo = new Dictionary<string, object>();

            Stopwatch stopWatch = new Stopwatch();
            var response = new BaseResponse<TOut>();
            // Only this overload writes a start entry, so a call handled here gives two log
            // entries: this one and the completion or failure entry written by one of the branches
            // below.
            Logger.Info("RequestStart：接收到请求信息开始！", requestId, "", callerName);
            try
            {
                stopWatch.Restart();
                // Data is set only from the awaited result. Exceptions thrown before the first
                // await and faults of the returned task both reach the catch blocks below, so
                // failures of coreProcess come back as a response object.
                response.Data = await coreProcess.Invoke(input);
                // Success, message and 200 are set only after the await completes, so a response
                // never reports success for work that threw.
                response.Success = true;
                response.Message = "执行成功";
                response.StatusCode = StatusCodes.Status200OK;
                stopWatch.Stop();

                // The completion entry uses the extraInfo dictionary together with requestId and
                // callerName as its context.
                Logger.Info(extraInfo, requestId, "", callerName);
            }
            catch (O3AppException e)
            {
                // Domain exceptions pass their own message and status code to the client and are
                // logged as warnings. This catch must stay ahead of the general Exception catch,
                // or that catch would take them and answer 500.
                response.Success = false;
                response.Message = e.Message;
                response.StatusCode = e.StatusCode;
                // Additional, when present, is returned as Data so the client also receives the
                // payload attached to the failure. The cast runs inside this catch, so Additional
                // must be a TOut or null; otherwise the InvalidCastException leaves the method
                // instead of becoming a response.
                response.Data = e.Additional != null ? (TOut)e.Additional : default;
                stopWatch.Stop();
                Logger.Warn(e, extraInfo, requestId, "", callerName);
            }
            catch (AggregateException e)
            {
                response.Success = false;
                // Flatten unwraps nested AggregateExceptions so every leaf message is kept. Inner
                // messages "A" and "B" reach the client as "A;B" with status 500.
                response.Message = string.Join(';', e.Flatten().InnerExceptions.Select(ie => ie.Message));
                response.StatusCode = StatusCodes.Status500InternalServerError;
                stopWatch.Stop();
                Logger.Error(e, extraInfo, requestId, "", callerName);
            }
            catch (Exception e)
            {
                // Any other exception becomes a 500 response carrying the exception's own message.
                // No data is returned, so Data keeps its default.
                response.Success = false;
                response.Message = e.Message;
                response.StatusCode = StatusCodes.Status500InternalServerError;
                stopWatch.Stop();
                Logger.Error(e, extraInfo, requestId, "", callerName);
            }
            // Every handled path reaches here with Success, Message and StatusCode filled in. The
            // caller inspects Success rather than catching exceptions.
            return response;
        }


        /// <summary>
        /// 带有响应模型封装的请求执行逻辑（无出参）
        /// </summary>
        /// <param name="coreProcess"></param>
        /// <param name="input"></param>
        /// <param name="requestId"></param>
        /// <param name="callerName"></param>
        /// <returns></returns>
        protected async Task<BaseResponse> TryProcess<TIn>(Func<TIn, Task> coreProcess, TIn input, string requestId = "", [CallerMemberName] string callerName = "")
        {
            // This overload applies the same null guard, using the non-generic BaseResponse:
            // coreProcess is skipped and no log entry is written.
            if (input == null)
            {
                return new BaseResponse
                {
                    Success = false,
                    Message = "参数不能是空",

                };
            }
            Dictionary<string, object> extraInfo = new Dictionary<string, object>();
            // Request is stored before anything runs, so every entry this method logs, success or
            // failure, carries the input that caused it.
            extraInfo.Add("Request", input);

            Stopwatch stopWatch = new Stopwatch();
            var response = new BaseResponse();
            try
            {
                stopWatch.Restart();
                // Only completion or failure of the task matters here; there is no result, so the
                // response never carries data.
                await coreProcess.Invoke(input);
                response.Success = true;
                response.Message = "执行成功";
                response.StatusCode = StatusCodes.Status200OK;
                stopWatch.Stop();
                // Elapsed is stored as whole milliseconds in text form. Response is the very
                // object returned to the caller, so the log shows exactly what the client
                // receives.
                extraInfo.Add("Elapsed", stopWatch.ElapsedMilliseconds.ToString());
                extraInfo.Add("Response", response);
                Logger.Info(extraInfo, requestId, "", callerName);
            }
            catch (O3AppException e)
            {
                response.Success = false;
                response.Message = e.Message;
                // The domain exception's status code is passed through unchanged, unlike the other
                // catches, which always answer 500.
                response.StatusCode = e.StatusCode;
                stopWatch.Stop();
                extraInfo.Add("Elapsed", stopWatch.ElapsedMilliseconds.ToString());
                extraInfo.Add("Response", response);
                Logger.Warn(e, extraInfo, requestId, "", callerName);
            }
            catch (AggregateException e)
            {
                response.Success = false;
                // Nested aggregate exceptions are flattened and their messages joined with ';', as
                // in the typed overload.
                response.Message = string.Join(';', e.Flatten().InnerExceptions.Select(ie => ie.Message));
                response.StatusCode = StatusCodes.Status500InternalServerError;
                stopWatch.Stop();
                extraInfo.Add("Elapsed", stopWatch.ElapsedMilliseconds.ToString());
                extraInfo.Add("Response", response);
                Logger.Error(e, extraInfo, requestId, "", callerName);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = e.Message;
                response.StatusCode = StatusCodes.Status500InternalServerError;
                stopWatch.Stop();
                extraInfo.Add("Elapsed", stopWatch.ElapsedMilliseconds.ToString());
                extraInfo.Add("Response", response);
                // Dictionary.Add throws ArgumentException on a repeated key, so any entry added on
                // a path needs a key not already added earlier on that path.
                Logger.Error(e, extraInfo, requestId, "", callerName);
            }
            return response;
        }

        #endregion

        #region 普通请求日志记录逻辑


        /// <summary>
        /// 记录普通请求日志和异常处理
        /// </summary>
        /// <typeparam name="TIn"></typeparam>
        /// <typeparam name="TOut"></typeparam>
        /// <param name="coreProcess"></param>
        /// <param name="input"></param>
        /// <param name="requestId"></param>
        /// <param name="callerName"></param>
        /// <returns></returns>
        /// <exception cref="Fendevo.NetCore.O3App.Domain.O3AppException"></exception>
        protected async Task<TOut> LogWrapper<TIn, TOut>(Func<TIn, Task<TOut>> coreProcess, TIn input, string requestId = "", [CallerMemberName] string callerName = "")
        {
            // Unlike TryProcess, this wrapper has no null-input guard and no response wrapping: it
            // returns the raw result or rethrows after logging, so the caller decides what the
            // HTTP response becomes.
            Dictionary<string, object> extraInfo = new Dictionary<string, object>();
            extraInfo.Add("Request", input);

            Stopwatch stopWatch = new Stopwatch();
            // This default is never returned: the method either returns the awaited result or
            // throws.
            TOut results = default;
            try
            {
                stopWatch.Restart();
                // The result is awaited inside the try, so both synchronous throws and task faults
                // are logged below before they propagate.
                results = await coreProcess.Invoke(input);
                stopWatch.Stop();
                extraInfo.Add("Elapsed", stopWatch.ElapsedMilliseconds.ToString());
                // The whole result object goes into the success entry next to the request, so
                // large results enlarge every success log entry.
                extraInfo.Add("Response", results);
                Logger.Info(extraInfo, requestId, "", callerName);
            }
            catch (O3AppException e)
            {
                stopWatch.Stop();
                extraInfo.Add("Elapsed", stopWatch.ElapsedMilliseconds.ToString());
                // Domain failures are logged at warning level and all others at error level, as in
                // TryProcess. Failure entries carry Request and Elapsed but no Response.
                Logger.Warn(e, extraInfo, requestId, "", callerName);
                // A bare throw rethrows the same exception with its original stack trace, so
                // handlers above see where it first arose.
                throw;
            }
            catch (AggregateException e)
            {
                stopWatch.Stop();
                extraInfo.Add("Elapsed", stopWatch.ElapsedMilliseconds.ToString());
                // AggregateException is logged as a whole here and not flattened, because the
                // caller receives the exception itself rather than a message.
                Logger.Error(e, extraInfo, requestId, "", callerName);
                throw;
            }
            catch (Exception e)
            {

                stopWatch.Stop();
                extraInfo.Add("Elapsed", stopWatch.ElapsedMilliseconds.ToString());
                Logger.Error(e, extraInfo, requestId, "", callerName);
                throw;
            }
            // Reached only when coreProcess completed and logging did not throw.
            return results;
        }

        #endregion


        #region 创建编码

        /// <summary>
        ///根据条件和参数分析生成编码相关
        ///单据编码，这种编码特点是需要特定的编码规则和单据上特定字段生成，
        ///单据上涉及的字段可能是日期，单据号类型(特定单据号类型可能是自增类型) 等等
        ///单据编码可能需要根据日期（如yymmdd, yymmdd, yyyymmdd）规律重复
        ///如 2020060101 2020060102  2020060103
        ///对应 01   02  03 
        ///后面可能带自增 01-999999 或 01-9999
        /// </summary>
        /// <param name="strJSON">整单JSON结构 可以==空</param>
        /// <param name="wPrgKey">单据KEY</param>
        /// <param name="TableName">表名 列表是空也需要</param>
        /// <param name="FBillNOField">单据编码字段 最后需要判断单据编码是否已经存</param>
        /// <param name="KeyList">单据编码字段相关 主键值 多个主键逗号隔开 不能空格</param>
        /// <param name="ValueList">单据编码字段相关 主键值 多个主键逗号隔开 不能空格</param>
        /// <returns></returns>
        protected string CreateBilllNO(string strJSON, string wPrgKey, string TableName, string FBillNOField, string KeyList, string ValueList)
        {
            using APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // Enter is placed before the try so that finally runs Exit only once the lock is
            // actually held. The lock spans reading the counter, probing for a free code and
            // SaveChanges, so two calls in this process cannot both resume from the same FSEQ.
            System.Threading.Monitor.Enter(_billNoLock);
            try
            {
                // A null or empty strJSON yields an empty JObject: DeserializeObject returns null
                // for empty text and the ?? replaces it, so rule rows that read fields then find
                // no token. Text that parses to something other than an object, such as an array,
                // fails the cast with InvalidCastException.
                Newtonsoft.Json.Linq.JObject joJSON = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(strJSON ?? "") ?? new Newtonsoft.Json.Linq.JObject();

                string FBillCode = "";

                // These hold the settings of the current rule row. Both passes below reassign
                // every one of them from each row, so no setting carries over from one row to the
                // next.
                string FIELDID = "";
                string FVALUE = "";
                string FFORMAT = "";
                string FCHAR = "";
                bool ISMEMBER = false;
                bool IsSystem = false;
                int FLENGHT = 0;
                string FCHARALIGNMENT = "";
                string FCODECONTRAST = "";

                // The time is captured once, so date segments without a usable JSON value fall
                // back to the same instant in the key pass and in every attempt of the code pass,
                // keeping key and code consistent.
                DateTime NowDate = DateTime.Now;

                // The candidate sequence number, seeded from the stored counter and incremented
                // before each probe.
                int StartNO = 0;

                string strSql = "";
                DataTable dtBase;

                ////查询我的分录记录
                DataTable dt = context.Database.SqlQuery(@" select * from SYS_LISTCODEENTRY where FCLASSTYPEID =" + context.GetDBParName("@PA1") + " order by FENTRYID ", context.CreateParameter("@PA1", wPrgKey));


                // With at least one rule row, the code is assembled from the rules in two passes.
                // With none, the else branch falls back to the current date plus a four-digit
                // number.
                if (dt.Rows.Count > 0) //如果有特定的单编规则
                {
                    // wKeyCode is the counter key: the concatenation of the segments of rows
                    // flagged ISSERIAL, never including the number. Calls that produce the same
                    // key share one counter row, so a key containing a date segment restarts
                    // numbering whenever that segment changes.
                    string wKeyCode = "";


                    // Key pass, in FENTRYID order. Only rows whose ISSERIAL flag (read into
                    // IsSystem) is set contribute.
                    foreach (DataRow dr in dt.Rows)
                    {
                        FIELDID = dr["FIELDID"].ToStringEx();
                        FVALUE = dr["FVALUE"].ToStringEx();
                        IsSystem = dr["ISSERIAL"].ToBoolean();
                        FLENGHT = dr["FLENGHT"].ToInt();
                        FFORMAT = dr["FORMATSTRING"].ToStringEx();
                        FCHAR = dr["FCHAR"].ToStringEx().Trim();
                        ISMEMBER = dr["ISMEMBER"].ToBoolean();
                        FCHARALIGNMENT = dr["FCHARALIGNMENT"].ToStringEx();
                        FCODECONTRAST = dr["FCODECONTRAST"].ToStringEx();


                        // FTYPE is compared as text. A row whose type is none of "1" to "5"
                        // contributes nothing in either pass.
                        switch (dr["FTYPE"].ToStringEx())
                        {
                            case "1":
                                {
                                    // A type 1 segment appends FVALUE as written; FVALUE "PO" adds
                                    // "PO".
                                    if (IsSystem == true) wKeyCode = wKeyCode + FVALUE;
                                    break;
                                }
                            case "2":
                                {
                                    if (IsSystem == true)
                                    {
                                        // A type 2 segment takes the JSON field named by FIELDID
                                        // as text. FBillCode is only scratch space here; the code
                                        // pass clears it before building the returned code.
                                        FBillCode = joJSON[FIELDID].ToStringEx();
                                        // With FLENGHT above zero, the value is cut with
                                        // SubStringEx and then padded up to FLENGHT characters. A
                                        // FLENGHT of zero or less leaves the text as read.
                                        if (FLENGHT > 0)
                                        {
                                            FBillCode = FBillCode.SubStringEx(0, FLENGHT, false);

                                            string c = " ";
                                            // Only the first character of FCHAR is used for
                                            // padding, and an empty FCHAR pads with spaces.
                                            // Padding "7" to FLENGHT 3 with FCHAR "0" gives "007",
                                            // or "700" when FCHARALIGNMENT is "R"; any alignment
                                            // other than "R" pads on the left.
                                            if (FCHAR != "") c = FCHAR;
                                            if (FCHARALIGNMENT == "R")
                                            {
                                                FBillCode = FBillCode.PadRight(FLENGHT, c[0]);
                                            }
                                            else
                                            {
                                                FBillCode = FBillCode.PadLeft(FLENGHT, c[0]);
                                            }
                                        }
                                        // For text and number segments, FORMATSTRING is a case
                                        // flag: "U" or "u" upper-cases, "L" or "l" lower-cases,
                                        // and anything else leaves case alone. Case is applied
                                        // after padding, so letter padding characters change case
                                        // too.
                                        switch (FFORMAT.ToUpper())
                                        {
                                            case "U":
                                                FBillCode = FBillCode.ToUpper();
                                                break;
                                            case "L":
                                                FBillCode = FBillCode.ToLower();
                                                break;
                                        }

                                        // When FCODECONTRAST names a mapping in SYS_CODECONTRAST,
                                        // the value is replaced by the FCODE of the first entry
                                        // whose FVALUE equals the padded and re-cased text. With
                                        // no matching entry, the value stays as it is.
                                        if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                        {
                                            dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FInterID=T2.FInterID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + "  ",
                                              context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", FBillCode));
                                            if (dtBase.Rows.Count > 0)
                                            {
                                                FBillCode = dtBase.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }
                                        // Mapped codes are appended as stored, without padding or
                                        // case change, so a mapped segment can be longer or
                                        // shorter than FLENGHT.
                                        wKeyCode = wKeyCode + FBillCode;
                                    }
                                    break;
                                }
                            case "5":
                                {
                                    if (IsSystem == true)
                                    {
                                        // A type 5 segment reads the field as a decimal and
                                        // formats it with optional decimals only, which drops
                                        // trailing zeros: 12.50 becomes "12.5" and 3.000 becomes
                                        // "3". The format uses the current culture, so the decimal
                                        // separator follows the server's culture.
                                        decimal d = joJSON[FIELDID].ToDecimal();
                                        FBillCode = d.ToString("0.###################");
                                        // Padding, case and mapping rules then apply to the
                                        // formatted number as they do to text; left-padding "42"
                                        // to FLENGHT 5 with FCHAR "0" gives "00042".
                                        if (FLENGHT > 0)
                                        {
                                            FBillCode = FBillCode.SubStringEx(0, FLENGHT, false);


                                            string c = " ";
                                            if (FCHAR != "") c = FCHAR;
                                            if (FCHARALIGNMENT == "R")
                                            {
                                                FBillCode = FBillCode.PadRight(FLENGHT, c[0]);
                                            }
                                            else
                                            {
                                                FBillCode = FBillCode.PadLeft(FLENGHT, c[0]);
                                            }

                                        }
                                        switch (FFORMAT.ToUpper())
                                        {
                                            case "U":
                                                FBillCode = FBillCode.ToUpper();
                                                break;
                                            case "L":
                                                FBillCode = FBillCode.ToLower();
                                                break;
                                        }

                                        if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                        {
                                            dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                                context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", FBillCode));
                                            if (dtBase.Rows.Count > 0)
                                            {
                                                FBillCode = dtBase.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }
                                        wKeyCode = wKeyCode + FBillCode;
                                    }

                                    break;
                                }
                            case "3":
                                {
                                    if (IsSystem == true)
                                    {
                                        // A type 3 segment starts from NowDate and uses the JSON
                                        // field only when it is present and readable as a date.
                                        DateTime wrq = NowDate;
                                        try
                                        {
                                            // Any value Convert.ToDateTime cannot read falls into
                                            // the catch and becomes NowDate, so a bad date never
                                            // fails the call; it silently uses the current time
                                            // instead.
                                            if (joJSON[FIELDID] != null && !System.Convert.IsDBNull(joJSON[FIELDID]))
                                            {
                                                wrq = System.Convert.ToDateTime(joJSON[FIELDID]);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            wrq = NowDate;
                                        }

                                        string v = "";
                                        // With no FORMATSTRING the date is written as yyyyMMdd.
                                        // Otherwise FORMATSTRING is a .NET date format, so for
                                        // this type it is not a case flag.
                                        if (string.IsNullOrEmpty(FFORMAT))
                                        {
                                            v = wrq.ToString("yyyyMMdd");
                                        }
                                        else
                                        {
                                            v = wrq.ToString(FFORMAT);
                                        }
                                        // The date text goes through SubStringEx with true as its
                                        // third argument, unlike the text and number segments, and
                                        // no padding follows.
                                        v = v.SubStringEx(0, FLENGHT, true);
                                        // The formatted date can also be mapped through the code
                                        // contrast table, matched on the formatted text.
                                        if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                        {
                                            dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                                 context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", v));
                                            if (dtBase.Rows.Count > 0)
                                            {
                                                v = dtBase.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }
                                        wKeyCode = wKeyCode + v;
                                    }
                                    break;
                                }
                            // Keeping the sequence segment out of the key is what lets every
                            // number issued under one key share a single counter row.
                            case "4":
                                {
                                    break;
                                }
                        }
                    }

                    // Looks up the counter row for this program key and counter key.
                    // SingleOrDefault throws InvalidOperationException if two rows match, so at
                    // most one row may exist per pair.
                    var spSelect = context.SYS_LISTCODENO.SingleOrDefault(o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(wKeyCode));
                    //查找特定单号规则，和ClassKey关联
                    sysListCodeNO sp = spSelect;
                    bool IsAdd = true;
                    // With no counter for this key, a new row is prepared with FSEQ 0, the
                    // creating user and fresh GUIDs for UID and FINTERID. It is attached to the
                    // context only after a free number is found.
                    if (spSelect == null)
                    {
                        sp = new sysListCodeNO();
                        StartNO = 0;
                        // C_YMD stamps when the counter row was created; it takes no part in
                        // building the code.
                        sp.C_YMD = DateTime.Now;
                        sp.UID = Guid.NewGuid().ToString();
                        sp.FINTERID = Guid.NewGuid().ToString();
                        sp.C_USER = LoginInfo.UserID;
                        sp.FCLASSTYPEID = wPrgKey;
                        sp.FBILLCODE = wKeyCode;
                        sp.FSEQ = 0;
                        IsAdd = true;
                    }
                    else
                    {
                        // An existing counter resumes from its stored FSEQ, which is the last
                        // number issued, so the first candidate is FSEQ + 1.
                        StartNO = spSelect.FSEQ;
                        IsAdd = false;
                    }

                    // The probe loop tries successive numbers until the generated code is absent
                    // from TableName.
                    int attempts = 0;
                    do
                    {
                        // StartNO is incremented before use, so a new counter issues 1 first and
                        // an existing one never reissues its stored value.
                        StartNO = StartNO + 1;
                        attempts = attempts + 1;
                        // After 1000 candidates the call aborts with an exception. SaveChanges is
                        // then skipped, so the counter is left as it was.
                        if (attempts > 1000) throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");

                        FBillCode = "";


                        // Code pass: rows flagged ISMEMBER build the returned code in FENTRYID
                        // order, now with type 4 supplying the number. ISSERIAL and ISMEMBER are
                        // independent, so a row can feed the key, the code, both or neither. Rows
                        // "PO" (type 1), a type 2 field "ab" with format U, and a type 4 of length
                        // 4 give key "POAB" and first code "POAB0001".
                        foreach (DataRow dr in dt.Rows)
                        {
                            FIELDID = dr["FIELDID"].ToStringEx();
                            FVALUE = dr["FVALUE"].ToStringEx();
                            IsSystem = dr["ISSERIAL"].ToBoolean();
                            FLENGHT = dr["FLENGHT"].ToInt();
                            FFORMAT = dr["FORMATSTRING"].ToStringEx();
                            FCHAR = dr["FCHAR"].ToStringEx().Trim();
                            ISMEMBER = dr["ISMEMBER"].ToBoolean();
                            FCHARALIGNMENT = dr["FCHARALIGNMENT"].ToStringEx();
                            FCODECONTRAST = dr["FCODECONTRAST"].ToStringEx();


                            switch (dr["FTYPE"].ToStringEx())
                            {
                                case "1":
                                    {
                                        // In this pass only ISMEMBER matters; ISSERIAL has no
                                        // effect.
                                        if (ISMEMBER == true) FBillCode = FBillCode + FVALUE;
                                        break;
                                    }
                                case "2":
                                    {
                                        if (ISMEMBER == true)
                                        {
                                            // The text segment is built into its own local so
                                            // FBillCode can keep accumulating the code. Apart from
                                            // that, the rules match the key pass.
                                            string v = joJSON[FIELDID].ToStringEx();
                                            if (FLENGHT > 0)
                                            {
                                                v = v.SubStringEx(0, FLENGHT, false);

                                                string c = " ";
                                                if (FCHAR != "") c = FCHAR;
                                                if (FCHARALIGNMENT == "R")
                                                {
                                                    v = v.PadRight(FLENGHT, c[0]);
                                                }
                                                else
                                                {
                                                    v = v.PadLeft(FLENGHT, c[0]);
                                                }

                                            }
                                            switch (FFORMAT.ToUpper())
                                            {
                                                case "U":
                                                    v = v.ToUpper();
                                                    break;
                                                case "L":
                                                    v = v.ToLower();
                                                    break;
                                            }

                                            // The mapping lookup repeats on every attempt even
                                            // though the mapped value cannot change between
                                            // attempts, so each attempt costs one query per mapped
                                            // segment plus the probe.
                                            if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                            {
                                                dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                                     context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", v));

                                                if (dtBase.Rows.Count > 0)
                                                {
                                                    v = dtBase.Rows[0]["FCODE"].ToStringEx();
                                                }
                                            }
                                            FBillCode = FBillCode + v;
                                        }
                                        break;
                                    }
                                case "5":
                                    {
                                        if (ISMEMBER == true)
                                        {
                                            // Numbers are formatted exactly as in the key pass, so
                                            // a field used in both key and code gives the same
                                            // text in each.
                                            decimal d = joJSON[FIELDID].ToDecimal();
                                            string v = d.ToString("0.###################");
                                            if (FLENGHT > 0)
                                            {
                                                v = v.SubStringEx(0, FLENGHT, false);

                                                string c = " ";
                                                if (FCHAR != "") c = FCHAR;
                                                if (FCHARALIGNMENT == "R")
                                                {
                                                    v = v.PadRight(FLENGHT, c[0]);
                                                }
                                                else
                                                {
                                                    v = v.PadLeft(FLENGHT, c[0]);
                                                }

                                            }
                                            switch (FFORMAT.ToUpper())
                                            {
                                                case "U":
                                                    v = v.ToUpper();
                                                    break;
                                                case "L":
                                                    v = v.ToLower();
                                                    break;
                                            }

                                            if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                            {
                                                dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ", context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", v));
                                                if (dtBase.Rows.Count > 0)
                                                {
                                                    v = dtBase.Rows[0]["FCODE"].ToStringEx();
                                                }
                                            }
                                            FBillCode = FBillCode + v;
                                        }

                                        break;
                                    }
                                case "3":
                                    {
                                        if (ISMEMBER == true)
                                        {
                                            // The date is recomputed on each attempt, but NowDate
                                            // is fixed for the call, so a fallback date matches
                                            // the one used in the key.
                                            DateTime wrq = NowDate;
                                            try
                                            {
                                                if (joJSON[FIELDID] != null && !System.Convert.IsDBNull(joJSON[FIELDID]))
                                                {
                                                    wrq = System.Convert.ToDateTime(joJSON[FIELDID]);
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                wrq = NowDate;
                                            }

                                            string v = "";
                                            if (string.IsNullOrEmpty(FFORMAT))
                                            {
                                                v = wrq.ToString("yyyyMMdd");
                                            }
                                            else
                                            {
                                                v = wrq.ToString(FFORMAT);
                                            }
                                            v = v.SubStringEx(0, FLENGHT, true);
                                            if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                            {
                                                dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                                    context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", v));
                                                if (dtBase.Rows.Count > 0)
                                                {
                                                    v = dtBase.Rows[0]["FCODE"].ToStringEx();
                                                }
                                            }
                                            FBillCode = FBillCode + v;
                                        }

                                        break;
                                    }
                                case "4":
                                    {
                                        // The number is left-padded with zeros to FLENGHT but
                                        // never cut: StartNO 7 with FLENGHT 4 gives "0007", while
                                        // 10000 gives "10000", so codes grow longer once the width
                                        // is exceeded. FLENGHT 0 appends the plain number, and a
                                        // negative FLENGHT makes PadLeft throw.
                                        FBillCode = FBillCode + StartNO.ToString().PadLeft(FLENGHT, '0');
                                        break;
                                    }
                            }
                        }

                        strSql = "";
                        // When KeyList is not empty, its filter limits the uniqueness check to
                        // rows whose listed columns match ValueList. Without it, the code must be
                        // unique across the whole table.
                        if (KeyList != "")
                        {
                            strSql = GetWhereSql(KeyList, ValueList, "=");
                        }

                        // One returned row means the candidate is taken and the loop tries the
                        // next number. TableName and FBillNOField are inserted into the SQL text
                        // as written, so they must be valid identifiers. The code itself is bound
                        // as parameter @PA1, named through GetDBParName.
                        strSql = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + context.GetDBParName("@PA1") + " " + (strSql == "" ? "" : " and " + strSql);
                        dtBase = context.Database.SqlQuery(strSql, context.CreateParameter("@PA1", FBillCode));
                    } while (dtBase.Rows.Count > 0);

                    // The counter stores the number actually issued, past any numbers the probe
                    // found taken: FSEQ 5 with codes 6 and 7 already present stores 8.
                    sp.FSEQ = StartNO;
                    // New counters are added and existing ones updated on the same context;
                    // nothing reaches the database until SaveChanges.
                    if (IsAdd == true)
                    {
                        context.Add(sp);
                    }
                    else
                    {
                        context.Update(sp);
                    }

                }
                else
                {
                    // Without rules, the counter key is today's date as yyyyMMdd and the code is
                    // that date followed by the counter padded to four digits. Numbering therefore
                    // restarts each day: the first code of a day ends in "0001", and past 9999 the
                    // suffix becomes five digits.
                    string wKeyCode;
                    // This branch reads the clock again instead of using NowDate and never looks
                    // at the JSON.
                    DateTime dt_nowdate = DateTime.Now;
                    string mFBillCode = dt_nowdate.ToString("yyyyMMdd");
                    wKeyCode = mFBillCode;
                    var spSelect = context.SYS_LISTCODENO.SingleOrDefault(o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(wKeyCode));
                    //查找特定单号规则，和ClassKey关联
                    sysListCodeNO sp = spSelect;
                    bool IsAdd = true;
                    if (spSelect == null)
                    {
                        sp = new sysListCodeNO();
                        StartNO = 0;
                        sp.C_YMD = DateTime.Now;
                        sp.UID = Guid.NewGuid().ToString();
                        sp.FINTERID = Guid.NewGuid().ToString();
                        sp.C_USER = LoginInfo.UserID;
                        sp.FCLASSTYPEID = wPrgKey;
                        sp.FBILLCODE = wKeyCode;
                        sp.FSEQ = 0;
                        IsAdd = true;
                    }
                    else
                    {
                        StartNO = spSelect.FSEQ;
                        IsAdd = false;
                    }

                    int attempts = 0;
                    do
                    {
                        StartNO = StartNO + 1;
                        attempts = attempts + 1;
                        if (attempts > 1000) throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");

                        // The date part is fixed for the whole loop; only the four-digit suffix
                        // changes between attempts.
                        FBillCode = mFBillCode + StartNO.ToStringEx().PadLeft(4, '0');
                        strSql = "";
                        if (KeyList != "")
                        {
                            strSql = GetWhereSql(KeyList, ValueList, "=");
                        }

                        strSql = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + context.GetDBParName("@PA1") + " " + (strSql == "" ? "" : " and " + strSql);
                        // The probe result is stored in dt, which is not needed again in this
                        // branch.
                        dt = context.Database.SqlQuery(strSql, context.CreateParameter("@PA1", FBillCode));
                    } while (dt.Rows.Count > 0);

                    sp.FSEQ = StartNO;
                    if (IsAdd == true)
                    {
                        context.Add(sp);
                    }
                    else
                    {
                        context.Update(sp);
                    }
                }
                // A single SaveChanges writes the counter while the lock is still held. The
                // returned code itself is not inserted into TableName here, so a caller that never
                // saves its record leaves that number unused.
                context.SaveChanges();
                return FBillCode;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Exit runs on success and on every exception, including the attempt-limit abort,
                // so a failed call does not leave other callers of this method waiting.
                System.Threading.Monitor.Exit(_billNoLock);
            }
        }
        /// <summary>
        ///根据条件和参数分析生成编码相关
        ///批号编码，这种编码特点是需要特定的编码规则和单据上特定字段生成，
        ///可能需要根据规律重复或不重复
        ///后面可能带自增 01-999999 或 01-9999 
        /// </summary>
        /// <param name="strJSON">整单JSON结构 可以为空</param>
        /// <param name="wPrgKey">单据KEY</param>
        /// <param name="TableName">表名 列表是空也需要</param>
        /// <param name="FBillNOField">单据编码字段 最后需要判断单据编码是否已经存在</param>
        /// <param name="KeyList">单据编码字段相关 主键值 多个主键逗号隔开 不能空格</param>
        /// <param name="ValueList">单据编码字段相关 主键值 多个主键逗号隔开 不能空格</param>
        /// <returns></returns>
        protected string CreateBatchNO(string strJSON, string wPrgKey, string TableName, string FBillNOField, string KeyList, string ValueList)
        {
            using APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // strJSON goes straight to DeserializeObject with no empty-object fallback. Null
                // makes it throw ArgumentNullException, and empty text leaves joJSON null, so
                // strJSON must hold a JSON object whenever a rule row reads a field.
                Newtonsoft.Json.Linq.JObject joJSON = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(strJSON);

                string FBillCode = "";

                string FIELDID = "";
                string FVALUE = "";
                string FFORMAT = "";
                string FCHAR = "";
                bool ISMEMBER = false;
                bool IsSystem = false;
                int FLENGHT = 0;
                string FCHARALIGNMENT = "";
                string FCODECONTRAST = "";

                DateTime NowDate = DateTime.Now;

                int StartNO = 0;

                string strSql = "";
                DataTable dtBase;

                ////查询我的分录记录
                DataTable dt = context.Database.SqlQuery("select * from SYS_BATCHCODEENTRY where FCLASSTYPEID =" + context.GetDBParName("@PA1") + " order by FENTRYID ", context.CreateParameter("@PA1", wPrgKey));


                // Batch numbers use the same two-pass scheme as CreateBilllNO, but the rules come
                // from SYS_BATCHCODEENTRY and the counters live in SYS_BATCHCODENO. Bill and batch
                // numbering therefore never share a counter, even for the same program key.
                if (dt.Rows.Count > 0) //如果有特定的批次编号规则
                {
                    string wKeyCode = "";


                    // Key pass over ISSERIAL rows. A type 3 row with format yyMM in the key
                    // produces four digits that change each month, so the batch counter restarts
                    // whenever the month changes.
                    foreach (DataRow dr in dt.Rows)
                    {
                        FIELDID = dr["FIELDID"].ToStringEx();
                        FVALUE = dr["FVALUE"].ToStringEx();
                        ISMEMBER = dr["ISMEMBER"].ToBoolean();
                        FLENGHT = dr["FLENGHT"].ToInt();
                        FFORMAT = dr["FORMATSTRING"].ToStringEx();
                        FCHAR = dr["FCHAR"].ToStringEx().Trim();
                        IsSystem = dr["ISSERIAL"].ToBoolean();
                        FCHARALIGNMENT = dr["FCHARALIGNMENT"].ToStringEx();
                        FCODECONTRAST = dr["FCODECONTRAST"].ToStringEx();


                        switch (dr["FTYPE"].ToStringEx())
                        {
                            case "1":
                                {
                                    if (IsSystem == true) wKeyCode = wKeyCode + FVALUE;
                                    break;
                                }
                            case "2":
                                {
                                    if (IsSystem == true)
                                    {
                                        // The JSON field is read as text exactly as in
                                        // CreateBilllNO; whatever a missing field yields is still
                                        // padded to full width when FLENGHT is set.
                                        FBillCode = joJSON[FIELDID].ToStringEx();
                                        if (FLENGHT > 0)
                                        {
                                            FBillCode = FBillCode.SubStringEx(0, FLENGHT, false);

                                            string c = " ";
                                            if (FCHAR != "") c = FCHAR;
                                            // Right alignment puts the filler after the value:
                                            // padding "AB" to FLENGHT 4 with FCHAR "-" gives
                                            // "AB--".
                                            if (FCHARALIGNMENT == "R")
                                            {
                                                FBillCode = FBillCode.PadRight(FLENGHT, c[0]);
                                            }
                                            else
                                            {
                                                FBillCode = FBillCode.PadLeft(FLENGHT, c[0]);
                                            }
                                        }
                                        switch (FFORMAT.ToUpper())
                                        {
                                            case "U":
                                                FBillCode = FBillCode.ToUpper();
                                                break;
                                            case "L":
                                                FBillCode = FBillCode.ToLower();
                                                break;
                                        }

                                        // Mapping replaces the value only when the contrast table
                                        // has an entry for it; otherwise the padded text goes into
                                        // the key unchanged.
                                        if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                        {
                                            dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                              context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", FBillCode));
                                            if (dtBase.Rows.Count > 0)
                                            {
                                                FBillCode = dtBase.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }


                                        wKeyCode = wKeyCode + FBillCode;
                                    }
                                    break;
                                }
                            case "5":
                                {
                                    if (IsSystem == true)
                                    {
                                        decimal d = joJSON[FIELDID].ToDecimal();
                                        // Small fractions keep their leading zero: 0.5 formats as
                                        // "0.5", and left-padding it to width 4 with FCHAR "0"
                                        // gives "00.5".
                                        FBillCode = d.ToString("0.###################");
                                        if (FLENGHT > 0)
                                        {
                                            FBillCode = FBillCode.SubStringEx(0, FLENGHT, false);

                                            string c = " ";
                                            if (FCHAR != "") c = FCHAR;
                                            if (FCHARALIGNMENT == "R")
                                            {
                                                FBillCode = FBillCode.PadRight(FLENGHT, c[0]);
                                            }
                                            else
                                            {
                                                FBillCode = FBillCode.PadLeft(FLENGHT, c[0]);
                                            }
                                        }
                                        switch (FFORMAT.ToUpper())
                                        {
                                            case "U":
                                                FBillCode = FBillCode.ToUpper();
                                                break;
                                            case "L":
                                                FBillCode = FBillCode.ToLower();
                                                break;
                                        }

                                        if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                        {
                                            dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                              context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", FBillCode));
                                            if (dtBase.Rows.Count > 0)
                                            {
                                                FBillCode = dtBase.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }


                                        wKeyCode = wKeyCode + FBillCode;
                                    }
                                    break;
                                }
                            case "3":
                                {
                                    if (IsSystem == true)
                                    {
                                        DateTime wrq = NowDate;
                                        try
                                        {
                                            // A date in a string the current culture cannot parse
                                            // ends in the catch and becomes NowDate.
                                            if (joJSON[FIELDID] != null && !System.Convert.IsDBNull(joJSON[FIELDID]))
                                            {
                                                wrq = System.Convert.ToDateTime(joJSON[FIELDID]);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            wrq = NowDate;
                                        }

                                        string v = "";
                                        if (string.IsNullOrEmpty(FFORMAT))
                                        {
                                            v = wrq.ToString("yyyyMMdd");
                                        }
                                        else
                                        {
                                            v = wrq.ToString(FFORMAT);
                                        }
                                        v = v.SubStringEx(0, FLENGHT, true);
                                        if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                        {
                                            dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                              context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", v));
                                            if (dtBase.Rows.Count > 0)
                                            {
                                                v = dtBase.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }
                                        // Date segments are the usual reason a batch key changes,
                                        // which starts a fresh counter row at FSEQ 0.
                                        wKeyCode = wKeyCode + v;
                                    }
                                    break;
                                }
                            case "4":
                                {
                                    break;
                                }
                        }
                    }

                    //由于要校验特定的编码是否已经存在,所以这里需要重新读取数据库

                    var spSelect = context.SYS_BATCHCODENO.SingleOrDefault(o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(wKeyCode));

                    ////查找特定单号规则，和ClassKey关联
                    sysBatchCodeNO sp = spSelect;
                    bool IsAdd = true;
                    if (spSelect == null)
                    {
                        // New batch counters start at FSEQ 0 like bill counters, so the first
                        // number issued under a new key is 1.
                        sp = new sysBatchCodeNO();
                        StartNO = 0;
                        sp.C_YMD = DateTime.Now;
                        sp.UID = Guid.NewGuid().ToString();
                        sp.FINTERID = Guid.NewGuid().ToString();
                        sp.C_USER = LoginInfo.UserID;
                        sp.FCLASSTYPEID = wPrgKey;
                        sp.FBILLCODE = wKeyCode;
                        sp.FSEQ = 0;
                        IsAdd = true;
                    }
                    else
                    {
                        StartNO = spSelect.FSEQ;
                        IsAdd = false;
                    }

                    // The same 1000-candidate cap applies; reaching it throws before SaveChanges,
                    // so the batch counter is not moved.
                    int attempts = 0;
                    do
                    {
                        StartNO = StartNO + 1;
                        attempts = attempts + 1;
                        if (attempts > 1000) throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");

                        FBillCode = "";


                        // Every attempt rebuilds all segments from the rule rows, even though only
                        // the type 4 segment changes between attempts.
                        foreach (DataRow dr in dt.Rows)
                        {
                            FIELDID = dr["FIELDID"].ToStringEx();
                            FVALUE = dr["FVALUE"].ToStringEx();
                            ISMEMBER = dr["ISMEMBER"].ToBoolean();
                            FLENGHT = dr["FLENGHT"].ToInt();
                            FFORMAT = dr["FORMATSTRING"].ToStringEx();
                            FCHAR = dr["FCHAR"].ToStringEx().Trim();
                            IsSystem = dr["ISSERIAL"].ToBoolean();
                            FCHARALIGNMENT = dr["FCHARALIGNMENT"].ToStringEx();
                            FCODECONTRAST = dr["FCODECONTRAST"].ToStringEx();


                            switch (dr["FTYPE"].ToStringEx())
                            {
                                case "1":
                                    {
                                        // Constant segments reach the batch code only when
                                        // ISMEMBER is set, whatever ISSERIAL says.
                                        if (ISMEMBER == true) FBillCode = FBillCode + FVALUE;
                                        break;
                                    }
                                case "2":
                                    {
                                        if (ISMEMBER == true)
                                        {
                                            string v = joJSON[FIELDID].ToStringEx();
                                            if (FLENGHT > 0)
                                            {
                                                v = v.SubStringEx(0, FLENGHT, false);

                                                string c = " ";
                                                if (FCHAR != "") c = FCHAR;
                                                if (FCHARALIGNMENT == "R")
                                                {
                                                    v = v.PadRight(FLENGHT, c[0]);
                                                }
                                                else
                                                {
                                                    v = v.PadLeft(FLENGHT, c[0]);
                                                }

                                            }
                                            switch (FFORMAT.ToUpper())
                                            {
                                                case "U":
                                                    v = v.ToUpper();
                                                    break;
                                                case "L":
                                                    v = v.ToLower();
                                                    break;
                                            }
                                            if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                            {
                                                dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                                 context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", v));

                                                if (dtBase.Rows.Count > 0)
                                                {
                                                    v = dtBase.Rows[0]["FCODE"].ToStringEx();
                                                }
                                            }
                                            FBillCode = FBillCode + v;
                                        }
                                        break;
                                    }
                                case "5":
                                    {
                                        if (ISMEMBER == true)
                                        {
                                            decimal d = joJSON[FIELDID].ToDecimal();
                                            string v = d.ToString("0.###################");
                                            if (FLENGHT > 0)
                                            {
                                                v = v.SubStringEx(0, FLENGHT, false);

                                                string c = " ";
                                                if (FCHAR != "") c = FCHAR;
                                                if (FCHARALIGNMENT == "R")
                                                {
                                                    v = v.PadRight(FLENGHT, c[0]);
                                                }
                                                else
                                                {
                                                    v = v.PadLeft(FLENGHT, c[0]);
                                                }

                                            }
                                            switch (FFORMAT.ToUpper())
                                            {
                                                case "U":
                                                    v = v.ToUpper();
                                                    break;
                                                case "L":
                                                    v = v.ToLower();
                                                    break;
                                            }
                                            if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                            {
                                                dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ", context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", v));
                                                if (dtBase.Rows.Count > 0)
                                                {
                                                    v = dtBase.Rows[0]["FCODE"].ToStringEx();
                                                }
                                            }
                                            FBillCode = FBillCode + v;
                                        }

                                        break;
                                    }
                                case "3":
                                    {
                                        if (ISMEMBER == true)
                                        {
                                            DateTime wrq = NowDate;
                                            try
                                            {
                                                if (joJSON[FIELDID] != null && !System.Convert.IsDBNull(joJSON[FIELDID]))
                                                {
                                                    wrq = System.Convert.ToDateTime(joJSON[FIELDID]);
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                wrq = NowDate;
                                            }


                                            string v = "";
                                            if (string.IsNullOrEmpty(FFORMAT))
                                            {
                                                v = wrq.ToString("yyyyMMdd");
                                            }
                                            else
                                            {
                                                v = wrq.ToString(FFORMAT);
                                            }
                                            v = v.SubStringEx(0, FLENGHT, true);
                                            if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                            {
                                                dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                                    context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", v));
                                                if (dtBase.Rows.Count > 0)
                                                {
                                                    v = dtBase.Rows[0]["FCODE"].ToStringEx();
                                                }
                                            }
                                            FBillCode = FBillCode + v;
                                        }

                                        break;
                                    }
                                case "4":
                                    {
                                        // The batch sequence is zero-padded to FLENGHT: StartNO 12
                                        // with FLENGHT 3 gives "012".
                                        FBillCode = FBillCode + StartNO.ToString().PadLeft(FLENGHT, '0');
                                        break;
                                    }
                            }
                        }

                        strSql = "";
                        // Callers pass an empty KeyList to check uniqueness across the whole of
                        // TableName.
                        if (KeyList != "")
                        {
                            strSql = GetWhereSql(KeyList, ValueList, "=");
                        }

                        // The probe has the same form as in the bill generator: the candidate is
                        // bound as @PA1 and the extra filter is appended with "and".
                        strSql = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + context.GetDBParName("@PA1") + " " + (strSql == "" ? "" : " and " + strSql);
                        dtBase = context.Database.SqlQuery(strSql, context.CreateParameter("@PA1", FBillCode));
                    } while (dtBase.Rows.Count > 0);


                    // The stored counter becomes the number just issued, so the next call for this
                    // key starts one higher.
                    sp.FSEQ = StartNO;
                    if (IsAdd == true)
                    {
                        context.Add(sp);

                    }
                    else
                    {
                        context.Update(sp);
                    }

                }
                else
                {
                    // With no batch rules, the same date-plus-four-digit code is used as for bills
                    // but counted in SYS_BATCHCODENO, so a bill and a batch issued on the same day
                    // can carry the same text.
                    string wKeyCode;
                    DateTime dt_nowdate = DateTime.Now;
                    string mFBillCode = dt_nowdate.ToString("yyyyMMdd");
                    wKeyCode = mFBillCode;
                    var spSelect = context.SYS_BATCHCODENO.SingleOrDefault(o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(wKeyCode));

                    //由于要校验特定的编码是否已经存在,所以这里需要重新读取数据库


                    ////查找特定单号规则，和ClassKey关联
                    sysBatchCodeNO sp = spSelect;
                    bool IsAdd = true;
                    if (spSelect == null)
                    {
                        sp = new sysBatchCodeNO();
                        StartNO = 0;
                        sp.C_YMD = DateTime.Now;
                        sp.UID = Guid.NewGuid().ToString();
                        sp.FINTERID = Guid.NewGuid().ToString();
                        sp.C_USER = LoginInfo.UserID;
                        sp.FCLASSTYPEID = wPrgKey;
                        sp.FBILLCODE = wKeyCode;
                        sp.FSEQ = 0;
                        IsAdd = true;
                    }
                    else
                    {
                        // FSEQ goes through ToInt before the counter resumes from it plus one.
                        StartNO = spSelect.FSEQ.ToInt();
                        IsAdd = false;
                    }

                    int attempts = 0;
                    do
                    {
                        StartNO = StartNO + 1;
                        attempts = attempts + 1;
                        if (attempts > 1000) throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");


                        // The fourth batch of a day on an empty table is the date followed by
                        // "0004".
                        FBillCode = mFBillCode + StartNO.ToString().PadLeft(4, '0');

                        strSql = "";
                        if (KeyList != "")
                        {
                            strSql = GetWhereSql(KeyList, ValueList, "=");
                        }
                        strSql = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + context.GetDBParName("@PA1") + " " + (strSql == "" ? "" : " and " + strSql);
                        // Any row returned means the candidate is taken and the loop tries the
                        // next number.
                        dt = context.Database.SqlQuery(strSql, context.CreateParameter("@PA1", FBillCode));

                    } while (dt.Rows.Count > 0);

                    sp.FSEQ = StartNO;

                    if (IsAdd == true)
                    {
                        context.Add(sp);
                    }
                    else
                    {
                        context.Update(sp);
                    }
                }

                // SaveChanges persists only the batch counter; an exception anywhere before it
                // leaves the stored counter unchanged.
                context.SaveChanges();
                return FBillCode;

            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        ///根据条件和参数分析生成编码相关
        ///条形码编号，这种编码特点是需要特定的编码规则和单据上特定字段生成，
        ///可能需要根据规律重复或不重复
        ///后面可能带自增 01-999999 或 01-9999 
        /// </summary>
        /// <param name="strJSON">整单JSON结构 可以为空</param>
        /// <param name="wPrgKey">单据KEY</param>
        /// <param name="TableName">表名 列表是空也需要</param>
        /// <param name="FBillNOField">单据编码字段 最后需要判断单据编码是否已经存在</param>
        /// <param name="KeyList">单据编码字段相关 主键值 多个主键逗号隔开 不能空格</param>
        /// <param name="ValueList">单据编码字段相关 主键值 多个主键逗号隔开 不能空格</param>
        /// <returns></returns>
        protected string CreateBarCodeNo(string strJSON, string wPrgKey, string TableName, string FBillNOField, string KeyList, string ValueList)
        {
            using APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // strJSON is handled as in CreateBatchNO: null throws, and empty text leaves
                // joJSON null, so a rule row that reads a field then needs a real object.
                Newtonsoft.Json.Linq.JObject joJSON = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(strJSON);

                string FBillCode = "";

                string FIELDID = "";
                string FVALUE = "";
                string FFORMAT = "";
                string FCHAR = "";
                bool ISMEMBER = false;
                bool IsSystem = false;
                int FLENGHT = 0;
                string FCHARALIGNMENT = "";
                string FCODECONTRAST = "";

                DateTime NowDate = DateTime.Now;

                int StartNO = 0;

                string strSql = "";
                DataTable dtBase;

                //查询我的分录记录
                DataTable dt = context.Database.SqlQuery("select * from SYS_BARCODEENTRY where FCLASSTYPEID =" + context.GetDBParName("@PA1") + " order by FENTRYID ", context.CreateParameter("@PA1", wPrgKey));


                // Barcode rules come from SYS_BARCODEENTRY and counters from SYS_BARCODENO;
                // otherwise the rule handling matches the other two generators.
                if (dt.Rows.Count > 0) //如果有特定的条码编号规则
                {
                    string wKeyCode = "";


                    foreach (DataRow dr in dt.Rows)
                    {
                        FIELDID = dr["FIELDID"].ToStringEx();
                        FVALUE = dr["FVALUE"].ToStringEx();
                        IsSystem = dr["ISSERIAL"].ToBoolean();
                        FLENGHT = dr["FLENGHT"].ToInt();
                        FFORMAT = dr["FORMATSTRING"].ToStringEx();
                        FCHAR = dr["FCHAR"].ToStringEx().Trim();
                        ISMEMBER = dr["ISMEMBER"].ToBoolean();
                        FCHARALIGNMENT = dr["FCHARALIGNMENT"].ToStringEx();
                        FCODECONTRAST = dr["FCODECONTRAST"].ToStringEx();


                        switch (dr["FTYPE"].ToStringEx())
                        {
                            // The key pass for barcodes reads ISSERIAL into IsSystem; only rows
                            // with it set add to wKeyCode.
                            case "1":
                                {
                                    if (IsSystem == true) wKeyCode = wKeyCode + FVALUE;
                                    break;
                                }
                            case "2":
                                {
                                    if (IsSystem == true)
                                    {
                                        // The text segment is built as in the other generators:
                                        // cut and padded to FLENGHT, re-cased, then optionally
                                        // mapped.
                                        FBillCode = joJSON[FIELDID].ToStringEx();
                                        if (FLENGHT > 0)
                                        {
                                            FBillCode = FBillCode.SubStringEx(0, FLENGHT, false);

                                            string c = " ";
                                            if (FCHAR != "") c = FCHAR;
                                            if (FCHARALIGNMENT == "R")
                                            {
                                                FBillCode = FBillCode.PadRight(FLENGHT, c[0]);
                                            }
                                            else
                                            {
                                                FBillCode = FBillCode.PadLeft(FLENGHT, c[0]);
                                            }
                                        }
                                        switch (FFORMAT.ToUpper())
                                        {
                                            case "U":
                                                FBillCode = FBillCode.ToUpper();
                                                break;
                                            case "L":
                                                FBillCode = FBillCode.ToLower();
                                                break;
                                        }

                                        if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                        {
                                            dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                              context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", FBillCode));
                                            if (dtBase.Rows.Count > 0)
                                            {
                                                FBillCode = dtBase.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }


                                        wKeyCode = wKeyCode + FBillCode;
                                    }
                                    break;
                                }
                            case "5":
                                {
                                    if (IsSystem == true)
                                    {
                                        // Number segments drop trailing zeros before padding, so
                                        // 7.0 and 7 give the same key text.
                                        decimal d = joJSON[FIELDID].ToDecimal();
                                        FBillCode = d.ToString("0.###################");
                                        if (FLENGHT > 0)
                                        {
                                            FBillCode = FBillCode.SubStringEx(0, FLENGHT, false);

                                            string c = " ";
                                            if (FCHAR != "") c = FCHAR;
                                            if (FCHARALIGNMENT == "R")
                                            {
                                                FBillCode = FBillCode.PadRight(FLENGHT, c[0]);
                                            }
                                            else
                                            {
                                                FBillCode = FBillCode.PadLeft(FLENGHT, c[0]);
                                            }
                                        }
                                        switch (FFORMAT.ToUpper())
                                        {
                                            case "U":
                                                FBillCode = FBillCode.ToUpper();
                                                break;
                                            case "L":
                                                FBillCode = FBillCode.ToLower();
                                                break;
                                        }

                                        if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                        {
                                            dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                              context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", FBillCode));
                                            if (dtBase.Rows.Count > 0)
                                            {
                                                FBillCode = dtBase.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }


                                        wKeyCode = wKeyCode + FBillCode;
                                    }
                                    break;
                                }
                            case "3":
                                {
                                    if (IsSystem == true)
                                    {
                                        DateTime wrq = NowDate;
                                        try
                                        {
                                            // A missing field or one that does not convert falls
                                            // back to NowDate, as in the other generators.
                                            if (joJSON[FIELDID] != null && !System.Convert.IsDBNull(joJSON[FIELDID]))
                                            {
                                                wrq = System.Convert.ToDateTime(joJSON[FIELDID]);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            wrq = NowDate;
                                        }

                                        string v = "";
                                        if (string.IsNullOrEmpty(FFORMAT))
                                        {
                                            v = wrq.ToString("yyyyMMdd");
                                        }
                                        else
                                        {
                                            v = wrq.ToString(FFORMAT);
                                        }
                                        v = v.SubStringEx(0, FLENGHT, true);
                                        if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                        {
                                            dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                              context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", v));
                                            if (dtBase.Rows.Count > 0)
                                            {
                                                v = dtBase.Rows[0]["FCODE"].ToStringEx();
                                            }
                                        }
                                        wKeyCode = wKeyCode + v;
                                    }
                                    break;
                                }
                            case "4":
                                {
                                    break;
                                }
                        }
                    }


                    // The barcode counter is looked up by program key and counter key; two
                    // matching rows make SingleOrDefault throw.
                    var spSelect = context.SYS_BARCODENO.SingleOrDefault(o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(wKeyCode));

                    ////查找特定单号规则，和ClassKey关联
                    sysBarCodeNO sp = spSelect;
                    // IsAdd records whether the counter row is new, so it is added rather than
                    // updated at the end.
                    bool IsAdd = true;
                    if (spSelect == null)
                    {
                        sp = new sysBarCodeNO();
                        StartNO = 0;
                        sp.C_YMD = DateTime.Now;
                        sp.UID = Guid.NewGuid().ToString();
                        sp.FINTERID = Guid.NewGuid().ToString();
                        sp.C_USER = LoginInfo.UserID;
                        sp.FCLASSTYPEID = wPrgKey;
                        sp.FBILLCODE = wKeyCode;
                        sp.FSEQ = 0;
                        IsAdd = true;
                    }
                    else
                    {
                        // Barcode numbering resumes just after the stored FSEQ.
                        StartNO = spSelect.FSEQ;
                        IsAdd = false;
                    }

                    int attempts = 0;
                    do
                    {
                        // The increment comes first, so the stored value is never issued twice by
                        // this loop.
                        StartNO = StartNO + 1;
                        attempts = attempts + 1;
                        if (attempts > 1000) throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");

                        FBillCode = "";


                        // The code pass keeps ISMEMBER rows only; the sequence segment is filled
                        // from the current StartNO on each attempt.
                        foreach (DataRow dr in dt.Rows)
                        {
                            FIELDID = dr["FIELDID"].ToStringEx();
                            FVALUE = dr["FVALUE"].ToStringEx();
                            ISMEMBER = dr["ISMEMBER"].ToBoolean();
                            FLENGHT = dr["FLENGHT"].ToInt();
                            FFORMAT = dr["FORMATSTRING"].ToStringEx();
                            FCHAR = dr["FCHAR"].ToStringEx().Trim();
                            IsSystem = dr["ISSERIAL"].ToBoolean();
                            FCHARALIGNMENT = dr["FCHARALIGNMENT"].ToStringEx();
                            FCODECONTRAST = dr["FCODECONTRAST"].ToStringEx();


                            switch (dr["FTYPE"].ToStringEx())
                            {
                                case "1":
                                    {
                                        if (ISMEMBER == true) FBillCode = FBillCode + FVALUE;
                                        break;
                                    }
                                case "2":
                                    {
                                        if (ISMEMBER == true)
                                        {
                                            // The text segment is rebuilt each attempt, so a JSON
                                            // value is read again on every try, with the same
                                            // result.
                                            string v = joJSON[FIELDID].ToStringEx();
                                            if (FLENGHT > 0)
                                            {
                                                v = v.SubStringEx(0, FLENGHT, false);

                                                string c = " ";
                                                if (FCHAR != "") c = FCHAR;
                                                if (FCHARALIGNMENT == "R")
                                                {
                                                    v = v.PadRight(FLENGHT, c[0]);
                                                }
                                                else
                                                {
                                                    v = v.PadLeft(FLENGHT, c[0]);
                                                }

                                            }
                                            switch (FFORMAT.ToUpper())
                                            {
                                                case "U":
                                                    v = v.ToUpper();
                                                    break;
                                                case "L":
                                                    v = v.ToLower();
                                                    break;
                                            }
                                            if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                            {
                                                dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                                 context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", v));

                                                if (dtBase.Rows.Count > 0)
                                                {
                                                    v = dtBase.Rows[0]["FCODE"].ToStringEx();
                                                }
                                            }
                                            FBillCode = FBillCode + v;
                                        }
                                        break;
                                    }
                                case "5":
                                    {
                                        if (ISMEMBER == true)
                                        {
                                            // Barcode number segments use the same
                                            // trailing-zero-free format, so they read the same in
                                            // key and code.
                                            decimal d = joJSON[FIELDID].ToDecimal();
                                            string v = d.ToString("0.###################");
                                            if (FLENGHT > 0)
                                            {
                                                v = v.SubStringEx(0, FLENGHT, false);

                                                string c = " ";
                                                if (FCHAR != "") c = FCHAR;
                                                if (FCHARALIGNMENT == "R")
                                                {
                                                    v = v.PadRight(FLENGHT, c[0]);
                                                }
                                                else
                                                {
                                                    v = v.PadLeft(FLENGHT, c[0]);
                                                }

                                            }
                                            switch (FFORMAT.ToUpper())
                                            {
                                                case "U":
                                                    v = v.ToUpper();
                                                    break;
                                                case "L":
                                                    v = v.ToLower();
                                                    break;
                                            }

                                            if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                            {
                                                dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ", context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", v));
                                                if (dtBase.Rows.Count > 0)
                                                {
                                                    v = dtBase.Rows[0]["FCODE"].ToStringEx();
                                                }
                                            }
                                            FBillCode = FBillCode + v;
                                        }
                                        break;
                                    }
                                case "3":
                                    {
                                        if (ISMEMBER == true)
                                        {
                                            // Date segments in the code use NowDate as the
                                            // fallback, matching the key pass.
                                            DateTime wrq = NowDate;
                                            try
                                            {
                                                if (joJSON[FIELDID] != null && !System.Convert.IsDBNull(joJSON[FIELDID]))
                                                {
                                                    wrq = System.Convert.ToDateTime(joJSON[FIELDID]);
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                wrq = NowDate;
                                            }

                                            string v = "";
                                            if (string.IsNullOrEmpty(FFORMAT))
                                            {
                                                v = wrq.ToString("yyyyMMdd");
                                            }
                                            else
                                            {
                                                v = wrq.ToString(FFORMAT);
                                            }
                                            v = v.SubStringEx(0, FLENGHT, true);
                                            if (string.IsNullOrEmpty(FCODECONTRAST) == false)
                                            {
                                                dtBase = context.Database.SqlQuery(@" select T1.FCODE
                                                   from SYS_CODECONTRASTENTRY T1 
                                                     join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID
                                              where T2.FNUMBER=" + context.GetDBParName("@PA1") + " and T1.FVALUE=" + context.GetDBParName("@PA2") + " ",
                                                    context.CreateParameter("@PA1", FCODECONTRAST), context.CreateParameter("@PA2", v));
                                                if (dtBase.Rows.Count > 0)
                                                {
                                                    v = dtBase.Rows[0]["FCODE"].ToStringEx();
                                                }
                                            }
                                            FBillCode = FBillCode + v;
                                        }

                                        break;
                                    }
                                case "4":
                                    {
                                        // The sequence is padded with zeros to FLENGHT; StartNO 3
                                        // with FLENGHT 6 gives "000003".
                                        FBillCode = FBillCode + StartNO.ToString().PadLeft(FLENGHT, '0');
                                        break;
                                    }
                            }
                        }

                        strSql = "";
                        if (KeyList != "")
                        {
                            strSql = GetWhereSql(KeyList, ValueList, "=");
                        }

                        // The candidate barcode is bound as a parameter; the table and column
                        // names come from the caller as text.
                        strSql = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + context.GetDBParName("@PA1") + " " + (strSql == "" ? "" : " and " + strSql);
                        dtBase = context.Database.SqlQuery(strSql, context.CreateParameter("@PA1", FBillCode));
                    } while (dtBase.Rows.Count > 0);

                    // The stored counter is the number issued by this call.
                    sp.FSEQ = StartNO;
                    if (IsAdd == true)
                    {
                        context.Add(sp);
                    }
                    else
                    {
                        context.Update(sp);
                    }

                }
                else
                {
                    // With no barcode rules, the code is the current date followed by a four-digit
                    // counter, restarting each day.
                    string wKeyCode;
                    DateTime dt_nowdate = DateTime.Now;
                    string mFBillCode = dt_nowdate.ToString("yyyyMMdd");
                    wKeyCode = mFBillCode;

                    // The fallback counter is keyed by the program key and the date text, so each
                    // day has its own counter row.
                    var spSelect = context.SYS_BARCODENO.SingleOrDefault(o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(wKeyCode));
                    //查找特定单号规则，和ClassKey关联
                    sysBarCodeNO sp = spSelect;
                    bool IsAdd = true;
                    if (spSelect == null)
                    {
                        sp = new sysBarCodeNO();
                        StartNO = 0;
                        sp.C_YMD = DateTime.Now;
                        sp.UID = Guid.NewGuid().ToString();
                        sp.FINTERID = Guid.NewGuid().ToString();
                        sp.C_USER = LoginInfo.UserID;
                        sp.FCLASSTYPEID = wPrgKey;
                        sp.FBILLCODE = wKeyCode;
                        sp.FSEQ = 0;
                        IsAdd = true;
                    }
                    else
                    {
                        StartNO = spSelect.FSEQ;
                        IsAdd = false;
                    }

                    int attempts = 0;
                    do
                    {
                        StartNO = StartNO + 1;
                        attempts = attempts + 1;
                        // This fallback allows up to 3000 candidates, three times the cap used
                        // elsewhere, before giving up without saving.
                        if (attempts > 3000) throw new Exception("单据编号已经循环超过3千次，有可能是死循环！");

                        // Past 9999 the suffix grows to five digits, because PadLeft never
                        // truncates.
                        FBillCode = mFBillCode + StartNO.ToString().PadLeft(4, '0');

                        strSql = "";
                        if (KeyList != "")
                        {
                            strSql = GetWhereSql(KeyList, ValueList, "=");
                        }

                        strSql = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + context.GetDBParName("@PA1") + " " + (strSql == "" ? "" : " and " + strSql);
                        // The probe result is stored in dt, which this branch does not use again.
                        dt = context.Database.SqlQuery(strSql, context.CreateParameter("@PA1", FBillCode));
                    } while (dt.Rows.Count > 0);

                    sp.FSEQ = StartNO;
                    if (IsAdd == true)
                    {
                        context.Add(sp);
                    }
                    else
                    {
                        context.Update(sp);
                    }
                }
                // One SaveChanges writes the barcode counter; the barcode itself is left for the
                // caller to store.
                context.SaveChanges();
                return FBillCode;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion




        /// <summary>
        /// Builds the extra conditions for the existence probe from parallel comma-separated lists
        /// of columns and values, joined with "and". The result is appended after another condition
        /// in the probe query.
        /// </summary>
        private string GetWhereSql(string KeyList, string ValueList, string flg_Type)
        {
            // Blank or whitespace-only KeyList gives an always-true condition. The generators skip
            // this call for an exactly empty KeyList, so this case is reached only when KeyList
            // holds only spaces.
            if (KeyList.Trim() == "") return " 1=1 ";


            string[] gKeyList = null;
            string[] gValueList = null;
            string[] gField = null;
            string[] gType = null;


            string wSignal = "";
            string strFType = "";
            // An empty flg_Type makes every comparison ">="; the generators always pass "=".
            if (flg_Type != "") { strFType = flg_Type; } else { strFType = ">="; }


            // Split does not trim, so "A, B" gives the column " B" and "1, 2" the value " 2".
            // Lists of different lengths are allowed: only as many pairs as the shorter list holds
            // are used.
            gKeyList = KeyList.Split(',');
            gValueList = ValueList.Split(',');

            gField = new string[gKeyList.GetLength(0)];
            gType = new string[gKeyList.GetLength(0)];

            string LTemp;


            for (int i = 0; i < gKeyList.GetLength(0); i++)
            {
                LTemp = gKeyList[i];

                // Entries shorter than three characters or without '(' are text columns of type C.
                // Otherwise the last three characters are the type suffix and the column is
                // everything before it.
                if (LTemp.Length < 3 || LTemp.IndexOf('(') < 0)
                {
                    gField[i] = LTemp;
                    gType[i] = "C";
                }
                else
                {
                    // The type letter is the middle character of the three-character suffix:
                    // "FQTY(N)" gives column "FQTY" and type "N". The suffix is taken as exactly
                    // three characters, so "F(NN)" gives column "F(" and type "N".
                    gField[i] = LTemp.Substring(0, LTemp.Length - 3);
                    gType[i] = LTemp.Substring(LTemp.Length - 2, 1);
                }

            }

            // The first pair starts the string and each later pair is prefixed with " and ".
            // KeyList "FTYPE,FQTY(N)" with ValueList "A,5" and "=" gives " FTYPE='A'  and FQTY=5
            // ".
            for (int i = 0; i < gKeyList.GetLength(0) && i < gValueList.GetLength(0); i++)
            {
                if (i == 0)
                {
                    // Types C and D become quoted literals with embedded single quotes doubled, so
                    // it's becomes 'it''s'. The letter is compared after TypeExtend.ToUpperEx.
                    if (TypeExtend.ToUpperEx(gType[i]) == "C" || TypeExtend.ToUpperEx(gType[i]) == "D")
                    {
                        wSignal = " " + gField[i] + strFType + "'" + gValueList[i].Replace("'", "''") + "' ";
                    }
                    else
                    {
                        // All other type letters pass through ToSqlNumber, which leaves numeric
                        // text unquoted and quotes anything else.
                        wSignal = " " + gField[i] + strFType + "" + ToSqlNumber(gValueList[i]) + " ";
                    }
                }
                else
                {
                    if (TypeExtend.ToUpperEx(gType[i]) == "C" || TypeExtend.ToUpperEx(gType[i]) == "D")
                    {
                        wSignal = wSignal + " and " + gField[i] + strFType + "'" + gValueList[i].Replace("'", "''") + "' ";
                    }
                    else
                    {
                        wSignal = wSignal + " and " + gField[i] + strFType + "" + ToSqlNumber(gValueList[i]) + " ";
                    }
                }
            }
            // Split always returns at least one element and KeyList is not blank here, so at least
            // one condition is built and the result is never empty.
            return wSignal;
        }

        /// <summary>
        /// Lets a value into the SQL text unquoted only when it parses as a decimal under the
        /// invariant culture with NumberStyles.Number: a sign, '.', thousands separators and
        /// surrounding spaces are accepted, exponents are not.
        /// </summary>
        private static string ToSqlNumber(string value)
        {
            // "12.5" and " 5" are returned unchanged, while "1e3" fails the parse and becomes
            // '1e3', with any single quotes doubled.
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _)) return value;
            return "'" + value.Replace("'", "''") + "'";
        }
    }

}

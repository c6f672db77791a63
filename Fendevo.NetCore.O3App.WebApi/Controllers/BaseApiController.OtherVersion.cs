/*
 * Base for the API controllers: wraps action bodies so each call is timed and logged, with
 * exceptions either turned into a failed BaseResponse (TryProcess) or logged and rethrown
 * (LogWrapper). It decodes the caller's login from the bearer token and generates document, batch
 * and barcode numbers. Each generator reads the ordered rule segments of a key and joins the
 * ISSERIAL segments into a counter key, then loads or creates that counter. It raises the sequence
 * and assembles the ISMEMBER segments until the candidate is absent from the target table, then
 * saves the sequence. The generators open their context from LoginInfo, so they need a request
 * with an Authorization header.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.WebApi.Models;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.Data;
using Fendevo.Data.Model;
using Microsoft.EntityFrameworkCore;

namespace Fendevo.NetCore.O3App.WebApi.Controllers
{
    /// <summary>
    /// The type parameter is the concrete derived controller itself. It only feeds
    /// ILogger&lt;TController&gt;, so log entries carry the derived controller's category.
    /// </summary>
    public abstract class BaseApiController<TController> : Controller
                         where TController : BaseApiController<TController>
    {
        protected ILogger Logger { get; }
        public IMapper Mapper { get; }

        /// <summary>
        /// Filled on first use of LoginInfo. ASP.NET Core creates a controller instance per request
        /// by default, so the token is decoded at most once per request.
        /// </summary>
        private LoginRequest _loginInfo = null;

        /// <summary>
        /// A static field of a generic class exists once per closed type, but the object stored
        /// here is the single Type instance of sysListCodeNO. Every controller derived from this
        /// class, whatever its TController, therefore serialises document numbering on the same
        /// object. Monitor only coordinates threads of this process, so the lock covers nothing
        /// beyond it.
        /// </summary>
        private static readonly object _billNoLock = typeof(sysListCodeNO);

        /// <summary>
        /// A null mapper throws ArgumentNullException at once; the logger goes through
        /// Guard.ArgumentNotNull.
        /// </summary>
        public BaseApiController(IMapper mapper, ILogger<TController> logger)
        {
            Mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            Logger = Guard.ArgumentNotNull(logger, nameof(logger)); ;
        }

        /// <summary>
        /// 获取用户信息（会对令牌进行解密）
        /// </summary>
        public LoginRequest LoginInfo
        {
            get
            {
                // The decode is lazy. Actions that never touch LoginInfo or the numbering methods
                // never read the Authorization header at all.
                if (_loginInfo == null)
                {
                    // Drops the first seven characters, the length of the "Bearer " scheme prefix,
                    // and passes the rest to TokenAuthenticationService.GetLoinInfo. A header
                    // shorter than seven characters makes Substring throw. A null result is not
                    // kept as a cached value, because the null check above decodes again on the
                    // next access.
                    string token = Request.Headers["Authorization"].ToStringEx().Substring(7);
                    _loginInfo = TokenAuthenticationService.GetLoinInfo(token);
                }
                return _loginInfo;
            }

        }

        /// <typeparam name="TIn">输入类型</typeparam>
        /// <typeparam name="TOut">输出类型</typeparam>
        /// <param name="coreProcess">具体执行</param>
        /// <param name="input">输入参数实体</param>
        /// <param name="requestId">自定义请求的唯一标识</param>
        /// <param name="callerName">自动获取调用者的方法名</param>
        protected async Task<BaseResponse<TOut>> TryProcess<TIn, TOut>(Func<TIn, Task<TOut>> coreProcess, TIn input, string requestId = "", [CallerMemberName] string callerName = "")
        {
           
            // A null input returns straight away: coreProcess is never called, nothing is logged
            // and StatusCode keeps its default. For a value-type TIn this comparison is always
            // false, so the check only affects reference and nullable inputs.
            if(input==null)
            {
                return new BaseResponse<TOut>() { Success = false, Message = "参数不能为空" };
            }

            var extraInfo = new Dictionary<string, object>();

            Stopwatch stopwatch = new Stopwatch();
            var response = new BaseResponse<TOut>();
            // callerName is filled in by the compiler with the calling member's name, so the log
            // line names the controller action without the action passing it.
            Logger.Info("RequestStart：接收到请求信息开始！", requestId, "", callerName);
            try
            {
                // Restart zeroes and starts the watch in one step, so the timing covers only
                // coreProcess and not the logging before it.
                stopwatch.Restart();
                // Awaiting a faulted task rethrows its first inner exception rather than an
                // AggregateException. An O3AppException thrown inside coreProcess therefore
                // reaches its own catch below. An AggregateException arrives only when coreProcess
                // throws one itself, for example after blocking on .Result or .Wait().
                response.Data = await coreProcess.Invoke(input);
                // Success, Message and StatusCode are set only after the await completes, so a
                // throwing coreProcess never leaves a half-filled success response.
                response.Success = true;
                response.Message = "执行成功";
                response.StatusCode = StatusCodes.Success.ToInt32();
                stopwatch.Stop();
                Logger.Info(extraInfo, requestId, "", callerName);
            }
            catch (O3AppException ex)
            {
                // O3AppException is the expected business failure. Its message and its own
                // StatusCode go straight into the response, and it is logged as a warning rather
                // than an error.
                response.Success = false;
                response.Message = ex.Message;
                response.StatusCode = ex.StatusCode;
                // When Additional is set it must be a TOut. Any other type makes this cast throw
                // InvalidCastException out of the catch block, and the caller then receives that
                // exception instead of a response.
                response.Data = ex.Additional != null ? (TOut)ex.Additional : default(TOut);
                stopwatch.Stop();
                Logger.Warn(ex, extraInfo, requestId, "", callerName);
            }
            catch (AggregateException ex)
            {
                response.Success = false;
                // Flatten pulls nested aggregates into one list, so an aggregate holding "a" and
                // an inner aggregate holding "b" gives the message "a;b".
                response.Message = string.Join(';', ex.Flatten().InnerExceptions.Select(ie => ie.Message));
                response.StatusCode = StatusCodes.InternalServerError.ToInt32();
                stopwatch.Stop();
                Logger.Error(ex, extraInfo, requestId, "", callerName);
            }
            catch (Exception ex)
            {
                // Any other exception is reported with its own message and the internal-error
                // status. The catch clauses must stay in this order, because a general catch
                // placed before a more specific one does not compile.
                response.Success = false;
                response.Message = ex.Message;
                response.StatusCode = StatusCodes.InternalServerError.ToInt32();
                stopwatch.Stop();
                Logger.Error(ex, extraInfo, requestId, "", callerName);
            }
            return response;
        }

        /// <summary>
        /// The same contract as the typed TryProcess, for actions that return nothing: the response
        /// carries no Data. On every outcome the log entry holds the request, the elapsed
        /// milliseconds and the response.
        /// </summary>
        protected async Task<BaseResponse> TryProcess<TIn>(Func<TIn, Task> coreProcess, TIn input, string requestId = "", [CallerMemberName] string callerName = "")
        {
            if (input == null)
            {
                // As in the typed overload, a null input returns a failed response without calling
                // coreProcess or logging anything.
                return new BaseResponse() { Success = false, Message = "参数不能是空" };
            }

            var extraInfo = new Dictionary<string, object>();
            // The input object itself is stored, not a copy made here, so the log shows the
            // request as it stands when the entry is written.
            extraInfo.Add("Request", input);
            Stopwatch stopwatch = new Stopwatch();
            BaseResponse response = new BaseResponse();
            try
            {
                stopwatch.Restart();
                await coreProcess.Invoke(input);
                response.Success = true;
                response.Message = "执行成功";
                response.StatusCode = StatusCodes.Success.ToInt32();
                
                stopwatch.Stop();
                // Elapsed is added as a string of whole milliseconds, read after Stop, so it
                // covers only coreProcess.
                extraInfo.Add("Elapsed", stopwatch.ElapsedMilliseconds.ToString());
                extraInfo.Add("Response", response);
                Logger.Info(extraInfo, requestId, "", callerName);
            }
            catch (O3AppException ex)
            {
                // There is no Data in this response type, so an O3AppException's Additional is not
                // used here.
                response.Success = false;
                response.Message = ex.Message;
                response.StatusCode = ex.StatusCode;

                stopwatch.Stop();
                extraInfo.Add("Elapsed", stopwatch.ElapsedMilliseconds.ToString());
                extraInfo.Add("Response", response);
                Logger.Warn(ex, extraInfo, requestId, "", callerName);
            }
            catch (AggregateException ex)
            {
                // Each catch records Elapsed and Response before logging, so failed calls are
                // timed just like successful ones.
                response.Success = false;
                response.Message = string.Join(';', ex.Flatten().InnerExceptions.Select(ie => ie.Message));
                response.StatusCode = StatusCodes.InternalServerError.ToInt32();

                stopwatch.Stop();
                extraInfo.Add("Elapsed", stopwatch.ElapsedMilliseconds.ToString());
                extraInfo.Add("Response", response);
                Logger.Error(ex, extraInfo, requestId, "", callerName);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
                response.StatusCode = StatusCodes.InternalServerError.ToInt32();

                stopwatch.Stop();
                extraInfo.Add("Elapsed", stopwatch.ElapsedMilliseconds.ToString());
                extraInfo.Add("Response", response);
                Logger.Error(ex, extraInfo, requestId, "", callerName);
            }
            return response;
        }

        /// <summary>
        /// Times and logs coreProcess but does not handle failures for the caller. The result is
        /// passed back unchanged. Any exception is logged, O3AppException as a warning and others
        /// as errors, and then rethrown with throw;, which keeps the original stack trace. Input is
        /// not checked for null.
        /// </summary>
        protected async Task<TOut> LogWrapper<TIn, TOut>(Func<TIn, Task<TOut>> coreProcess, TIn input, string requestId = "", [CallerMemberName] string callerName = "")
        {
            var extraInfo = new Dictionary<string, object>();
            // The request is recorded before the call, so it appears in the log even when
            // coreProcess throws.
            extraInfo.Add("Request", input);
            Stopwatch stopwatch = new Stopwatch();
            TOut response;
            try
            {
                stopwatch.Restart();
                response = await coreProcess.Invoke(input);
                stopwatch.Stop();
                extraInfo.Add("Elapsed", stopwatch.ElapsedMilliseconds.ToString());
                extraInfo.Add("Response", response);
                Logger.Info(extraInfo, requestId, "", callerName);
            }
            catch (O3AppException ex)
            {
                stopwatch.Stop();
                extraInfo.Add("Elapsed", stopwatch.ElapsedMilliseconds.ToString());
                Logger.Warn(ex, extraInfo, requestId, "", callerName);
                // Rethrowing leaves the decision on how to report the failure to the caller, for
                // example an outer TryProcess.
                throw;
            }
            catch (AggregateException ex)
            {

                stopwatch.Stop();
                extraInfo.Add("Elapsed", stopwatch.ElapsedMilliseconds.ToString());
                Logger.Error(ex, extraInfo, requestId, "", callerName);
                throw;
            }
            catch (Exception ex)
            {

                stopwatch.Stop();
                extraInfo.Add("Elapsed", stopwatch.ElapsedMilliseconds.ToString());
                Logger.Error(ex, extraInfo, requestId, "", callerName);
                throw;
            }
            return response;
        }

        /// <summary>
        /// Returns the next free number for form key wPrgKey. It builds the number from the
        /// SYS_LISTCODEENTRY rules and the header values in strJSON, and checks it against
        /// FBillNOField of TableName, optionally narrowed by KeyList and ValueList. The counter row
        /// in SYS_LISTCODENO, keyed by wPrgKey and the key code, is created or advanced and saved.
        /// Nothing is inserted into TableName itself.
        /// </summary>
        protected string CreateBilllNO(string strJSON, string wPrgKey, string TableName, string FBillNOField, string KeyList, string ValueList)
        {
            // The context is opened on LoginInfo's database alias and user, and is disposed when
            // the method returns, whether it succeeds or fails.
            using var _ctx = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // strJSON must be a JSON object, because an array or a scalar makes this cast
                // throw. Header fields are read by name with mParms[FIELDID], and a FIELDID
                // missing from the JSON yields a null token.
                var mParms = (JObject)JsonConvert.DeserializeObject(strJSON);
                string wSQL = "";
                string wFieldID = "";
                string wFieldValue = "";
                string wFormatString = "";
                string wWildcardChar = "";
                string wCharAlignment = "";
                int wLenght = 0;
                string wKeyCode = "";
                bool wIsSerial, wIsMember = false;

                DataTable dt = null;
                // Rules are read in FENTRYID order, and that order fixes the order of the segments
                // both in the counter key and in the number.
                dt = _ctx.Database.SqlQuery(" select * from SYS_LISTCODEENTRY where FCLASSTYPEID =" + _ctx.GetDBParName("@PA1") + " order by FENTRYID ", new object[] { _ctx.CreateParameter("@PA1", wPrgKey) });
                // The lock is taken after the rules are read and held until the counter is saved.
                // Within this process, two callers therefore cannot read the same FSEQ and hand
                // out the same number.
                System.Threading.Monitor.Enter(_billNoLock);
                bool NewFlg = true;
                // TestDate is read once per call, so every date segment that falls back to the
                // current time uses the same instant in both the key pass and the number pass.
                DateTime TestDate = DateTime.Now;
                int SeqValue = 0;
                // With no rule rows for wPrgKey the method uses the day-based scheme in the else
                // branch instead.
                if (dt.Rows.Count > 0)
                {
                    wKeyCode = "";
                    // The first pass joins only the ISSERIAL segments into wKeyCode, which selects
                    // the counter. A date segment in the key starts a new counter, and so a
                    // sequence from 1, whenever the formatted date changes. With no ISSERIAL
                    // segment at all, wKeyCode stays empty and the single counter for wPrgKey
                    // never restarts.
                    foreach (DataRow row in dt.Rows)
                    {
                        // Each rule row's settings are copied into the w variables before the
                        // FTYPE switch, and each case reads only the ones its segment type needs.
                        wFieldID = row["FIELDID"].ToStringEx();
                        wFieldValue = row["FVALUE"].ToStringEx();
                        wIsSerial = row["ISSERIAL"].ToBoolean();
                        wLenght = row["FLENGHT"].ToInt();
                        wFormatString = row["FORMATSTRING"].ToStringEx();
                        wWildcardChar = row["FCHAR"].ToStringEx().Trim();
                        wIsMember = row["ISMEMBER"].ToBoolean();
                        wCharAlignment = row["FCHARALIGNMENT"].ToStringEx();
                        var wCodeContrast = row["FCODECONTRAST"].ToStringEx();
                        switch (row["FTYPE"].ToStringEx())
                        {
                            // A static segment adds its FVALUE text unchanged.
                            case "1": //静态字符
                                if (wIsSerial)
                                    wKeyCode = wKeyCode + wFieldValue;
                                break;
                            case "2"://来自表头的字符
                                if (wIsSerial)
                                {
                                    // The header value is read as text. FLENGHT of 0 or less skips
                                    // sizing. Otherwise the value goes through SubStringEx with
                                    // FLENGHT and is then padded up to FLENGHT.
                                    var fValue = mParms[wFieldID].ToStringEx();
                                    if (wLenght > 0)
                                    {
                                        fValue = fValue.SubStringEx(0, wLenght, false);
                                        string wFieldCharSub = " ";
                                        // FCHAR is trimmed before this test, so an empty or blank
                                        // FCHAR pads with a space, and only its first character is
                                        // used. For example, FCHAR "0" pads "AB" to "00AB" for
                                        // FLENGHT 4.
                                        if (wWildcardChar != "")
                                            wFieldCharSub = wWildcardChar;
                                        // FCHARALIGNMENT "R" pads on the right, so "AB" becomes
                                        // "AB00". Any other value, including empty, pads on the
                                        // left.
                                        if (wCharAlignment == "R")//右充
                                            fValue = fValue.PadRight(wLenght, wFieldCharSub[0]);
                                        else
                                            fValue = fValue.PadLeft(wLenght, wFieldCharSub[0]);
                                    }
                                    // FORMATSTRING U or L, in either case, upper- or lower-cases
                                    // the padded text; any other value leaves it as it is.
                                    switch (wFormatString.ToUpper())
                                    {
                                        case "U":
                                            fValue = fValue.ToUpper();
                                            break;
                                        case "L":
                                            fValue = fValue.ToLower();
                                            break;
                                        default:
                                            break;
                                    }

                                    //如果来自代码转换
                                    if (!string.IsNullOrEmpty(wCodeContrast))
                                    {
                                        // Code contrast runs last, on the padded and cased text.
                                        // The text is looked up as FVALUE in the SYS_CODECONTRAST
                                        // entries whose FNUMBER equals FCODECONTRAST and is
                                        // replaced by that entry's FCODE; with no match the text
                                        // is kept. Mapping tables must therefore list values in
                                        // their padded, cased form.
                                        DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FInterID=T2.FInterID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +  _ctx.GetDBParName("@PA2") + "  ",new object[] { _ctx.CreateParameter("@PA1", wCodeContrast) ,  _ctx.CreateParameter("@PA2", fValue) });
                                        if (dTable.Rows.Count > 0)
                                            fValue = dTable.Rows[0]["FCODE"].ToStringEx();

                                    }
                                    wKeyCode = wKeyCode + fValue;

                                }
                                break;
                            case "5"://来自表头数字
                                if (wIsSerial)
                                {
                                    // Numeric header values are converted with ToDecimal and
                                    // printed with a custom format that drops trailing zeros, and
                                    // drops the decimal point when nothing follows it. So 12.50
                                    // prints as 12.5 and 3.00 as 3, and the separator follows the
                                    // current culture.
                                    var fValue = mParms[wFieldID].ToDecimal();
                                    var fValueStr = fValue.ToString("0.###################");
                                    if (wLenght > 0)
                                    {
                                        fValueStr = fValueStr.SubStringEx(0, wLenght, false);
                                        string wFieldCharSub = " ";
                                        if (wWildcardChar != "")
                                            wFieldCharSub = wWildcardChar;
                                        if (wCharAlignment == "R")//右充
                                            fValueStr = fValueStr.PadRight(wLenght, wFieldCharSub[0]);
                                        else
                                            fValueStr = fValueStr.PadLeft(wLenght, wFieldCharSub[0]);
                                    }

                                    switch (wFormatString.ToUpper())
                                    {
                                        case "U":
                                            fValueStr = fValueStr.ToUpper();
                                            break;
                                        case "L":
                                            fValueStr = fValueStr.ToLower();
                                            break;
                                        default:
                                            break;
                                    }

                                    //如果来自代码转换
                                    if (!string.IsNullOrEmpty(wCodeContrast))
                                    {
                                        DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] { _ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fValueStr) });
                                        if (dTable.Rows.Count > 0)
                                            fValueStr = dTable.Rows[0]["FCODE"].ToStringEx();

                                    }

                                    wKeyCode = wKeyCode + fValueStr;
                                }

                                break;
                            // The sequence segment is left out of the counter key, so the key does
                            // not change as the sequence grows.
                            case "4"://流水号
                                break;
                            case "3"://日期
                                if (wIsSerial)
                                {
                                    // A date segment takes the header field when it is present and
                                    // convertible. A missing field or any conversion failure falls
                                    // back to TestDate.
                                    var fValue = TestDate;
                                    try
                                    {
                                        // Convert.IsDBNull is false for every JSON token, so this
                                        // guard only skips a missing field. Everything else is
                                        // left to the conversion and its catch.
                                        if (mParms[wFieldID] != null && !Convert.IsDBNull(mParms[wFieldID]))
                                            fValue = Convert.ToDateTime(mParms[wFieldID]);
                                    }
                                    catch (Exception ex)
                                    {
                                        fValue = TestDate;
                                    }
                                    string fDate = "";
                                    // Without FORMATSTRING the date prints as yyyyMMdd. Otherwise
                                    // FORMATSTRING is used as a .NET date format, so yyMM gives a
                                    // four-character year-and-month text.
                                    if (string.IsNullOrEmpty(wFormatString))
                                        fDate = fValue.ToString("yyyyMMdd");
                                    else
                                        fDate = fValue.ToString(wFormatString);
                                    //必须从右截取
                                    fDate = fDate.SubStringEx(0, wLenght, true);
                                    //如果来自代码转换
                                    if (!string.IsNullOrEmpty(wCodeContrast))
                                    {
                                        DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] {_ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fDate) });
                                        if (dTable.Rows.Count > 0)
                                            fDate = dTable.Rows[0]["FCODE"].ToStringEx();

                                    }
                                    wKeyCode = wKeyCode + fDate;
                                }

                                break;
                            default:
                                break;
                        }

                    }

                   
                    // SingleOrDefault requires the (FCLASSTYPEID, FBILLCODE) pair to be unique. No
                    // matching row starts a new counter, and two matching rows make it throw.
                    var sysListCodeNo = _ctx.SYS_LISTCODENO.SingleOrDefault(o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(wKeyCode));
                    if (sysListCodeNo == null)
                    {
                        // A new counter starts at FSEQ 0, so the first number issued uses sequence
                        // 1. The counter is only added to the context after a free number has been
                        // found.
                        sysListCodeNo = new sysListCodeNO();
                        SeqValue = 0;
                        sysListCodeNo.C_YMD = DateTime.Now;
                        sysListCodeNo.UID = Guid.NewGuid().ToString();
                        sysListCodeNo.FINTERID = Guid.NewGuid().ToString();
                        sysListCodeNo.C_USER = LoginInfo.UserID;
                        sysListCodeNo.FCLASSTYPEID = wPrgKey;
                        sysListCodeNo.FBILLCODE = wKeyCode;
                        sysListCodeNo.FSEQ = 0;

                        NewFlg = true;
                    }
                    else
                    {
                        // An existing counter resumes from its stored FSEQ, which is the last
                        // sequence handed out for this key.
                        SeqValue = sysListCodeNo.FSEQ;
                        NewFlg = false;
                    }

                    // flgCount caps the search at 1000 candidates. The cap matters when the number
                    // does not vary with the sequence, such as a rule set with no sequence
                    // segment. There, every pass builds the same taken number, and without the cap
                    // the loop would never end.
                    int flgCount = 0;
                    while (true)
                    {
                        SeqValue = SeqValue + 1;
                        flgCount = flgCount + 1;
                        if (flgCount > 1000)
                            throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");
                        // Each candidate is rebuilt from scratch. The ISMEMBER segments are
                        // formatted again, code-contrast queries included, and joined with the
                        // current sequence into wSQL.
                        wSQL = "";
                        // The rule rows are walked again from the same DataTable. Only the
                        // code-contrast lookups hit the database again on each pass.
                        foreach (DataRow row in dt.Rows)
                        {
                            wFieldID = row["FIELDID"].ToStringEx();
                            wFieldValue = row["FVALUE"].ToStringEx();
                            wIsSerial = row["ISSERIAL"].ToBoolean();
                            wLenght = row["FLENGHT"].ToInt();
                            wFormatString = row["FORMATSTRING"].ToStringEx();
                            wWildcardChar = row["FCHAR"].ToStringEx().Trim();
                            wIsMember = row["ISMEMBER"].ToBoolean();
                            wCharAlignment = row["FCHARALIGNMENT"].ToStringEx();
                            var wCodeContrast = row["FCODECONTRAST"].ToStringEx();
                            switch (row["FTYPE"].ToStringEx())
                            {
                                case "1": //静态字符
                                    // In this pass ISMEMBER decides which segments appear in the
                                    // number, so a segment can sit in the key, in the number, or
                                    // in both.
                                    if (wIsMember)
                                        wSQL = wSQL + wFieldValue;
                                    break;
                                case "2"://来自表头的字符
                                    if (wIsMember)
                                    {
                                        // Header text in the number pass is sized, padded, cased
                                        // and mapped exactly as in the key pass. A segment flagged
                                        // both ISSERIAL and ISMEMBER therefore adds the same text
                                        // to the key and to the number.
                                        var fValue = mParms[wFieldID].ToStringEx();
                                        if (wLenght > 0)
                                        {
                                            fValue = fValue.SubStringEx(0, wLenght, false);
                                            string wFieldCharSub = " ";
                                            if (wWildcardChar != "")
                                                wFieldCharSub = wWildcardChar;
                                            if (wCharAlignment == "R")//右充
                                                fValue = fValue.PadRight(wLenght, wFieldCharSub[0]);
                                            else
                                                fValue = fValue.PadLeft(wLenght, wFieldCharSub[0]);
                                        }
                                        switch (wFormatString.ToUpper())
                                        {
                                            case "U":
                                                fValue = fValue.ToUpper();
                                                break;
                                            case "L":
                                                fValue = fValue.ToLower();
                                                break;
                                            default:
                                                break;
                                        }

                                        //如果来自代码转换
                                        if (!string.IsNullOrEmpty(wCodeContrast))
                                        {
                                            DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] {_ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fValue) });
                                            if (dTable.Rows.Count > 0)
                                                fValue = dTable.Rows[0]["FCODE"].ToStringEx();

                                        }
                                        wSQL = wSQL + fValue;

                                    }
                                    break;
                                case "5"://来自表头数字
                                    if (wIsMember)
                                    {
                                        // Numbers print with the same format as in the key pass,
                                        // so 3.00 adds 3 and 12.50 adds 12.5 before any padding.
                                        var fValue = mParms[wFieldID].ToDecimal();
                                        var fValueStr = fValue.ToString("0.###################");
                                        if (wLenght > 0)
                                        {
                                            fValueStr = fValueStr.SubStringEx(0, wLenght, false);
                                            string wFieldCharSub = " ";
                                            if (wWildcardChar != "")
                                                wFieldCharSub = wWildcardChar;
                                            if (wCharAlignment == "R")//右充
                                                fValueStr = fValueStr.PadRight(wLenght, wFieldCharSub[0]);
                                            else
                                                fValueStr = fValueStr.PadLeft(wLenght, wFieldCharSub[0]);
                                        }

                                        switch (wFormatString.ToUpper())
                                        {
                                            case "U":
                                                fValueStr = fValueStr.ToUpper();
                                                break;
                                            case "L":
                                                fValueStr = fValueStr.ToLower();
                                                break;
                                            default:
                                                break;
                                        }

                                        //如果来自代码转换
                                        if (!string.IsNullOrEmpty(wCodeContrast))
                                        {
                                            DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] {_ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fValueStr) });
                                            if (dTable.Rows.Count > 0)
                                                fValueStr = dTable.Rows[0]["FCODE"].ToStringEx();

                                        }

                                        wSQL = wSQL + fValueStr;
                                    }
                                    break;
                                case "4"://流水号
                                    // The sequence always appears in the number, whatever ISMEMBER
                                    // says, left-padded with zeros to FLENGHT: 7 with FLENGHT 4
                                    // gives 0007. PadLeft never truncates, so 12345 stays five
                                    // digits, and FLENGHT 0 adds no padding.
                                    wSQL = wSQL + SeqValue.ToString().PadLeft(wLenght, '0');
                                    break;
                                case "3"://日期
                                    if (wIsMember)
                                    {
                                        // Date segments here fall back to the same TestDate as the
                                        // key pass. A key and a number that both show the current
                                        // date therefore agree within one call, even across
                                        // midnight.
                                        var fValue = TestDate;
                                        try
                                        {
                                            if (mParms[wFieldID] != null && !Convert.IsDBNull(mParms[wFieldID]))
                                                fValue = Convert.ToDateTime(mParms[wFieldID]);
                                        }
                                        catch (Exception ex)
                                        {
                                            fValue = TestDate;
                                        }

                                        // The formatted date is then cut to FLENGHT from the
                                        // right, so with FLENGHT 6 a yyyyMMdd date keeps its last
                                        // six characters and drops the century.
                                        string fDate = "";
                                        if (string.IsNullOrEmpty(wFormatString))
                                            fDate = fValue.ToString("yyyyMMdd");
                                        else
                                            fDate = fValue.ToString(wFormatString);

                                        //必须从右截取
                                        fDate = fDate.SubStringEx(0, wLenght, true);
                                        //如果来自代码转换
                                        if (!string.IsNullOrEmpty(wCodeContrast))
                                        {
                                            DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] {_ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fDate) });
                                            if (dTable.Rows.Count > 0)
                                                fDate = dTable.Rows[0]["FCODE"].ToStringEx();

                                        }
                                        wSQL = wSQL + fDate;
                                    }

                                    break;
                                default:
                                    break;
                            }

                           
                        }
                    
                        string wKeyWhereSql = "";
                        // The extra filter is built from KeyList and ValueList with "=".
                        // Uniqueness is then checked only among rows that match those key values,
                        // for example one company. An empty KeyList checks the whole table.
                        if (KeyList != "")
                            wKeyWhereSql = GetWhereSql(KeyList, ValueList, "=");
                        // TableName and FBillNOField are joined into the SQL text as given, while
                        // the candidate number is passed as the @PA1 parameter.
                        var mSQL = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + _ctx.GetDBParName("@PA1") + " " +(wKeyWhereSql == "" ? "" : " and " + wKeyWhereSql);
                        DataTable dtCount = _ctx.Database.SqlQuery(mSQL, new object[] { _ctx.CreateParameter("@PA1", wSQL) });
                        // A hit means the number is taken, so the loop moves on to the next
                        // sequence. Numbers skipped this way are never revisited, and the loop
                        // stops at the first free one.
                        if (dtCount.Rows.Count > 0)
                        {
                        }
                        else
                        {
                            
                            // Leaves the loop on the first free candidate, so wSQL holds the
                            // number that is returned.
                            break;
                        }
                    }

                    // Storing the used sequence makes the next call start one above it. For
                    // example, a counter at FSEQ 6 whose 0007 was taken and whose 0008 was free is
                    // saved as 8.
                    sysListCodeNo.FSEQ = SeqValue;
                    // Add inserts a counter created in this call, and Update writes the advanced
                    // FSEQ of an existing one. Both take effect only at SaveChanges.
                    if (NewFlg)
                        _ctx.Add(sysListCodeNo);
                    else
                        _ctx.Update(sysListCodeNo);
                }
                else
                {
                    // The fallback when wPrgKey has no rules: the counter key is the current
                    // yyyyMMdd text, so the sequence restarts each day. The number is that text
                    // followed by a four-digit sequence, so sequence 7 gives the eight date digits
                    // followed by 0007.
                    string mFBillCode = DateTime.Now.ToString("yyyyMMdd");
                    // The day counter is looked up by wPrgKey and the day text in the same
                    // SYS_LISTCODENO table as the rule-based counters.
                    var sysListCodeNo = _ctx.SYS_LISTCODENO.SingleOrDefault(o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(mFBillCode));
                    if (sysListCodeNo == null)
                    {
                        sysListCodeNo = new sysListCodeNO();
                        SeqValue = 0;
                        sysListCodeNo.C_YMD = DateTime.Now;
                        sysListCodeNo.UID = Guid.NewGuid().ToString();
                        sysListCodeNo.FINTERID = Guid.NewGuid().ToString();
                        sysListCodeNo.C_USER = LoginInfo.UserID;
                        sysListCodeNo.FCLASSTYPEID = wPrgKey;
                        sysListCodeNo.FBILLCODE = mFBillCode;
                        sysListCodeNo.FSEQ = 0;

                        NewFlg = true;
                    }
                    else
                    {
                        // An existing day counter continues where the last call of that day
                        // stopped.
                        SeqValue = sysListCodeNo.FSEQ;
                        NewFlg = false;
                    }
                    // The same 1000-candidate cap applies to the day-based fallback.
                    int flgCount = 0;
                    while (true)
                    {
                        SeqValue = SeqValue + 1;
                        flgCount = flgCount + 1;
                        if (flgCount > 1000)
                            throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");
                        // Past 9999 the sequence grows to five digits, because PadLeft does not
                        // truncate.
                        wSQL = mFBillCode + SeqValue.ToString().PadLeft(4, '0');
                        string wKeyWhereSql = "";
                        if (KeyList != "")
                            wKeyWhereSql = GetWhereSql(KeyList, ValueList, "=");
                        DataTable dtCount = null;
                        var mSQL = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + _ctx.GetDBParName("@PA1") + " " +(wKeyWhereSql == "" ? "" : " and " + wKeyWhereSql);
                        dtCount = _ctx.Database.SqlQuery(mSQL, new object[] { _ctx.CreateParameter("@PA1", wSQL) });
                        if (dtCount.Rows.Count > 0)
                        {
                        }
                        else
                        {
                           
                            break;
                        }
                    }

                    sysListCodeNo.FSEQ = SeqValue;
                    if (NewFlg)
                        _ctx.Add(sysListCodeNo);
                    else
                        _ctx.Update(sysListCodeNo);

                }

                // SaveChanges inserts or updates the counter row while the lock is still held, and
                // only after that is the lock released.
                _ctx.SaveChanges();
                System.Threading.Monitor.Exit(_billNoLock);
                return wSQL;
            }
            catch (Exception ex)
            {
                // On any failure the lock is released only if this thread holds it. This covers
                // failures both before Monitor.Enter and after it, so a failed call does not leave
                // other numbering calls waiting.
                if (System.Threading.Monitor.IsEntered(_billNoLock))
                    System.Threading.Monitor.Exit(_billNoLock);
                // The failure then passes to the caller. The counter change is not kept, because
                // SaveChanges was either not reached or itself failed.
                throw ex;
               
            }
        }
        /// <summary>
        /// Uses the same algorithm as CreateBilllNO for batch numbers, driven by the
        /// SYS_BATCHCODEENTRY rules and the SYS_BATCHCODENO counter, with a 1000-candidate limit in
        /// both branches. This method does not take _billNoLock.
        /// </summary>
        protected string CreateBatchNO(string strJSON, string wPrgKey, string TableName, string FBillNOField, string KeyList, string ValueList)
        {
            // Opens its own context from LoginInfo, so it also needs a request with an
            // Authorization header.
            using var _ctx = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                var mParms = (JObject)JsonConvert.DeserializeObject(strJSON);
                string wSQL = "";
                string wFieldID = "";
                string wFieldValue = "";
                int wLenght = 0;
                string wFormatString = "";
                string wWildcardChar = "";
                string wCharAlignment = "";
                string wCodeContrast = "";
                string wKeyCode = "";
                bool wIsSerial, wIsMember = false;

                // The batch rules carry the same columns as the document rules: FTYPE 1 static
                // text, 2 header text, 3 date, 4 sequence and 5 header number. Each row also has
                // FIELDID, FVALUE, FLENGHT, FCHAR, FCHARALIGNMENT, FORMATSTRING, FCODECONTRAST and
                // the ISSERIAL and ISMEMBER flags.
                DataTable dt = _ctx.Database.SqlQuery("select * from SYS_BATCHCODEENTRY where FCLASSTYPEID =" + _ctx.GetDBParName("@PA1") + " order by FENTRYID ", new object[] { _ctx.CreateParameter("@PA1", wPrgKey) });
                bool NewFlg = true;
                DateTime TestDate = DateTime.Now;
                int SeqValue = 0;
                if (dt.Rows.Count > 0)
                {
                    wKeyCode = "";
                    // In the key pass, wCodeContrast is declared once for the whole method but is
                    // reassigned from every row before use, so no mapping carries over from one
                    // segment to the next.
                    foreach (DataRow row in dt.Rows)
                    {
                        wFieldID = row["FIELDID"].ToStringEx();
                        wFieldValue = row["FVALUE"].ToStringEx();
                        wIsSerial = row["ISSERIAL"].ToBoolean();
                        wLenght = row["FLENGHT"].ToInt();
                        wFormatString = row["FORMATSTRING"].ToStringEx();
                        wWildcardChar = row["FCHAR"].ToStringEx().Trim();
                        wIsMember = row["ISMEMBER"].ToBoolean();
                        wCharAlignment = row["FCHARALIGNMENT"].ToStringEx();
                        wCodeContrast = row["FCODECONTRAST"].ToStringEx();
                        // Segment handling matches CreateBilllNO. Header text and numbers are
                        // sized, padded, cased and then mapped, while dates fall back to TestDate
                        // and yyyyMMdd.
                        switch (row["FTYPE"].ToStringEx())
                        {
                            case "1": //静态字符
                                if (wIsSerial)
                                    wKeyCode = wKeyCode + wFieldValue;
                                break;
                            case "2"://来自表头的字符
                                if (wIsSerial)
                                {
                                    var fValue = mParms[wFieldID].ToStringEx();
                                    if (wLenght > 0)
                                    {
                                        fValue = fValue.SubStringEx(0, wLenght, false);
                                        string wFieldCharSub = " ";
                                        if (wWildcardChar != "")
                                            wFieldCharSub = wWildcardChar;
                                        if (wCharAlignment == "R")//右充
                                            fValue = fValue.PadRight(wLenght, wFieldCharSub[0]);
                                        else
                                            fValue = fValue.PadLeft(wLenght, wFieldCharSub[0]);
                                    }
                                    switch (wFormatString.ToUpper())
                                    {
                                        case "U":
                                            fValue = fValue.ToUpper();
                                            break;
                                        case "L":
                                            fValue = fValue.ToLower();
                                            break;
                                        default:
                                            break;
                                    }

                                    //如果来自代码转换
                                    if (!string.IsNullOrEmpty(wCodeContrast))
                                    {
                                        // Batch rules read the same SYS_CODECONTRAST mappings as
                                        // document numbers, so a mapping changed for one changes
                                        // the other too.
                                        DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] { _ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fValue) });
                                        if (dTable.Rows.Count > 0)
                                            fValue = dTable.Rows[0]["FCODE"].ToStringEx();

                                    }
                                    wKeyCode = wKeyCode + fValue;

                                }
                                break;
                            case "5"://来自表头数字
                                if (wIsSerial)
                                {
                                    var fValue = mParms[wFieldID].ToDecimal();
                                    var fValueStr = fValue.ToString("0.###################");
                                    if (wLenght > 0)
                                    {
                                        fValueStr = fValueStr.SubStringEx(0, wLenght, false);
                                        string wFieldCharSub = " ";
                                        if (wWildcardChar != "")
                                            wFieldCharSub = wWildcardChar;
                                        if (wCharAlignment == "R")//右充
                                            fValueStr = fValueStr.PadRight(wLenght, wFieldCharSub[0]);
                                        else
                                            fValueStr = fValueStr.PadLeft(wLenght, wFieldCharSub[0]);
                                    }

                                    switch (wFormatString.ToUpper())
                                    {
                                        case "U":
                                            fValueStr = fValueStr.ToUpper();
                                            break;
                                        case "L":
                                            fValueStr = fValueStr.ToLower();
                                            break;
                                        default:
                                            break;
                                    }

                                    //如果来自代码转换
                                    if (!string.IsNullOrEmpty(wCodeContrast))
                                    {
                                        DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] { _ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fValueStr) });
                                        if (dTable.Rows.Count > 0)
                                            fValueStr = dTable.Rows[0]["FCODE"].ToStringEx();

                                    }

                                    wKeyCode = wKeyCode + fValueStr;
                                }

                                break;
                            case "4"://流水号
                                break;
                            case "3"://日期
                                if (wIsSerial)
                                {
                                    // Batch date segments fall back to this call's TestDate when
                                    // the header field is absent or not a date.
                                    var fValue = TestDate;
                                    try
                                    {
                                        if (mParms[wFieldID] != null && !Convert.IsDBNull(mParms[wFieldID]))
                                            fValue = Convert.ToDateTime(mParms[wFieldID]);
                                    }
                                    catch (Exception ex)
                                    {
                                        fValue = TestDate;
                                    }
                                    string fDate = "";
                                    if (string.IsNullOrEmpty(wFormatString))
                                        fDate = fValue.ToString("yyyyMMdd");
                                    else
                                        fDate = fValue.ToString(wFormatString);
                                    //必须从右截取
                                    fDate = fDate.SubStringEx(0, wLenght, true);
                                    //如果来自代码转换
                                    if (!string.IsNullOrEmpty(wCodeContrast))
                                    {
                                        DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] { _ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fDate) });
                                        if (dTable.Rows.Count > 0)
                                            fDate = dTable.Rows[0]["FCODE"].ToStringEx();

                                    }
                                    wKeyCode = wKeyCode + fDate;
                                }

                                break;
                            default:
                                break;
                        }

                    }

                    // The batch counter is keyed by wPrgKey and the key code, like the document
                    // counter, but it lives in SYS_BATCHCODENO, so batch and document sequences
                    // never share a row.
                    var sysBatchCodeNO = _ctx.SYS_BATCHCODENO.SingleOrDefault(o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(wKeyCode));
                    if (sysBatchCodeNO == null)
                    {
                        sysBatchCodeNO = new sysBatchCodeNO();
                        SeqValue = 0;
                        sysBatchCodeNO.C_YMD = DateTime.Now;
                        sysBatchCodeNO.UID = Guid.NewGuid().ToString();
                        sysBatchCodeNO.FINTERID = Guid.NewGuid().ToString();
                        sysBatchCodeNO.C_USER = LoginInfo.UserID;
                        sysBatchCodeNO.FCLASSTYPEID = wPrgKey;
                        sysBatchCodeNO.FBILLCODE = wKeyCode;
                        sysBatchCodeNO.FSEQ = 0;

                        NewFlg = true;
                    }
                    else
                    {
                        SeqValue = sysBatchCodeNO.FSEQ;
                        NewFlg = false;
                    }

                    // Each pass of this loop raises the sequence, rebuilds the batch number from
                    // the ISMEMBER segments, and stops on the first number absent from TableName.
                    int flgCount = 0;
                    while (true)
                    {
                        SeqValue = SeqValue + 1;
                        flgCount = flgCount + 1;
                        if (flgCount > 1000)
                            throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");
                        wSQL = "";
                        foreach (DataRow row in dt.Rows)
                        {
                            wFieldID = row["FIELDID"].ToStringEx();
                            wFieldValue = row["FVALUE"].ToStringEx();
                            wIsSerial = row["ISSERIAL"].ToBoolean();
                            wLenght = row["FLENGHT"].ToInt();
                            wFormatString = row["FORMATSTRING"].ToStringEx();
                            wWildcardChar = row["FCHAR"].ToStringEx().Trim();
                            wIsMember = row["ISMEMBER"].ToBoolean();
                            wCharAlignment = row["FCHARALIGNMENT"].ToStringEx();
                            wCodeContrast = row["FCODECONTRAST"].ToStringEx();
                            switch (row["FTYPE"].ToStringEx())
                            {
                                case "1": //静态字符
                                    if (wIsMember)
                                        wSQL = wSQL + wFieldValue;
                                    break;
                                case "2"://来自表头的字符
                                    if (wIsMember)
                                    {
                                        var fValue = mParms[wFieldID].ToStringEx();
                                        if (wLenght > 0)
                                        {
                                            fValue = fValue.SubStringEx(0, wLenght, false);
                                            string wFieldCharSub = " ";
                                            if (wWildcardChar != "")
                                                wFieldCharSub = wWildcardChar;
                                            if (wCharAlignment == "R")//右充
                                                fValue = fValue.PadRight(wLenght, wFieldCharSub[0]);
                                            else
                                                fValue = fValue.PadLeft(wLenght, wFieldCharSub[0]);
                                        }
                                        switch (wFormatString.ToUpper())
                                        {
                                            case "U":
                                                fValue = fValue.ToUpper();
                                                break;
                                            case "L":
                                                fValue = fValue.ToLower();
                                                break;
                                            default:
                                                break;
                                        }

                                        //如果来自代码转换
                                        if (!string.IsNullOrEmpty(wCodeContrast))
                                        {
                                            DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] {_ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fValue) });
                                            if (dTable.Rows.Count > 0)
                                                fValue = dTable.Rows[0]["FCODE"].ToStringEx();

                                        }
                                        wSQL = wSQL + fValue;

                                    }
                                    break;
                                case "5"://来自表头数字
                                    if (wIsMember)
                                    {
                                        var fValue = mParms[wFieldID].ToDecimal();
                                        var fValueStr = fValue.ToString("0.###################");
                                        if (wLenght > 0)
                                        {
                                            fValueStr = fValueStr.SubStringEx(0, wLenght, false);
                                            string wFieldCharSub = " ";
                                            if (wWildcardChar != "")
                                                wFieldCharSub = wWildcardChar;
                                            if (wCharAlignment == "R")//右充
                                                fValueStr = fValueStr.PadRight(wLenght, wFieldCharSub[0]);
                                            else
                                                fValueStr = fValueStr.PadLeft(wLenght, wFieldCharSub[0]);
                                        }

                                        switch (wFormatString.ToUpper())
                                        {
                                            case "U":
                                                fValueStr = fValueStr.ToUpper();
                                                break;
                                            case "L":
                                                fValueStr = fValueStr.ToLower();
                                                break;
                                            default:
                                                break;
                                        }

                                        //如果来自代码转换
                                        if (!string.IsNullOrEmpty(wCodeContrast))
                                        {
                                            DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] {_ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fValueStr) });
                                            if (dTable.Rows.Count > 0)
                                                fValueStr = dTable.Rows[0]["FCODE"].ToStringEx();

                                        }

                                        wSQL = wSQL + fValueStr;
                                    }
                                    break;
                                case "4"://流水号
                                    // Batch sequences are zero-padded to FLENGHT, so 42 with
                                    // FLENGHT 3 gives 042.
                                    wSQL = wSQL + SeqValue.ToString().PadLeft(wLenght, '0');
                                    break;
                                case "3"://日期
                                    if (wIsMember)
                                    {
                                        var fValue = TestDate;
                                        try
                                        {
                                            if (mParms[wFieldID] != null && !Convert.IsDBNull(mParms[wFieldID]))
                                                fValue = Convert.ToDateTime(mParms[wFieldID]);
                                        }
                                        catch (Exception ex)
                                        {
                                            fValue = TestDate;
                                        }

                                        string fDate = "";
                                        if (string.IsNullOrEmpty(wFormatString))
                                            fDate = fValue.ToString("yyyyMMdd");
                                        else
                                            fDate = fValue.ToString(wFormatString);

                                        //必须从右截取
                                        fDate = fDate.SubStringEx(0, wLenght, true);
                                        //如果来自代码转换
                                        if (!string.IsNullOrEmpty(wCodeContrast))
                                        {
                                            DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] {_ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fDate) });
                                            if (dTable.Rows.Count > 0)
                                                fDate = dTable.Rows[0]["FCODE"].ToStringEx();

                                        }
                                        wSQL = wSQL + fDate;
                                    }

                                    break;
                                default:
                                    break;
                            }

                           
                        }
                       
                        string wKeyWhereSql = "";
                        if (KeyList != "")
                            wKeyWhereSql = GetWhereSql(KeyList, ValueList, "=");
                        // The batch candidate is checked against FBillNOField of TableName plus
                        // the optional key filter, and a hit moves on to the next sequence.
                        var mSQL = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + _ctx.GetDBParName("@PA1") + " " +(wKeyWhereSql == "" ? "" : " and " + wKeyWhereSql);
                        DataTable dtCount = _ctx.Database.SqlQuery(mSQL, new object[] { _ctx.CreateParameter("@PA1", wSQL) });
                        if (dtCount.Rows.Count > 0)
                        {
                        }
                        else
                        {
                           
                            break;
                        }
                    }
                    // The counter keeps the last sequence used. It is added or updated in the
                    // context here, and saved only once, after both branches.
                    sysBatchCodeNO.FSEQ = SeqValue;
                    if (NewFlg)
                        _ctx.Add(sysBatchCodeNO);
                    else
                        _ctx.Update(sysBatchCodeNO);
                }
                else
                {
                    // Without batch rules, the batch number is the current yyyyMMdd text plus a
                    // four-digit sequence, and its counter restarts each day.
                    string mFBillCode = DateTime.Now.ToString("yyyyMMdd");
                    // This day counter lives in SYS_BATCHCODENO, separate from any document day
                    // counter with the same key text.
                    var sysBatchCodeNO = _ctx.SYS_BATCHCODENO.SingleOrDefault(o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(mFBillCode));
                    if (sysBatchCodeNO == null)
                    {
                        sysBatchCodeNO = new sysBatchCodeNO();
                        SeqValue = 0;
                        sysBatchCodeNO.C_YMD = DateTime.Now;
                        sysBatchCodeNO.UID = Guid.NewGuid().ToString();
                        sysBatchCodeNO.FINTERID = Guid.NewGuid().ToString();
                        sysBatchCodeNO.C_USER = LoginInfo.UserID;
                        sysBatchCodeNO.FCLASSTYPEID = wPrgKey;
                        sysBatchCodeNO.FBILLCODE = mFBillCode;
                        sysBatchCodeNO.FSEQ = 0;

                        NewFlg = true;
                    }
                    else
                    {
                        SeqValue = sysBatchCodeNO.FSEQ.ToInt();
                        NewFlg = false;
                    }
                    int flgCount = 0;
                    while (true)
                    {
                        SeqValue = SeqValue + 1;
                        flgCount = flgCount + 1;
                        if (flgCount > 1000)
                            throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");
                        // Candidates run upward from FSEQ+1, and if 1000 in a row are taken the
                        // call throws the loop-limit exception.
                        wSQL = mFBillCode + SeqValue.ToString().PadLeft(4, '0');
                        string wKeyWhereSql = "";
                        if (KeyList != "")
                            wKeyWhereSql = GetWhereSql(KeyList, ValueList, "=");
                        DataTable dtCount = null;
                        var mSQL = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + _ctx.GetDBParName("@PA1") + " " +(wKeyWhereSql == "" ? "" : " and " + wKeyWhereSql);
                        dtCount = _ctx.Database.SqlQuery(mSQL, new object[] { _ctx.CreateParameter("@PA1", wSQL) });
                        if (dtCount.Rows.Count > 0)
                        {
                        }
                        else
                        {
                            
                            break;
                        }
                    }
                    sysBatchCodeNO.FSEQ = SeqValue;
                    if (NewFlg)
                        _ctx.Add(sysBatchCodeNO);
                    else
                        _ctx.Update(sysBatchCodeNO);
                }
                // One SaveChanges writes the counter for either branch. On failure the exception
                // is rethrown, and no counter change is kept.
                _ctx.SaveChanges();

                return wSQL;
            }
            catch (Exception ex)
            {
                throw ex;
             
            }
        }

        /// <summary>
        /// Barcode numbers follow the same algorithm, using the SYS_BARCODEENTRY rules and the
        /// SYS_BARCODENO counter. The rule branch tries up to 1000 candidates and the day-based
        /// fallback up to 3000. Like CreateBatchNO, this method does not take _billNoLock.
        /// </summary>
        protected string CreateBarCodeNo(string strJSON, string wPrgKey, string TableName, string FBillNOField, string KeyList, string ValueList)
        {
            using var _ctx = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                var mParms = (JObject)JsonConvert.DeserializeObject(strJSON);
                string wSQL = "";
                string wFieldID = "";
                string wFieldValue = "";
                int wLenght = 0;
                string wFormatString = "";
                string wWildcardChar = "";
                string wCharAlignment = "";
                string wCodeContrast = "";
                string wKeyCode = "";
                bool wIsSerial, wIsMember = false;

                // An empty result means there are no barcode rules for wPrgKey, which sends the
                // call to the day-based fallback.
                DataTable dt = _ctx.Database.SqlQuery("select * from SYS_BARCODEENTRY where FCLASSTYPEID =" + _ctx.GetDBParName("@PA1") + " order by FENTRYID ", new object[] { _ctx.CreateParameter("@PA1", wPrgKey) });
                bool NewFlg = true;
                DateTime TestDate = DateTime.Now;
                int SeqValue = 0;
                if (dt.Rows.Count > 0)
                {
                    wKeyCode = "";
                    // In the key pass for barcodes, segments flagged ISSERIAL are joined into
                    // wKeyCode in FENTRYID order, and the sequence segment is left out.
                    foreach (DataRow row in dt.Rows)
                    {
                        wFieldID = row["FIELDID"].ToStringEx();
                        wFieldValue = row["FVALUE"].ToStringEx();
                        wIsSerial = row["ISSERIAL"].ToBoolean();
                        wLenght = row["FLENGHT"].ToInt();
                        wFormatString = row["FORMATSTRING"].ToStringEx();
                        wWildcardChar = row["FCHAR"].ToStringEx().Trim();
                        wIsMember = row["ISMEMBER"].ToBoolean();
                        wCharAlignment = row["FCHARALIGNMENT"].ToStringEx();
                        wCodeContrast = row["FCODECONTRAST"].ToStringEx();
                        switch (row["FTYPE"].ToStringEx())
                        {
                            case "1": //静态字符
                                if (wIsSerial)
                                    wKeyCode = wKeyCode + wFieldValue;
                                break;
                            case "2"://来自表头的字符
                                if (wIsSerial)
                                {
                                    var fValue = mParms[wFieldID].ToStringEx();
                                    if (wLenght > 0)
                                    {
                                        fValue = fValue.SubStringEx(0, wLenght, false);
                                        string wFieldCharSub = " ";
                                        if (wWildcardChar != "")
                                            wFieldCharSub = wWildcardChar;
                                        if (wCharAlignment == "R")//右充
                                            fValue = fValue.PadRight(wLenght, wFieldCharSub[0]);
                                        else
                                            fValue = fValue.PadLeft(wLenght, wFieldCharSub[0]);
                                    }
                                    switch (wFormatString.ToUpper())
                                    {
                                        case "U":
                                            fValue = fValue.ToUpper();
                                            break;
                                        case "L":
                                            fValue = fValue.ToLower();
                                            break;
                                        default:
                                            break;
                                    }

                                    //如果来自代码转换
                                    if (!string.IsNullOrEmpty(wCodeContrast))
                                    {
                                        // Barcode segments use the same SYS_CODECONTRAST mappings
                                        // as documents and batches.
                                        DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] { _ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fValue) });
                                        if (dTable.Rows.Count > 0)
                                            fValue = dTable.Rows[0]["FCODE"].ToStringEx();

                                    }
                                    wKeyCode = wKeyCode + fValue;

                                }
                                break;
                            case "5"://来自表头数字
                                if (wIsSerial)
                                {
                                    var fValue = mParms[wFieldID].ToDecimal();
                                    var fValueStr = fValue.ToString("0.###################");
                                    if (wLenght > 0)
                                    {
                                        fValueStr = fValueStr.SubStringEx(0, wLenght, false);
                                        string wFieldCharSub = " ";
                                        if (wWildcardChar != "")
                                            wFieldCharSub = wWildcardChar;
                                        if (wCharAlignment == "R")//右充
                                            fValueStr = fValueStr.PadRight(wLenght, wFieldCharSub[0]);
                                        else
                                            fValueStr = fValueStr.PadLeft(wLenght, wFieldCharSub[0]);
                                    }

                                    switch (wFormatString.ToUpper())
                                    {
                                        case "U":
                                            fValueStr = fValueStr.ToUpper();
                                            break;
                                        case "L":
                                            fValueStr = fValueStr.ToLower();
                                            break;
                                        default:
                                            break;
                                    }

                                    //如果来自代码转换
                                    if (!string.IsNullOrEmpty(wCodeContrast))
                                    {
                                        DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] { _ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fValueStr) });
                                        if (dTable.Rows.Count > 0)
                                            fValueStr = dTable.Rows[0]["FCODE"].ToStringEx();

                                    }

                                    wKeyCode = wKeyCode + fValueStr;
                                }

                                break;
                            case "4"://流水号
                                break;
                            case "3"://日期
                                if (wIsSerial)
                                {
                                    var fValue = TestDate;
                                    try
                                    {
                                        if (mParms[wFieldID] != null && !Convert.IsDBNull(mParms[wFieldID]))
                                            fValue = Convert.ToDateTime(mParms[wFieldID]);
                                    }
                                    catch (Exception ex)
                                    {
                                        fValue = TestDate;
                                    }
                                    string fDate = "";
                                    if (string.IsNullOrEmpty(wFormatString))
                                        fDate = fValue.ToString("yyyyMMdd");
                                    else
                                        fDate = fValue.ToString(wFormatString);
                                    //必须从右截取
                                    fDate = fDate.SubStringEx(0, wLenght, true);
                                    //如果来自代码转换
                                    if (!string.IsNullOrEmpty(wCodeContrast))
                                    {
                                        DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] { _ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fDate) });
                                        if (dTable.Rows.Count > 0)
                                            fDate = dTable.Rows[0]["FCODE"].ToStringEx();

                                    }
                                    wKeyCode = wKeyCode + fDate;
                                }

                                break;
                            default:
                                break;
                        }

                    }
                
                    // Looks up the counter for the barcode key. A missing row is created with FSEQ
                    // 0 and is only added to the context once a free barcode has been found.
                    var sysBarCodeNO = _ctx.SYS_BARCODENO.SingleOrDefault(o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(wKeyCode));
                    if (sysBarCodeNO == null)
                    {
                        sysBarCodeNO = new sysBarCodeNO();
                        SeqValue = 0;
                        sysBarCodeNO.C_YMD = DateTime.Now;
                        sysBarCodeNO.UID = Guid.NewGuid().ToString();
                        sysBarCodeNO.FINTERID = Guid.NewGuid().ToString();
                        sysBarCodeNO.C_USER = LoginInfo.UserID;
                        sysBarCodeNO.FCLASSTYPEID = wPrgKey;
                        sysBarCodeNO.FBILLCODE = wKeyCode;
                        sysBarCodeNO.FSEQ = 0;

                        NewFlg = true;
                    }
                    else
                    {
                        SeqValue = sysBarCodeNO.FSEQ;
                        NewFlg = false;
                    }

                    // Each pass raises SeqValue and rebuilds the barcode. The 1000-pass limit
                    // stops rule sets whose barcode does not depend on the sequence.
                    int flgCount = 0;
                    while (true)
                    {
                        SeqValue = SeqValue + 1;
                        flgCount = flgCount + 1;
                        if (flgCount > 1000)
                            throw new Exception("单据编号已经循环超过1千次，有可能是死循环！");
                        wSQL = "";
                        foreach (DataRow row in dt.Rows)
                        {
                            wFieldID = row["FIELDID"].ToStringEx();
                            wFieldValue = row["FVALUE"].ToStringEx();
                            wIsSerial = row["ISSERIAL"].ToBoolean();
                            wLenght = row["FLENGHT"].ToInt();
                            wFormatString = row["FORMATSTRING"].ToStringEx();
                            wWildcardChar = row["FCHAR"].ToStringEx().Trim();
                            wIsMember = row["ISMEMBER"].ToBoolean();
                            wCharAlignment = row["FCHARALIGNMENT"].ToStringEx();
                            wCodeContrast = row["FCODECONTRAST"].ToStringEx();
                            switch (row["FTYPE"].ToStringEx())
                            {
                                case "1": //静态字符
                                    if (wIsMember)
                                        wSQL = wSQL + wFieldValue;
                                    break;
                                case "2"://来自表头的字符
                                    if (wIsMember)
                                    {
                                        var fValue = mParms[wFieldID].ToStringEx();
                                        if (wLenght > 0)
                                        {
                                            fValue = fValue.SubStringEx(0, wLenght, false);
                                            string wFieldCharSub = " ";
                                            if (wWildcardChar != "")
                                                wFieldCharSub = wWildcardChar;
                                            if (wCharAlignment == "R")//右充
                                                fValue = fValue.PadRight(wLenght, wFieldCharSub[0]);
                                            else
                                                fValue = fValue.PadLeft(wLenght, wFieldCharSub[0]);
                                        }
                                        switch (wFormatString.ToUpper())
                                        {
                                            case "U":
                                                fValue = fValue.ToUpper();
                                                break;
                                            case "L":
                                                fValue = fValue.ToLower();
                                                break;
                                            default:
                                                break;
                                        }

                                        //如果来自代码转换
                                        if (!string.IsNullOrEmpty(wCodeContrast))
                                        {
                                            DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] {_ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fValue) });
                                            if (dTable.Rows.Count > 0)
                                                fValue = dTable.Rows[0]["FCODE"].ToStringEx();

                                        }
                                        wSQL = wSQL + fValue;

                                    }
                                    break;
                                case "5"://来自表头数字
                                    if (wIsMember)
                                    {
                                        var fValue = mParms[wFieldID].ToDecimal();
                                        var fValueStr = fValue.ToString("0.###################");
                                        if (wLenght > 0)
                                        {
                                            fValueStr = fValueStr.SubStringEx(0, wLenght, false);
                                            string wFieldCharSub = " ";
                                            if (wWildcardChar != "")
                                                wFieldCharSub = wWildcardChar;
                                            if (wCharAlignment == "R")//右充
                                                fValueStr = fValueStr.PadRight(wLenght, wFieldCharSub[0]);
                                            else
                                                fValueStr = fValueStr.PadLeft(wLenght, wFieldCharSub[0]);
                                        }

                                        switch (wFormatString.ToUpper())
                                        {
                                            case "U":
                                                fValueStr = fValueStr.ToUpper();
                                                break;
                                            case "L":
                                                fValueStr = fValueStr.ToLower();
                                                break;
                                            default:
                                                break;
                                        }

                                        //如果来自代码转换
                                        if (!string.IsNullOrEmpty(wCodeContrast))
                                        {
                                            DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] {_ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fValueStr) });
                                            if (dTable.Rows.Count > 0)
                                                fValueStr = dTable.Rows[0]["FCODE"].ToStringEx();

                                        }

                                        wSQL = wSQL + fValueStr;
                                    }
                                    break;
                                case "4"://流水号
                                    // For example, a stored FSEQ of 41 with FLENGHT 5 gives 00042
                                    // for the first candidate.
                                    wSQL = wSQL + SeqValue.ToString().PadLeft(wLenght, '0');
                                    break;
                                case "3"://日期
                                    if (wIsMember)
                                    {
                                        var fValue = TestDate;
                                        try
                                        {
                                            if (mParms[wFieldID] != null && !Convert.IsDBNull(mParms[wFieldID]))
                                                fValue = Convert.ToDateTime(mParms[wFieldID]);
                                        }
                                        catch (Exception ex)
                                        {
                                            fValue = TestDate;
                                        }

                                        string fDate = "";
                                        if (string.IsNullOrEmpty(wFormatString))
                                            fDate = fValue.ToString("yyyyMMdd");
                                        else
                                            fDate = fValue.ToString(wFormatString);

                                        //必须从右截取
                                        fDate = fDate.SubStringEx(0, wLenght, true);
                                        //如果来自代码转换
                                        if (!string.IsNullOrEmpty(wCodeContrast))
                                        {
                                            DataTable dTable = _ctx.Database.SqlQuery(" select T1.FCODE                    from SYS_CODECONTRASTENTRY T1      join SYS_CODECONTRAST T2 on T1.FINTERID=T2.FINTERID   where T2.FNUMBER=" +_ctx.GetDBParName("@PA1") + " and T1.FVALUE=" +_ctx.GetDBParName("@PA2") + " ",new object[] {_ctx.CreateParameter("@PA1", wCodeContrast),_ctx.CreateParameter("@PA2", fDate) });
                                            if (dTable.Rows.Count > 0)
                                                fDate = dTable.Rows[0]["FCODE"].ToStringEx();

                                        }
                                        wSQL = wSQL + fDate;
                                    }

                                    break;
                                default:
                                    break;
                            }

                          
                        }

                        string wKeyWhereSql = "";
                        if (KeyList != "")
                            wKeyWhereSql = GetWhereSql(KeyList, ValueList, "=");
                        // The candidate barcode is looked up in FBillNOField of TableName,
                        // narrowed by the KeyList and ValueList filter when one is given.
                        var mSQL = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + _ctx.GetDBParName("@PA1") + " " + (wKeyWhereSql == "" ? "" : " and " + wKeyWhereSql);
                        DataTable dtCount = _ctx.Database.SqlQuery(mSQL, new object[] { _ctx.CreateParameter("@PA1", wSQL) });
                        if (dtCount.Rows.Count > 0)
                        {
                        }
                        else
                        {
                          
                            break;
                        }
                    }

                    // The stored FSEQ becomes the sequence of the barcode just returned, so the
                    // next call continues above it.
                    sysBarCodeNO.FSEQ = SeqValue;
                    if (NewFlg)
                        _ctx.Add(sysBarCodeNO);
                    else
                        _ctx.Update(sysBarCodeNO);


                }
                else
                {
                    // The day-based fallback for barcodes without rules: the current yyyyMMdd text
                    // plus a four-digit sequence, with one counter row per day.
                    string mFBillCode = DateTime.Now.ToString("yyyyMMdd");
                    var sysBarCodeNO = _ctx.SYS_BARCODENO.SingleOrDefault(o => o.FCLASSTYPEID.Equals(wPrgKey) && o.FBILLCODE.Equals(mFBillCode));
                    if (sysBarCodeNO == null)
                    {
                        sysBarCodeNO = new sysBarCodeNO();
                        SeqValue = 0;
                        sysBarCodeNO.C_YMD = DateTime.Now;
                        sysBarCodeNO.UID = Guid.NewGuid().ToString();
                        sysBarCodeNO.FINTERID = Guid.NewGuid().ToString();
                        sysBarCodeNO.C_USER = LoginInfo.UserID;
                        sysBarCodeNO.FCLASSTYPEID = wPrgKey;
                        sysBarCodeNO.FBILLCODE = mFBillCode;
                        sysBarCodeNO.FSEQ = 0;

                        NewFlg = true;
                    }
                    else
                    {
                        SeqValue = sysBarCodeNO.FSEQ;
                        NewFlg = false;
                    }
                    int flgCount = 0;
                    while (true)
                    {
                        SeqValue = SeqValue + 1;
                        flgCount = flgCount + 1;
                        // The fallback allows 3000 candidates rather than 1000 before giving up
                        // with the loop-limit exception.
                        if (flgCount > 3000)
                            throw new Exception("单据编号已经循环超过3千次，有可能是死循环！");
                        // Fallback barcodes are the eight date digits followed by at least four
                        // sequence digits, so sequence 125 gives the date followed by 0125.
                        wSQL = mFBillCode + SeqValue.ToString().PadLeft(4, '0');
                        string wKeyWhereSql = "";
                        if (KeyList != "")
                            wKeyWhereSql = GetWhereSql(KeyList, ValueList, "=");
                        DataTable dtCount = null;
                        var mSQL = "select 1 from " + TableName + " nolock where " + FBillNOField + "=" + _ctx.GetDBParName("@PA1") + " " + (wKeyWhereSql == "" ? "" : " and " + wKeyWhereSql);
                        dtCount = _ctx.Database.SqlQuery(mSQL, new object[] { _ctx.CreateParameter("@PA1", wSQL) });
                        if (dtCount.Rows.Count > 0)
                        {

                        }
                        else
                        {
                        
                            break;
                        }
                    }
                    sysBarCodeNO.FSEQ = SeqValue;
                    if (NewFlg)
                        _ctx.Add(sysBarCodeNO);
                    else
                        _ctx.Update(sysBarCodeNO);
                }
                // The barcode counter is saved by one SaveChanges for both branches before the
                // barcode is returned.
                _ctx.SaveChanges();

                return wSQL;
            }
            catch (Exception ex)
            {
                
                
                throw ex;
            }
        }


        /// <summary>
        /// Builds a SQL condition from parallel comma lists. KeyList names the columns, each
        /// optionally followed by a one-letter type in parentheses, and ValueList holds the values
        /// in the same order. flg_Type is the comparison operator, and an empty value means &gt;=.
        /// For KeyList "FCOMPANYID,FYEAR(N)", ValueList "ORG1,7" and "=", the result is "
        /// FCOMPANYID='ORG1'  and FYEAR=7 ".
        /// </summary>
        private string GetWhereSql(string KeyList, string ValueList,string flg_Type)
        {
            // A blank KeyList yields an always-true condition. The callers in this class already
            // skip the call when KeyList is empty.
            if (KeyList.Trim() == "")
                return " 1=1 ";
            string[] words, keyvalue, keyfieldname,KeyFieldType;
            string flg_Str = "";
            string flg_SQL="";
            // Any non-empty flg_Type is placed as given between column and value, so "<>" gives
            // FYEAR<>7.
            if (flg_Type != "")
            {
                flg_Str = flg_Type;
            }
            else
            {
                flg_Str = ">=";
            }
                // Splitting on commas means that no name or value may contain a comma. A value
                // with one would shift every later value one key along.
                words = KeyList.Split(',');
            keyvalue = ValueList.Split(',');
            keyfieldname = new string[words.GetLength(0)];
            KeyFieldType = new string[words.GetLength(0)];
            for (int i = 0; i < words.GetLength(0); i++)
            {
                string key = words[i];
                // A key shorter than three characters, or one without '(', is a plain column name
                // with type C. Otherwise the last three characters are taken as the type suffix:
                // "FYEAR(N)" gives the name FYEAR and the type N.
                if (key.Length < 3 || key.IndexOf('(') < 0)
                {
                    keyfieldname[i] = key;
                    KeyFieldType[i] = "C";
                }
                else
                {
                    // The suffix is taken by position, so "FYEAR(NN)" would give the name FYEAR(
                    // and the type N. Suffixes must be exactly one letter in parentheses.
                    keyfieldname[i] = key.Substring(0, key.Length - 3);
                    KeyFieldType[i] = key.Substring(key.Length - 2, 1);
                }

            }

            // Keys with no matching value in ValueList are left out of the condition, and extra
            // values are ignored.
            for (int i = 0; i < words.GetLength(0); i++)
            {
                if (i < keyvalue.GetLength(0))
                {
                    // Types C and D, in either case, are written as quoted strings with single
                    // quotes doubled, so A'B becomes 'A''B'. Every other type goes through
                    // NumericLiteral. The first condition has no leading and; the rest are joined
                    // with and.
                    if (i == 0)
                        if (KeyFieldType[i].ToUpperEx() == "C" || KeyFieldType[i].ToUpperEx() == "D")
                            flg_SQL = " " + keyfieldname[i] + flg_Str + "'" + keyvalue[i].Replace("'", "''") + "' ";
                        else
                            flg_SQL = " " + keyfieldname[i] + flg_Str + NumericLiteral(keyvalue[i]) + " ";
                    else
                        if (KeyFieldType[i].ToUpperEx() == "C" || KeyFieldType[i].ToUpperEx() == "D")
                        flg_SQL = flg_SQL + " and " + keyfieldname[i] + flg_Str + "'" + keyvalue[i].Replace("'", "''") + "' ";
                    else
                        flg_SQL = flg_SQL + " and " + keyfieldname[i] + flg_Str + NumericLiteral(keyvalue[i]) + " ";
                }
            }
            // The result starts and ends with a space and has no leading and, so callers can
            // append it directly after " and ".
            return flg_SQL;
        }

        private static string NumericLiteral(string value)
        {
            // A value that parses as an invariant-culture number, with sign, decimal point,
            // exponent and surrounding white space allowed, is written bare, such as 7 or 1.5E3.
            // Anything else, such as 7a, is quoted and escaped like a string value.
            return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                ? value
                : "'" + value.Replace("'", "''") + "'";
        }
    }
}

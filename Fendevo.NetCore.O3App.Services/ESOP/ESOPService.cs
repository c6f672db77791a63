/*
 * Gathers what a station display needs: the notices active now and the work files, chosen either
 * by the station's schedule or by the process and route of a flow card. GetAnnounceAndFile builds
 * each file's URL from the current request's base address plus a src segment. CheckFilePath probes
 * that URL over HTTP and, if it does not answer, downloads the file into the local wwwroot from
 * the configured upload root. GetSourceAndCode returns a station with its resources and the
 * distinct process codes under each resource, grouped from one flat joined query.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Models.ESOP;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.ESOP;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.Model;
using Fendevo.NetCore.O3App.Repositories.ESOP;
using Fendevo.NetCore.O3App.Services.CommonFunction;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.ESOP
{
    [MapTo(typeof(IESOPService), ServiceLifetime.Transient)]
    public class ESOPService : ServiceBase<BaseEntity, IESOPRepository>, IESOPService
    {
        public ESOPService(IESOPRepository repository) : base(repository)
        {
            this.Init(repository);
        }

        /// <summary>
        /// The result is a JObject with FTIME (server time), Announces (one object per matching
        /// notice row, holding only FTEXT) and Files (the work-file rows). A notice joined to
        /// several entries for the same station is listed once per entry.
        /// </summary>
        public async Task<object> GetAnnounceAndFile(ESOPRequest request)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias,LoginInfo.UserID);
            JObject returnJobject = new JObject();
            returnJobject.Add("FTIME", DateTime.Now);
            string strSql = string.Empty;
            var returnArray = new JArray();
            returnJobject.Add("Announces", returnArray);
            // A notice is included when FSTARTTIME <= now <= FDEADLINE; both bounds are formatted
            // from DateTime.Now, evaluated separately.
            DataRowCollection rows = context.Database.SqlQuery(string.Format(@"SELECT T01.* FROM T_BD_ESOPNOTIFUCATION T01 INNER JOIN T_BD_ESOPNOTIFUCATIONENTRY T02 ON T01.FINTERID = T02.FINTERID
                                        WHERE T01.FSTARTTIME<='{0}' AND T01.FDEADLINE>='{1}' AND T02.FSTATIONID= @FSTATIONID "
                                          , DateTime.Now, DateTime.Now), CreateParameter(context, "@FSTATIONID", request.FSTATIONID)).Rows;
            foreach (DataRow row in rows)
            {
                JObject currentObj = new JObject();
                currentObj.Add("FTEXT", row[("FTEXT")].ToStringEx());
                returnArray.Add(currentObj);
            }
            List<T_SFC_WORKFILEMANAGE> srcWorkFileManage = new List<T_SFC_WORKFILEMANAGE>();
            // Any FMode other than 1 or 2 leaves the list empty, so Files comes back as an empty
            // array.
            if (request.FMode == 2)//ESOP
            {
                // Mode 2 takes files from the station's schedule entries whose
                // FSTARTTIME..FENDTIME window contains now. A schedule entry without a matching
                // file is dropped by the inner join.
                strSql = string.Format(@"SELECT C.*
                                FROM T_BD_ESOPTEMPDATA A
                                LEFT JOIN T_BD_ESOPTEMPDATA_ENTRY B ON A.FINTERID=B.FINTERID
                                INNER JOIN T_SFC_WORKFILEMANAGE C ON B.FFILEID=C.FINTERID
                                WHERE A.FSTATIONID=@FSTATIONID AND B.FSTARTTIME<='{0}' AND B.FENDTIME>='{1}'", DateTime.Now, DateTime.Now);
                srcWorkFileManage = await context.Database.SqlQueryAsync<T_SFC_WORKFILEMANAGE>(strSql, CreateParameter(context, "@FSTATIONID", request.FSTATIONID));
            }
            else if (request.FMode == 1)
            {
                // Mode 1 first requires a work-state row for this resource and code. Without it
                // the call throws before any flow card is read.
                var rowWorkState = context.Database.SqlQuery(@"SELECT * FROM T_SFC_RESOURCEWORKSTATEENTRY 
                   WHERE FINTERID =@FRESOURCEID AND FCODE=@FCODE",
                   CreateParameter(context, "@FRESOURCEID", request.FRESOURCEID),
                   CreateParameter(context, "@FCODE", request.FCODE));
                if (rowWorkState.Rows != null && rowWorkState.Rows.Count > 0)
                {
                    var rowWorkCard = context.Database.SqlQuery(@"SELECT T01.FPROCESSID,T02.FPROROUTEID FROM T_SFC_FLOWCARDENTRY T01 LEFT JOIN T_SFC_FLOWCARD T02 ON T01.FINTERID = T02.FINTERID 
                     WHERE T01.FCODE=@FCODE", CreateParameter(context, "@FCODE", request.FCODE));
                    if (rowWorkCard.Rows != null && rowWorkCard.Rows.Count > 0)
                    {
                        // Only the first flow-card row is used, so the process and route of the
                        // first match decide which files are returned.
                        var strprocessid = rowWorkCard.Rows[0]["FPROCESSID"].ToStringEx();
                        var strprorouteid = rowWorkCard.Rows[0]["FPROROUTEID"].ToStringEx();
                        strSql = "SELECT * FROM T_SFC_WORKFILEMANAGE WHERE FPROROUTEID=@FPROROUTEID AND FPROCESSID =@FPROCESSID";
                        srcWorkFileManage = await context.Database.SqlQueryAsync<T_SFC_WORKFILEMANAGE>(strSql,
                            CreateParameter(context, "@FPROROUTEID", strprorouteid),
                            CreateParameter(context, "@FPROCESSID", strprocessid));
                    }
                    else
                        throw new O3AppException("不存在工序识别码为:" + request.FCODE + "的工序流转卡");
                }
                else
                    throw new O3AppException($"资源编码：{request.FRESOURCENUMBER} 名称：{request.FRESOURCENAME}，不存在工序识别码为:" + request.FCODE + "的生产活动");
            }
            string strErr = string.Empty;
            // Every file is probed before anything is returned. strErr is passed by reference, and
            // the call throws if it comes back non-empty.
            foreach (T_SFC_WORKFILEMANAGE file in srcWorkFileManage)
            {
                file.FIPPATH = Path.Combine(Path.Combine(GetCompleteUrl(), "src"), file.FSERVICEFILEPATH).Replace("\\", "/");
                CheckFilePath(file.FIPPATH, context, ref strErr);
            }
            if (!strErr.IsNullOrEmpty())
            {
                throw new O3AppException(strErr);
            }
            // The JSON round trip turns the typed entities, including the FIPPATH just set, into a
            // JArray that can sit inside the JObject.
            returnJobject.Add("Files", JsonConvert.DeserializeObject<JArray>(JsonConvert.SerializeObject(srcWorkFileManage)));
            return returnJobject;
        }

        /// <summary>
        /// The command exists only to obtain a parameter of the connection's provider type; the
        /// parameter outlives the disposed command. A null value is sent as DBNull.Value.
        /// </summary>
        private static DbParameter CreateParameter(APPServerContext context, string name, object value)
        {
            using (DbCommand command = context.Database.GetDbConnection().CreateCommand())
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = name;
                parameter.Value = value ?? DBNull.Value;
                return parameter;
            }
        }

        /// <summary>
        /// Runs only when the URL does not answer. It maps the URL back to a relative path, then
        /// copies that path from the upload root to the same relative place under wwwroot.
        /// </summary>
        private void CheckFilePath(string filepath, APPServerContext context, ref string strErr)
        {
            if (!UrlIsExist(filepath))
            {
                string url = filepath.Replace(GetCompleteUrl() + "/src", "").Replace("/", "\\");
                // The upload root comes from the WFMUpload parameter read through PBValue.
                string WebUpLoadPath = Path.Combine(context.PBValue("WFMUpload,C,;")[("WFMUpload")].ToStringEx(), url.Substring(1, url.Length - 1));
                string NativePath = Path.Combine(Path.Combine(Directory.GetCurrentDirectory(), @"wwwroot"), url.Substring(1, url.Length - 1));
                string serverip = context.Database.SqlQueryString("SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");
                // An empty FileServerUrl setting falls back to the loopback address.
                if (serverip.IsNullOrEmpty())
                {
                    serverip = "http://127.0.0.1";
                }
                FileHelper.WebDownLoadFile(new FileUpDownInfo()
                {
                    SourceFullPath = WebUpLoadPath,
                    TargetFullPath = NativePath,
                    ServerIP = serverip
                });
            }
        }

        /// <summary>
        /// Any failure counts as "does not exist": a bad URI, a timeout, or an error status
        /// (GetResponse throws on those). The response is disposed at once because only its success
        /// matters.
        /// </summary>
        private static bool UrlIsExist(string URL)
        {
            try
            {
                System.Net.WebRequest myWebRequest = System.Net.WebRequest.Create(URL) as System.Net.WebRequest;
                // Each probe may block for up to 10 seconds, so many missing files slow the call
                // accordingly.
                myWebRequest.Timeout = 10000;
                using (myWebRequest.GetResponse())
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private string GetCompleteUrl()
        {
            return new System.Text.StringBuilder().Append(Context.Request.Scheme)
                      .Append("://")
                      .Append(Context.Request.Host)
                      .Append(Context.Request.PathBase).ToString();
        }

        /// <summary>
        /// If no station matches the number, the default ESopStationResponse is returned rather
        /// than null.
        /// </summary>
        public async Task<ESopStationResponse> GetSourceAndCode(string stationCode)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias,LoginInfo.UserID);
            ESopStationResponse info = new ESopStationResponse();
            var row = context.Database.SqlQuery($@"SELECT A.FINTERID StationId,A.FNUMBER,A.FNAME,B.FINTERID,C.FCODE,D.FNUMBER SourceNumber,D.FNAME SourceName
                                                         FROM T_BD_ESOPSTATION A
                                                         LEFT JOIN T_ENG_RESOURCEENTRY6 B ON A.FINTERID=B.FSTATIONID
                                                         LEFT JOIN T_SFC_RESOURCEWORKSTATEENTRY C ON B.FINTERID=C.FINTERID
                                                         LEFT JOIN T_ENG_RESOURCE D ON B.FINTERID=D.FINTERID
                                                         WHERE A.FNUMBER=@FNUMBER", CreateParameter(context, "@FNUMBER", stationCode));
            // Station fields come from the first row, since every joined row carries the same
            // station columns.
            if (row != null && row.Rows.Count > 0)
            {
                info = new ESopStationResponse
                {
                    StationId = row.Rows[0]["StationId"].ToStringEx(),
                    StationNumber = row.Rows[0]["FNUMBER"].ToStringEx(),
                    StationName = row.Rows[0]["FNAME"].ToStringEx(),
                    //每个站点中一个或多个资源
                    SourceInfoList = row.AsEnumerable()
                    .Where(t => !t["FINTERID"].IsNullOrEmpty()).GroupBy(t => t["FINTERID"].ToStringEx()).Select(t => new SourceResopnse
                    {
                        SourceId = t.Key,
                        SourceNumber = t.FirstOrDefault()?["SourceNumber"].ToStringEx(),
                        SourceName = t.FirstOrDefault()?["SourceName"].ToStringEx(),
                        ProcessCodeInfoList = t.Where(u => !u["FCODE"].IsNullOrEmpty())
                        .GroupBy(u => u["FCODE"].ToStringEx()).Select(u => new ProcessCodeInfo { ProcessCode = u.Key }).ToList()
                    }).ToList()
                };
            }
            return info;
        }
    }
}

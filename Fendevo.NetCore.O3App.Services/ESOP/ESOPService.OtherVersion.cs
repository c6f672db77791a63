/*
 * Given a station, and optionally a resource and a process code, this gathers the announcements
 * valid right now and the work files to show, and it also lists which resources and process codes
 * belong to a station. GetAnnounceAndFile reads announcements, picks work files by request mode,
 * then builds a public URL for each file from the current HTTP request. It also makes sure a local
 * copy exists under wwwroot, downloading it from the file server when missing. GetSourceAndCode
 * joins station, resource and work-state rows and groups them into resources with distinct process
 * codes. Each public method opens its own context from the login info, and request strings go
 * through EscapeSql before being formatted into SQL.
 */
using ODK.WPF.Helper;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Models.ESOP;
using Fendevo.NetCore.O3App.Domain.Service.MasterData.Sfc.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.IServices;
using Fendevo.NetCore.O3App.Services.CommonFunction;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Models.IOTService.IOTService.Eso;
using Fendevo.NetCore.O3App.Domain.Service.Bd.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.ESOP;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.Model;
using Fendevo.NetCore.O3App.Repositories.ESOP;
using Fendevo.NetCore.O3App.Shared;
namespace Fendevo.NetCore.O3App.Services.ESOP
{
    /// <summary>
    /// Registered as transient, so every resolution builds a new service, and Init receives the
    /// same repository that the base constructor got.
    /// </summary>
    [MapTo(typeof(IESOPService), ServiceLifetime.Transient)]
    public class ESOPService : ServiceBase<BaseEntity, IESOPRepository>, IESOPService
    {
        public ESOPService(IESOPRepository repository) : base(repository)
        {
            Init(repository);
        }

        /// <summary>
        /// 移动端获得公告和文件
        /// </summary>
        /// <returns></returns>
        public async Task<object> GetAnnounceAndFile(ESOPRequest request)
        {
            // The context is tied to the logged-in user's database alias and user id, so every
            // query runs against that tenant.
            var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            JObject returnJobject = new JObject();
            // FTIME carries the server clock at the moment the response was built.
            returnJobject.Add("FTIME", DateTime.Now);
            string sql = string.Empty;
            JArray announceArray = new JArray();
            // The array is attached while still empty, and the announcement objects appended below
            // show up in the returned object.
            returnJobject.Add("Announces", announceArray);
            //获得公告
            var announceTable = context.Database.SqlQuery(string.Format(
                    @"SELECT T01.* FROM T_BD_ESOPNOTIFUCATION T01 INNER JOIN T_BD_ESOPNOTIFUCATIONENTRY T02 ON T01.FINTERID = T02.FINTERID
                                        WHERE T01.FSTARTTIME<='{0}' AND T01.FDEADLINE>='{1}' AND T02.FSTATIONID= '{2}' ",
                    DateTime.Now, DateTime.Now, EscapeSql(request.FSTATIONID)));
            // Each matching row yields an object holding only its FTEXT, in the order the query
            // returned them.
            foreach (DataRow row in announceTable.Rows)
            {
                JObject tem = new JObject();
                tem.Add("FTEXT", row["FTEXT"].ToStringEx());
                announceArray.Add(tem);
            }

            // This stays empty for any FMode other than 1 or 2, so Files is then an empty array.
            List<T_SFC_WORKFILEMANAGE> workFileManageList = new List<T_SFC_WORKFILEMANAGE>();
            if (request.FMode == 2)
            {
                // Mode 2 takes the files scheduled for this station whose entry window, from
                // FSTARTTIME to FENDTIME, contains the current time.
                sql = string.Format(@"SELECT C.*
                                FROM T_BD_ESOPTEMPDATA A
                                LEFT JOIN T_BD_ESOPTEMPDATA_ENTRY B ON A.FINTERID=B.FINTERID
                                INNER JOIN T_SFC_WORKFILEMANAGE C ON B.FFILEID=C.FINTERID
                                WHERE A.FSTATIONID='{0}' AND B.FSTARTTIME<='{1}' AND B.FENDTIME>='{2}'",EscapeSql(request.FSTATIONID),DateTime.Now,DateTime.Now);
                workFileManageList = await context.Database.SqlQueryAsync<T_SFC_WORKFILEMANAGE>(sql);
            }
            else if (request.FMode == 1)
            {
                // 根据资源编码，资源名称，进入站点编码，获得资源工作状态
                DataTable table = context.Database.SqlQuery($@"SELECT * FROM T_SFC_RESOURCEWORKSTATEENTRY 
                   WHERE FINTERID ='{EscapeSql(request.FRESOURCEID)}' AND FCODE='{EscapeSql(request.FCODE)}'");
                // Mode 1 first requires a work-state entry for this resource with the given code,
                // otherwise it throws with the resource number and name.
                if (table.Rows != null && table.Rows.Count > 0)
                {
                    //根据进入站点编码，查询出工单工序流转卡
                    DataTable flowcardTable = context.Database.SqlQuery($@"SELECT T01.FPROCESSID,T02.FPROROUTEID FROM T_SFC_FLOWCARDENTRY T01 LEFT JOIN T_SFC_FLOWCARD T02 ON T01.FINTERID = T02.FINTERID 
                     WHERE T01.FCODE='{EscapeSql(request.FCODE)}'");
                    if (flowcardTable.Rows != null && flowcardTable.Rows.Count > 0)
                    {
                        //获得工序
                        string fProcessID = flowcardTable.Rows[0]["FPROCESSID"].ToStringEx();
                        string fProRouteID = flowcardTable.Rows[0]["FPROROUTEID"].ToStringEx();
                        //查询作业文件
                        sql = @"SELECT * FROM T_SFC_WORKFILEMANAGE WHERE FPROROUTEID='" + fProRouteID + "' AND FPROCESSID ='" + fProcessID + "'";
                        workFileManageList = await context.Database.SqlQueryAsync<T_SFC_WORKFILEMANAGE>(sql);
                    }
                    else
                    {
                        throw new O3AppException("不存在工序识别码为:" + request.FCODE + "的工序流转卡");
                    }
                }
                else
                {
                    throw new O3AppException("资源编码：" + request.FRESOURCENUMBER + " 名称：" + request.FRESOURCENAME + "，不存在工序识别码为:" + request.FCODE + "的生产活动");
                }
            }

            string strErr = string.Empty;
            //比对文件是否存在，如果不存在，走一次http 下载
            foreach (T_SFC_WORKFILEMANAGE tem in workFileManageList)
            {
                tem.FIPPATH = Path.Combine(Path.Combine(GetCompleteUrl(), "src"), tem.FSERVICEFILEPATH).Replace("\\", "/");
                // FIPPATH must be set before this call, because CheckFilePath works backwards from
                // that URL to the local path.
                CheckFilePath(tem.FIPPATH, context, ref strErr);
            }
            // Any collected error aborts the whole response before Files is added, so the caller
            // gets either every file or an exception.
            if (!strErr.IsNullOrEmpty())
            {
                throw new O3AppException(strErr);
            }
            // The round trip through JSON turns the entity list, with FIPPATH now filled, into a
            // JArray that fits inside the JObject.
            returnJobject.Add("Files", JsonConvert.DeserializeObject<JArray>(JsonConvert.SerializeObject(workFileManageList)));
            return returnJobject;
        }

        /// <summary>
        /// 查询站点识别码，资源识别码
        /// </summary>
        /// <param name="stationCode">站点编码</param>
        /// <returns></returns>
        public async Task<ESopStationResponse> GetSourceAndCode(string stationCode)
        {
            var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // If no station matches, this empty response is returned with every field left at its
            // default.
            ESopStationResponse response = new ESopStationResponse();
            //根据站点编码，查询站点所属资源，查询资源的开班状态
            DataTable dataTable = context.Database.SqlQuery($@"SELECT A.FINTERID StationId,A.FNUMBER,A.FNAME,B.FINTERID,C.FCODE,D.FNUMBER SourceNumber,D.FNAME SourceName
                                                         FROM T_BD_ESOPSTATION A
                                                         LEFT JOIN T_ENG_RESOURCEENTRY6 B ON A.FINTERID=B.FSTATIONID
                                                         LEFT JOIN T_SFC_RESOURCEWORKSTATEENTRY C ON B.FINTERID=C.FINTERID
                                                         LEFT JOIN T_ENG_RESOURCE D ON B.FINTERID=D.FINTERID
                                                         WHERE A.FNUMBER='{EscapeSql(stationCode)}'");
            // Station id, number and name come from the first row, since the left joins repeat
            // them on every row.
            if (dataTable != null && dataTable.Rows.Count > 0)
                response =
                new ESopStationResponse()
                {
                    StationId = dataTable.Rows[0]["StationId"].ToStringEx(),
                    StationNumber = dataTable.Rows[0]["FNUMBER"].ToStringEx(),
                    StationName = dataTable.Rows[0]["FNAME"].ToStringEx(),
                    SourceInfoList = dataTable.AsEnumerable().Where(t => !t["FINTERID"].IsNullOrEmpty()).GroupBy(t => t["FINTERID"].ToStringEx()).Select(t => new SourceResopnse()
                    {
                        SourceId = t.Key,
                        SourceNumber = t.FirstOrDefault()?["SourceNumber"].ToStringEx(),
                        SourceName = t.FirstOrDefault()?["SourceName"].ToStringEx(),
                        ProcessCodeInfoList = t.Where(u => !u["FCODE"].IsNullOrEmpty()).Select(u => u["FCODE"].ToStringEx()).GroupBy(u => u)
                                              .Select(u => new ProcessCodeInfo()
                                              {
                                                  ProcessCode = u.Key
                                              }).ToList()
                    }).ToList()
                };
            return response;
        }
        //检查文件路径
        private void CheckFilePath(string filepath, APPServerContext context, ref string strErr)
        {
            string filePath_1 = filepath.Replace(GetCompleteUrl() + "/src", "").Replace("/", "\\");
            string targetFullPath = Path.Combine(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot"), filePath_1.Substring(1, filePath_1.Length - 1));
            if (!File.Exists(targetFullPath))
            {
                // The upload root on the file server is read from the WFMUpload entry of the
                // parameter lookup, and the same relative path is appended to it.
                Hashtable pb = context.PBValue("WFMUpload,C,;");
                string sourceFullPath = Path.Combine(pb["WFMUpload"].ToStringEx(), filePath_1.Substring(1, filePath_1.Length - 1));
                string fileServerUrl = context.Database.SqlQueryString($"SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");
                // When the FileServerUrl parameter is missing or empty, the download goes to the
                // local machine.
                if (fileServerUrl.IsNullOrEmpty())
                {
                    fileServerUrl = "http://127.0.0.1";
                }
                FileUpDownInfo fileUpDownInfo = new FileUpDownInfo()
                {
                    SourceFullPath = sourceFullPath,

                    TargetFullPath = targetFullPath,

                    ServerIP = fileServerUrl
                };
                // Runs synchronously inside the async caller, so each missing file delays the
                // response until its download returns.
                FileHelper.WebDownLoadFile(fileUpDownInfo);
            }
        }
        /// <summary>
        /// 通过请求获取的状态码来判断远程地址是否有效
        /// </summary>
        /// <param name="URL"></param>
        /// <returns></returns>
        private static bool UrlIsExist(string URL)//接收URL
        {
            // Any exception, including a timeout after 10 seconds or an HTTP error status that
            // WebRequest raises as WebException, makes this return false.
            WebResponse webResponse;
            try
            {
                WebRequest webRequest = WebRequest.Create(URL);
                webRequest.Timeout = 10000;//设置请求超时时间为10s
                webResponse = webRequest.GetResponse();//请求
                return true;//成功
            }
            catch
            {
                return false;//失败
            }
        }
        /// <summary>
        /// 获取域名
        /// </summary>
        /// <returns></returns>
        private string GetCompleteUrl()
        {
            // Host includes the port when one is present, and PathBase is empty unless the app is
            // mounted under a sub-path.
            var url = new StringBuilder()
           .Append(Context.Request.Scheme)
           .Append("://")
           .Append(Context.Request.Host)
           .Append(Context.Request.PathBase.Value).ToString();
            return url;
        }

        /// <summary>
        /// Doubling single quotes keeps the value inside its quoted SQL literal, so O'Brien becomes
        /// O''Brien. A null value returns null, which string formatting and interpolation render as
        /// an empty string.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return value?.ToString()?.Replace("'", "''");
        }
    }

}

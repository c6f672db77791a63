/*
 * Provides base-data and configuration services over ISysConfigDataRepository. Most methods check
 * their parameters, then cast the stored repository and delegate. Failures throw O3AppException
 * with a code: 400 for missing keys, 600 for bad values, and 700 when nothing is found.
 * GetAllFlexValues builds on GetAllStock. Upload saves a file into a dated local folder, forwards
 * it to the configured file server, and returns a URL on that server.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using System.IO;
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Linq;
using Fendevo.NetCore.O3App.Services.CommonFunction;
using Fendevo.Data;
using Microsoft.EntityFrameworkCore;

namespace Fendevo.NetCore.O3App.Services.BaseData
{
    /// <summary>
    /// The attribute pairs this class with ISysConfigDataService under a transient lifetime.
    /// </summary>
    [MapTo(typeof(ISysConfigDataService), ServiceLifetime.Transient)]
    public class SysConfigDataService : ServiceBase<BaseEntity, ISysConfigDataRepository>, ISysConfigDataService
    {
        private IMemoryCache _cache;
        /// <summary>
        /// Extensions are compared case-insensitively, so "ASPX" is blocked just like "aspx".
        /// Upload rejects any extension in this set.
        /// </summary>
        private static readonly HashSet<string> BlockedUploadExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "asp", "aspx", "ashx", "asmx", "asax", "ascx", "axd", "cshtml", "vbhtml", "config", "cer", "cdx",
            "htm", "html", "shtml", "shtm", "stm", "xhtml", "xht", "svg", "svgz", "xml", "xsl", "xslt",
            "js", "mjs", "vbs", "php", "phtml", "jsp", "jspx", "cgi", "pl", "py", "exe", "dll", "bat", "cmd", "ps1", "sh", "hta", "swf"
        };
        public SysConfigDataService(ISysConfigDataRepository repository, IMemoryCache memoryCache) : base(repository)
        {
            this.Init(repository);
            _cache = memoryCache;
        }


        public async Task<TBdAppversion> GetLatestAppInfo(int apkTypeD)
        {
            return await ((ISysConfigDataRepository)this.repository).GetLatestAppInfo(apkTypeD);
        }

        public async Task<List<BD_FLEXVALUES>> GetAllFlexValues(Dictionary<string, string> paramaters)
        {
            List<T_BD_STOCK> tempStockData = await this.GetAllStock(paramaters);
            // GetAllStock throws when nothing matches, so index 0 always exists here. Only the
            // first matching warehouse is checked and used.
            if (!tempStockData[0].FISOPENLOCATION)
            {
                throw new O3AppException("该仓库没有启用仓位管理", 700);
            }
            // The flex values are looked up by the first warehouse's FINTERID; a warehouse without
            // location management never reaches this lookup.
            string fInterID = tempStockData[0].FINTERID;  //仓库fInterID
            List<BD_FLEXVALUES> reFlexValuesList = await ((ISysConfigDataRepository)this.repository).GetAllFlexValues(fInterID);
            return reFlexValuesList;
        }

        public async Task<List<T_BAS_IMAGEPAGEVIEW>> GetAllImagePageView()
        {
            return await ((ISysConfigDataRepository)this.repository).GetAllImagePageView();
        }

        /// <summary>
        /// 取得个人日志服务
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<List<T_BD_PERSONDIARY>> GetAllPersonDiary(Dictionary<string, string> paramaters)
        {
            string dateTime = string.Empty;
            string fInterID = string.Empty;
 
            //日期检查
            if (paramaters.ContainsKey("dateTime"))
            {
                dateTime = paramaters["dateTime"].ToString();
                if (!CheckDateTime.IsDate(dateTime))
                {
                    throw new O3AppException("传参信息错误，非时间类型", 600);
                }
            }

            List<T_BD_PERSONDIARY> retData = await ((ISysConfigDataRepository)repository).GetAllPersonDiary(dateTime, fInterID);
            // An empty result is turned into a code 700 exception instead of an empty list.
            if (retData.Count <= 0)
            {
                throw new O3AppException("未找到日志信息", 700);
            }
            return (retData);
        }


        /// <summary>
        /// 取得仓库库存服务
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<List<T_BD_STOCK>> GetAllStock(Dictionary<string, string> paramaters)
        {

            // Both keys must be present, but only stockNumber must be non-empty; orgid may be
            // blank.
            if (!paramaters.ContainsKey("stockNumber") || !paramaters.ContainsKey("orgid"))
            {
                throw new O3AppException("传参信息错误，未定义", 400);
            }

            if (string.IsNullOrEmpty(paramaters["stockNumber"].ToString()))
            {
                throw new O3AppException("传参信息错误，仓库代码信息为空", 600);
            }

            // The whole parameter dictionary goes to the repository, including any extra keys.
            List<T_BD_STOCK> retData = await ((ISysConfigDataRepository)repository).GetAllStock(paramaters);
            if (retData.Count <= 0)
            {
                throw new O3AppException("仓库信息未找到", 700);
            }
            return (retData);
        }


        /// <summary>
        /// 更新个人日志服务
        /// </summary>
        /// <param name="diary"></param>
        /// <returns></returns>
        public async Task<List<T_BD_PERSONDIARY>> UpdatePersonDiary(T_BD_PERSONDIARY diary)
        {
            List<T_BD_PERSONDIARY> retData = await ((ISysConfigDataRepository)repository).UpDatePersonDiary(diary);
            return (retData);
        }

        /// <summary>
        /// 删除个人日志服务
        /// </summary>
        /// <param name="interId"></param>
        /// <returns></returns>
        public async Task<string> DeletePersonDiary(string interId)
        {
            string retData = await ((ISysConfigDataRepository)repository).DeletePersonDiary(interId);
            return (retData);
        }

        /// <summary>
        /// 取得个人事项服务
        /// </summary>
        /// <returns></returns>
        public async Task<List<T_BD_PERSONALMATTERS>> GetAllPersonalMatters()
        {

            List<T_BD_PERSONALMATTERS> retData = await ((ISysConfigDataRepository)repository).GetAllPersonalMatters();
            if (retData.Count <= 0)
            {
                throw new O3AppException("未找到个人事项信息", 700);
            }
            return (retData);
        }


        /// <summary>
        /// 更新个人事项表单值服务
        /// </summary>
        /// <returns></returns>
        public async Task<List<T_BD_PERSONALMATTERS>> UpdatePersonalMatters(JObject data)
        {

            // Only the presence of FINFO and FPERSONALDATE is checked; their values go unchecked
            // to the repository.
            if (!data.ContainsKey("FINFO") || !data.ContainsKey("FPERSONALDATE"))
            {
                throw new O3AppException("传参信息错误", 400);
            }

            List<T_BD_PERSONALMATTERS> retData = await ((ISysConfigDataRepository)repository).UpdatePersonalMatters(data);
            return (retData);
        }


        /// <summary>
        /// 查询ALL类型的数据
        /// </summary>
        /// <returns></returns>
        public async Task<List<Basic>> QueryALLResource(Dictionary<string, string> paramaters)
        {

            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【数据类型】传参信息错误，未定义", 400);
            }

            // basicType must parse as an int and be a defined BasicTableName value. For example,
            // "abc" fails TryParse, and a number with no enum member fails IsDefined; both throw
            // code 400.
            if (!int.TryParse(paramaters["basicType"].ToString(), out int basicType) || !Enum.IsDefined(typeof(Domain.Enums.ReportCodes.BasicTableName), basicType))
            {
                throw new O3AppException("【数据类型】传参类型错误，值设定有误", 400);
            }

            return await ((ISysConfigDataRepository)repository).QueryALLResource(paramaters);
        }

        /// <summary>
        /// 查询登录信息服务
        /// </summary>
        /// <returns></returns>
        public async Task<LoginRequest> QueryLoginUserInfo(string useNO)
        {

            // Null or empty user numbers throw without a code; anything else is passed through.
            if (useNO == null || useNO.ToString() == "")
            {
                throw new O3AppException("用户信息传参错误!!");
            }

            return await ((ISysConfigDataRepository)repository).QueryLoginUserInfo(useNO);
        }

        /// <summary>
        /// 获取打印格式服务
        /// </summary>
        public async Task<List<SysPrintData>> SysPrintIteam(SysPrintIteam data)
        {
            // Only PrgKey is checked before the request is passed on.
            if (data.PrgKey == null || data.PrgKey.ToString() == "")
            {
                throw new O3AppException("单据信息传参错误!!");
            }
            return await ((ISysConfigDataRepository)repository).SysPrintIteam(data);
        }

        /// <summary>
        /// 获取蓝牙打印格式
        /// </summary>
        public async Task<List<Basic>> SysPrintBluetooth(SysPrintIteam data)
        {
            if (data.PrgKey == null || data.PrgKey.ToString() == "")
            {
                throw new O3AppException("单据信息传参错误!!");
            }
            return await ((ISysConfigDataRepository)repository).SysPrintBluetooth(data);
        }

        /// <summary>
        /// 文件上传
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public async Task<string> Upload(IFormFile file)
        {
            // Files go to FendevoTemp/yyyyMMdd under the current directory and get a 32-character
            // GUID name plus the original extension. The returned URL points at the file server,
            // not at this host.
            string url;
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                if (file == null)
                {
                    throw new O3AppException("上传文件为空!!", 400);
                }
                // The folder is created on first use each day and reused for later uploads that
                // day.
                string webRootPath = Directory.GetCurrentDirectory();
                var uploadPath = Path.Combine("FendevoTemp", DateTime.Now.ToString("yyyyMMdd"));
                string urlpath = "FendevoTemp/" + DateTime.Now.ToString("yyyyMMdd");
                string dirPath = Path.Combine(webRootPath, uploadPath);
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
                string fileExt = Path.GetExtension(file.FileName).Trim().Trim('.');
                // The extension must be letters or digits only, which excludes values such as
                // "a.b" or "x y", and it must not be in the blocked set.
                if (!fileExt.All(char.IsLetterOrDigit) || BlockedUploadExts.Contains(fileExt))
                {
                    throw new O3AppException("上传文件类型不允许!!", 400);
                }

                // A random GUID name means two uploads of the same original file never overwrite
                // each other.
                string newFileName = Guid.NewGuid().ToString().Replace("-", "") + "." + fileExt;
                string filePath = Path.Combine(dirPath, newFileName);
                using (FileStream stream = new FileStream(filePath, FileMode.Create))
                {
                    await file.CopyToAsync(stream);

                }
                string fileAbsoluteDownPath = Directory.GetCurrentDirectory() + "\\" + uploadPath + "\\" + newFileName;
                string fileRelativeDownPath = GetCompleteUrl() + "/" + uploadPath + "/" + newFileName;

                //切图读取目标路径
                var serverIP = context.Database.SqlQueryString($"SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");
                Hashtable PBCursor = context.PBValue("EQPICUpload,C,;");
                string FilePath = PBCursor["EQPICUpload"].ToStringEx();
                // The copy to the file server runs only when the saved file is found at this path,
                // which is built with backslash separators.
                if (File.Exists(fileAbsoluteDownPath))
                {
                    //备注: 处理切图软件部署问题
                    if (serverIP.IsNullOrEmpty())
                    {
                        // A missing file server URL falls back to the local loopback address, and
                        // that address is also used in the returned URL.
                        serverIP = "http://127.0.0.1";
                    }

                    FileUpDownInfo myUpInfo = new FileUpDownInfo()
                    {
                        SourceFileName = newFileName,
                        SourceFilePath = Directory.GetCurrentDirectory() + "\\" + uploadPath,
                        TargetFileName = newFileName,
                        TargetFilePath = Path.Combine(FilePath, uploadPath),
                        ServerIP = serverIP
                    };

                    FileHelper.WebUpLoadFile(myUpInfo);
                }

                // The text between the first and last backslash of the root path becomes the URL
                // segment. For example, "D:\Share\Pics\" gives indexes 2 and 13, so Substring(3,
                // 10) yields "Share\Pics". This needs at least two backslashes in the path.
                int firstLong = FilePath.IndexOf("\\");
                int lastLong = FilePath.LastIndexOf("\\");
                string fileCut = FilePath.Substring(firstLong + 1, lastLong - firstLong - 1);
                url = serverIP + "/" + fileCut + "/" + urlpath + "/" + newFileName;

                string urlLast = await Task.Run(() => url);
                return urlLast;
            }
            finally
            {
                if (context != null) context.Dispose();
            }
        }


        /// <summary>
        /// 拓展
        /// </summary>
        /// <returns></returns>
        private string GetCompleteUrl() //获取域名地址
        {
            StringBuilder Url = new StringBuilder();

            Url.Append(Context.Request.Scheme).Append("://").Append(Context.Request.Host).Append(Context.Request.PathBase);

            return Url.ToString();
        }

    }
}

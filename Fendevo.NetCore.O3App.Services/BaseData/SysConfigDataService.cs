/*
 * Serves the app's base-data requests by checking the request parameters and passing the call to
 * the injected repository, which returns the rows. A missing or invalid parameter, or an empty
 * result, is raised as an O3AppException with a numeric code instead of being returned. The base
 * constructor gives the repository the caller's login info, and Init gives it again, so every
 * query runs for the user named in the bearer token. Upload is the only method that works outside
 * the repository. It saves the file under a dated local folder, copies it to a file server taken
 * from the system parameters, and returns a URL built from those settings.
 */
using System;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using System.Collections.Generic;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using System.Data.Common;
using Fendevo.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using Fendevo.NetCore.O3App.Shared.Utils;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Domain.Enums.ReportCodes;
using Newtonsoft.Json.Linq;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.CSharp.RuntimeBinder;
using System.Text;
using Fendevo.NetCore.O3App.Services.CommonFunction;
using Microsoft.Extensions.Caching.Memory;
using Fendevo.NetCore.O3App.Domain.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Services.BaseData
{
    [MapTo(typeof(ISysConfigDataService), ServiceLifetime.Transient)]
    public class SysConfigDataService : ServiceBase<BaseEntity, ISysConfigDataRepository>, ISysConfigDataService
    {
		private IMemoryCache _cache;

		/// <summary>
		/// 构造函数
		/// </summary>
		public SysConfigDataService(ISysConfigDataRepository repository, IMemoryCache memoryCache)
			: base(repository)
		{
			// This repeats the base constructor's assignment of LoginInfo to the repository. Both
			// read the LoginInfo that was parsed and cached on first use, so the second call does
			// not query the database again.
			Init(repository);
			_cache = memoryCache;
		}

        /// <summary>
        /// 查询最新的APK版本信息
        /// </summary>
        /// <returns></returns>
        public async Task<TBdAppversion> GetLatestAppInfo(int apkTypeD)
        {
            return await this.repository.GetLatestAppInfo(apkTypeD);
        }

        /// <summary>
        /// 获取仓位信息
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<List<BD_FLEXVALUES>> GetAllFlexValues(Dictionary<string, string> paramaters)
        {
            // GetAllStock checks the parameters and throws when no stock matches, so stockList has
            // at least one element here. Only the first match is used.
            List<T_BD_STOCK> stockList = await GetAllStock(paramaters);

            // Only a stock with location management switched on has locations. For any other
            // stock, code 700 is thrown instead of returning an empty list.
            if (!stockList[0].FISOPENLOCATION)
            {
                throw new O3AppException("该仓库没有启用仓位管理", 700);
            }

            string stockId = stockList[0].FINTERID;

            // Locations are looked up by the stock's internal FINTERID, not by the stock number
            // the caller sent.
            return await this.repository.GetAllFlexValues(stockId);
        }

        /// <summary>
        /// 查询图片页面对照
        /// </summary>
        /// <returns></returns>
        public async Task<List<T_BAS_IMAGEPAGEVIEW>> GetAllImagePageView()
        {
            return await this.repository.GetAllImagePageView();
        }

        /// <summary>
        /// 查询个人日志
        /// </summary>
        /// <returns></returns>
        public async Task<List<T_BD_PERSONDIARY>> GetAllPersonDiary(Dictionary<string, string> paramaters)
        {
            string dateTime = string.Empty;

            string dateEndTime = string.Empty;

            // dateTime is optional. When it is absent, an empty string goes to the repository;
            // when it is present, it must pass CheckDateTime.IsDate or code 600 is thrown.
            if (paramaters.ContainsKey("dateTime"))
            {
                dateTime = paramaters["dateTime"];

                if (!CheckDateTime.IsDate(dateTime))
                {
                    throw new O3AppException("传参信息错误，非时间类型", 600);
                }
            }

            List<T_BD_PERSONDIARY> diaryList = await this.repository.GetAllPersonDiary(dateTime, dateEndTime);

            // An empty list is raised as error 700, so callers never receive an empty diary list.
            if (diaryList.Count <= 0)
            {
                throw new O3AppException("未找到日志信息", 700);
            }

            return diaryList;
        }

        /// <summary>
        /// 查询仓库信息
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<List<T_BD_STOCK>> GetAllStock(Dictionary<string, string> paramaters)
        {
            // Both keys must be present (code 400), but only stockNumber is checked for content.
            // The whole dictionary, orgid included, is passed to the repository unchanged.
            if (!paramaters.ContainsKey("stockNumber") || !paramaters.ContainsKey("orgid"))
            {
                throw new O3AppException("传参信息错误，未定义", 400);
            }

            if (string.IsNullOrEmpty(paramaters["stockNumber"]))
            {
                throw new O3AppException("传参信息错误，仓库代码信息为空", 600);
            }

            List<T_BD_STOCK> stockList = await this.repository.GetAllStock(paramaters);

            // No matching stock is an error (700), which is what lets GetAllFlexValues read
            // element 0 without a count check.
            if (stockList.Count <= 0)
            {
                throw new O3AppException("仓库信息未找到", 700);
            }

            return stockList;
        }

        /// <summary>
        /// 更新/创建我的日志
        /// </summary>
        /// <param name="diary"></param>
        /// <returns></returns>
        public async Task<List<T_BD_PERSONDIARY>> UpdatePersonDiary(T_BD_PERSONDIARY diary)
        {
            return await this.repository.UpDatePersonDiary(diary);
        }

        /// <summary>
        /// 删除我的日志
        /// </summary>
        /// <param name="interId"></param>
        /// <returns></returns>
        public async Task<string> DeletePersonDiary(string interId)
        {
            return await this.repository.DeletePersonDiary(interId);
        }

        /// <summary>
        /// 查询个人事项
        /// </summary>
        /// <returns></returns>
        public async Task<List<T_BD_PERSONALMATTERS>> GetAllPersonalMatters()
        {
            List<T_BD_PERSONALMATTERS> mattersList = await this.repository.GetAllPersonalMatters();

            // As with diaries, an empty result is thrown as code 700 rather than returned.
            if (mattersList.Count <= 0)
            {
                throw new O3AppException("未找到个人事项信息", 700);
            }

            return mattersList;
        }

        /// <summary>
        /// 更新个人事项
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<List<T_BD_PERSONALMATTERS>> UpdatePersonalMatters(JObject data)
        {
            // Only the presence of FINFO and FPERSONALDATE is checked. Their values and any other
            // fields go to the repository as they are.
            if (!data.ContainsKey("FINFO") || !data.ContainsKey("FPERSONALDATE"))
            {
                throw new O3AppException("传参信息错误", 400);
            }

            return await this.repository.UpdatePersonalMatters(data);
        }

        /// <summary>
        /// 查询基础数据
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<List<Basic>> QueryALLResource(Dictionary<string, string> paramaters)
        {
            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【数据类型】传参信息错误，未定义", 400);
            }

            // basicType must parse as an int and also be a defined BasicTableName value, so a
            // non-numeric text or an undefined number both give 400. The parsed number is not
            // passed on; the repository receives the original dictionary.
            if (!int.TryParse(paramaters["basicType"].ToString(), out int basicType) || !Enum.IsDefined(typeof(BasicTableName), basicType))
            {
                throw new O3AppException("【数据类型】传参类型错误，值设定有误", 400);
            }

            return await this.repository.QueryALLResource(paramaters);
        }

        /// <summary>
        /// 查询用户信息
        /// </summary>
        /// <param name="useNO"></param>
        /// <returns></returns>
        public async Task<LoginRequest> QueryLoginUserInfo(string useNO)
        {
            // ToString on a string returns the same string, so this is a null-or-empty test. A
            // user number made only of spaces passes.
            if (useNO == null || useNO.ToString() == "")
            {
                throw new O3AppException("用户信息传参错误!!");
            }

            return await this.repository.QueryLoginUserInfo(useNO);
        }

        /// <summary>
        /// 根据单据查询出对应的打印数据
        /// </summary>
        /// <returns></returns>
        public async Task<List<SysPrintData>> SysPrintIteam(SysPrintIteam data)
        {
            // PrgKey gets the same null-or-empty test as in SysPrintBluetooth before the
            // repository builds the print rows.
            if (data.PrgKey == null || data.PrgKey.ToString() == "")
            {
                throw new O3AppException("单据信息传参错误!!");
            }

            return await this.repository.SysPrintIteam(data);
        }
        /// <summary>
        /// 根据单据查询出对应的打印数据
        /// </summary>
        /// <returns></returns>
        public async Task<List<Basic>> SysPrintBluetooth(SysPrintIteam data)
        {
            if (data.PrgKey == null || data.PrgKey.ToString() == "")
            {
                throw new O3AppException("单据信息传参错误!!");
            }

            return await this.repository.SysPrintBluetooth(data);
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        public async Task<string> Upload(IFormFile file)
        {
            // The context is created from LoginInfo before the try, so the finally disposes it on
            // every path, including the throw for a null file.
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try {
                if (file == null)
                {
                    throw new O3AppException("上传文件为空!!", 400);
                }

                //先创建图片本地化路径(文件根目录)  --使用-相对路径
                string webRootPath = Directory.GetCurrentDirectory();
                // uploadPath is relative: FendevoTemp plus the current day as yyyyMMdd. Files of
                // one day share a folder, and the same relative path is reused on the file server
                // and in the URL.
                string uploadPath = Path.Combine("FendevoTemp", DateTime.Now.ToString("yyyyMMdd"));
                // This is the same folder written with a forward slash for the URL, since
                // Path.Combine uses the operating system's separator.
                string urlpath = "FendevoTemp/" + DateTime.Now.ToString("yyyyMMdd");

                string uploadPathTemp = Path.Combine(webRootPath, uploadPath);
                if (!Directory.Exists(uploadPathTemp))
                {
                    Directory.CreateDirectory(uploadPathTemp);
                }
                
                // The extension is taken without its dot, so "Photo.JPG" gives "JPG". The
                // lowercase copy is used only for the check; the stored name keeps the original
                // case.
                string extensionName = Path.GetExtension(file.FileName).Trim('.');
                string extensionLower = extensionName.ToLowerInvariant();
                // An extension is rejected if it contains any character that is not a letter or
                // digit, or if it is one of the listed script, markup and executable types. Either
                // case gives code 400 before anything is written.
                if (!extensionLower.All(char.IsLetterOrDigit) || new[] {
                    "asp", "aspx", "ashx", "asmx", "asa", "asax", "ascx", "axd", "cshtml", "vbhtml", "cer", "cdx", "config", "svc", "soap", "rem",
                    "htm", "html", "shtml", "shtm", "stm", "xhtml", "xht", "svg", "svgz", "xml", "xsl", "xslt", "js", "mjs", "hta", "mht", "mhtml", "swf",
                    "php", "php3", "php4", "php5", "phtml", "jsp", "jspx", "cgi", "pl", "py", "sh", "bat", "cmd", "exe", "dll", "ps1", "vbs" }.Contains(extensionLower))
                {
                    throw new O3AppException("不支持的文件类型!!", 400);
                }
                // A dashless GUID replaces the client's file name, so two uploads on the same day
                // get different names and the client's name is not used on disk.
                string newFileName = Guid.NewGuid().ToString().Replace("-", "") + "."  + extensionName;
                
                string path = Path.Combine(uploadPathTemp, newFileName);
                using (FileStream stream = new FileStream(path, FileMode.Create))
                {
                    //上传文件到服务器上（文件流）
                    await file.CopyToAsync(stream);
                }
                //本地文件存储路径
                string filePath = Path.Combine(Directory.GetCurrentDirectory(), uploadPath, newFileName);
                string pcpath = GetCompleteUrl() + "/" + uploadPath + "/" + newFileName;

                // FileServerUrl and the remote root folder EQPICUpload are both read from system
                // parameters in the caller's database.
                string FileServerUrl = context.Database.SqlQueryString(@"SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");
                string EQPICUpload = context.PBValue(@"EQPICUpload,C,;")["EQPICUpload"].ToStringEx();

                // The copy to the file server runs only if the local file exists. The returned URL
                // is built either way.
                if (File.Exists(filePath))
                {
                    if (FileServerUrl.IsNullOrEmpty())
                    {
                        // An empty FileServerUrl falls back to a loopback address, and that
                        // fallback also ends up in the returned URL.
                        FileServerUrl = "http://127.0.0.1";
                    }
                    
                    // On the server, the file keeps the same name and the same dated relative
                    // folder, placed under the EQPICUpload root.
                    FileUpDownInfo uploadInfo = new FileUpDownInfo()
                    {
                        SourceFileName = newFileName,
                        SourceFilePath = Path.Combine(Directory.GetCurrentDirectory(), uploadPath),
                        TargetFileName = newFileName,
                        TargetFilePath = Path.Combine(EQPICUpload, uploadPath),
                        ServerIP = FileServerUrl
                    };
                    FileHelper.WebUpLoadFile(uploadInfo);//上传文件
                }

                // The URL folder is the text between the first and the last backslash of
                // EQPICUpload. For example, D:\Share\Images\ gives index1 2, index2 15 and the
                // folder Share\Images. The value needs at least two backslashes, otherwise
                // Substring throws.
                var index1 = EQPICUpload.IndexOf("\\");
                var index2 = EQPICUpload.LastIndexOf("\\");

                var folderName = EQPICUpload.Substring(index1 + 1, index2 - index1 - 1);

                // The result has the form server / folder / FendevoTemp/day / new file name. It is
                // returned even when the server copy was skipped.
                string urlEq = FileServerUrl + "/" + folderName + "/" + urlpath + "/" + newFileName;

                return await Task.Run(() => { return urlEq; });
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }

        private string GetCompleteUrl()
        {
            return new StringBuilder()
                .Append(Context.Request.Scheme)
                .Append("://")
                .Append(Context.Request.Host)
                .Append(Context.Request.PathBase)
                .ToString();
        }
    }
}

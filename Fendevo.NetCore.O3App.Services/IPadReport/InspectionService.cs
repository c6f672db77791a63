/*
 * Checks request objects for first-article and process inspections, assignment documents and
 * abnormal calls, then passes each one to the repository the constructor receives and returns its
 * result unchanged. Every check that fails throws O3AppException with status 400 before the
 * repository is called, and the checks run in source order, so the first missing field decides the
 * message. DownAssignDocument also opens an APPServerContext for the LoginInfo database and user.
 * It copies a file from a file server into wwwroot when no local copy exists, and returns a link
 * built from the current request through GetCompleteUrl.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Services.CommonFunction;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    /// <summary>
    /// 首道检
    /// </summary>
    [MapTo(typeof(IInspectionService), ServiceLifetime.Transient)]
    public class InspectionService : ServiceBase<BaseEntity, IInspectionRepository>, IInspectionService
    {
        /// <summary>
        /// The same repository goes to the base constructor and to Init, and every method below
        /// reaches the data layer only through the repository member.
        /// </summary>
        public InspectionService(IInspectionRepository repository) : base(repository)
        {
            Init(repository);
        }
        /// <summary>
        /// Only null counts as missing, so an empty Resource or a zero Page or Size passes here. A
        /// null SData would throw NullReferenceException at the first property access, not an
        /// O3AppException.
        /// </summary>
        public async Task<List<dynamic>> GetFirstInspection(GetFirstInspection SData)
        {
            if (SData.Resource == null)
            {
                throw new O3AppException("传参信息错误，资源未定义", 400);
            }
            if (SData.Page == null)
            {
                throw new O3AppException("传参信息错误，页数未定义", 400);
            }
            if (SData.Size == null)
            {
                throw new O3AppException("传参信息错误，页显示数量未定义", 400);
            }
            if (SData.Status == null)
            {
                throw new O3AppException("传参信息错误，状态未定义", 400);
            }
            var returnData = await repository.GetFirstInspection(SData);
            return returnData;
        }

        /// <summary>
        /// Same four checks as GetFirstInspection, but the repository's GetFirstInspections result
        /// comes back as a single dynamic instead of a list.
        /// </summary>
        public async Task<dynamic> GetFirstInspections(GetFirstInspection SData)
        {
            if (SData.Resource == null)
            {
                throw new O3AppException("传参信息错误，资源未定义", 400);
            }
            if (SData.Page == null)
            {
                throw new O3AppException("传参信息错误，页数未定义", 400);
            }
            if (SData.Size == null)
            {
                throw new O3AppException("传参信息错误，页显示数量未定义", 400);
            }
            if (SData.Status == null)
            {
                throw new O3AppException("传参信息错误，状态未定义", 400);
            }
            var returnData = await repository.GetFirstInspections(SData);
            return returnData;
        }
        public async Task<string> SaveFirstInspection(SaveFirstInspection SData)
        {
            if (SData.FInterID == null)
            {
                throw new O3AppException("传参信息错误，单据内码未定义", 400);
            }
            if (SData.FTestType == null)
            {
                throw new O3AppException("传参信息错误，检验方式未定义", 400);
            }
            // For a nullable value type, ToString of an empty value returns an empty string, so
            // this test catches a missing quantity. Any number, including 0, gives a non-empty
            // string and passes.
            if (SData.FQty.ToString() == "")
            {
                throw new O3AppException("传参信息错误，检验数量未定义", 400);
            }
            if (SData.FCount.ToString() == "")
            {
                throw new O3AppException("传参信息错误，送检数量未定义", 400);
            }
            if (SData.FAcceptQty.ToString() == "")
            {
                throw new O3AppException("传参信息错误，合格数量未定义", 400);
            }
            if (SData.FUnAcceptQty.ToString() == "")
            {
                throw new O3AppException("传参信息错误，不合格数量未定义", 400);
            }
            // Zero counts as unset here, so a valid test result must be a non-zero code.
            if (SData.FTestResult == 0)
            {
                throw new O3AppException("传参信息错误，检验结果未定义", 400);
            }

            var returnData = await repository.SaveFirstInspection(SData);
            return returnData;
        }

        public async Task<List<dynamic>> GetProcessInspection(GetFirstInspection SData)
        {
            if (SData.Resource == null)
            {
                throw new O3AppException("传参信息错误，资源未定义", 400);
            }
            if (SData.Page == null)
            {
                throw new O3AppException("传参信息错误，页数未定义", 400);
            }
            if (SData.Size == null)
            {
                throw new O3AppException("传参信息错误，页显示数量未定义", 400);
            }
            if (SData.Status == null)
            {
                throw new O3AppException("传参信息错误，状态未定义", 400);
            }
            var returnData = await repository.GetProcessInspection(SData);
            return returnData;
        }

        public async Task<dynamic> GetProcessInspections(GetFirstInspection SData)
        {
            if (SData.Resource == null)
            {
                throw new O3AppException("传参信息错误，资源未定义", 400);
            }
            if (SData.Page == null)
            {
                throw new O3AppException("传参信息错误，页数未定义", 400);
            }
            if (SData.Size == null)
            {
                throw new O3AppException("传参信息错误，页显示数量未定义", 400);
            }
            if (SData.Status == null)
            {
                throw new O3AppException("传参信息错误，状态未定义", 400);
            }
            var returnData = await repository.GetProcessInspections(SData);
            return returnData;
        }

        public async Task<dynamic> ScanProcessCode(ScanProcessCode SData)
        {
            if (SData.Barcode == null)
            {
                throw new O3AppException("请先扫描条码！", 400);
            }
            if (SData.Barcode == "")
            {
                throw new O3AppException("扫入条码不能为空!!", 400);
            }
            var returnData = await repository.ScanProcessCode(SData);
            return returnData;
        }
        public async Task<dynamic> SaveProcessInspection(SaveProcessInspection SData)
        {
            if (SData.FInterID == null)
            {
                throw new O3AppException("传参信息错误，单据内码未定义", 400);
            }
            // This save method checks FTestType through ToString. SaveFirstInspection uses a null
            // check instead.
            if (SData.FTestType.ToString() == "")
            {
                throw new O3AppException("传参信息错误，检验方式未定义", 400);
            }
            if (SData.FQty.ToString() == "")
            {
                throw new O3AppException("传参信息错误，检验数量未定义", 400);
            }
            if (SData.FCount.ToString() == "")
            {
                throw new O3AppException("传参信息错误，送检数量未定义", 400);
            }
            if (SData.FAcceptQty.ToString() == "")
            {
                throw new O3AppException("传参信息错误，合格数量未定义", 400);
            }
            if (SData.FUnAcceptQty.ToString() == "")
            {
                throw new O3AppException("传参信息错误，不合格数量未定义", 400);
            }
            // Unlike SaveFirstInspection's zero test, here an empty FTestResult also counts as
            // unselected, and the message says so.
            if (SData.FTestResult.IsNullOrEmpty())
            {
                throw new O3AppException("传参信息错误，检验结果未定义或检验结果未选择", 400);
            }


            // FInterID can only be empty here, because null was already rejected above. In that
            // case the unit, material, process, flow card and code ids must all be present. For
            // example, FInterID "" with FProcessID null fails with the process-code message.
            if (string.IsNullOrEmpty(SData.FInterID))
            {
                if (SData.FUnitID == null)
                {
                    throw new O3AppException("传参信息错误，单位码未定义", 400);
                }
                if (SData.FMaterialID == null)
                {
                    throw new O3AppException("传参信息错误，物料码未定义", 400);
                }
                if (SData.FProcessID == null)
                {
                    throw new O3AppException("传参信息错误，工序码未定义", 400);
                }
                if (SData.FFlowCardID == null)
                {
                    throw new O3AppException("传参信息错误，工序流转卡内码未定义", 400);
                }
                if (SData.FCode == null)
                {
                    throw new O3AppException("传参信息错误，工序识别码未定义", 400);
                }
            }
            else
            {
                if (SData.FTestType.ToString() == "")
                {
                    throw new O3AppException("检验方式为空", 400);
                }
                if (SData.FQty.ToString() == "")
                {
                    throw new O3AppException("检验数量为空", 400);
                }
                if (SData.FCount.ToString() == "")
                {
                    throw new O3AppException("送检数量为空", 400);
                }
                if (SData.FAcceptQty.ToString() == "")
                {
                    throw new O3AppException("合格数量为空", 400);
                }
            }
            var returnData = await repository.SaveProcessInspection(SData);
            return returnData;
        }

        /// <summary>
        /// No checks are made; the request goes straight to the repository.
        /// </summary>
        public async Task<dynamic> GetAssignDocument(GetAssignDocument SData)
        {
            var returnData = await repository.GetAssignDocument(SData);
            return returnData;
        }

        public async Task<dynamic> DownAssignDocument(DownAssignDocument SData)
        {
            dynamic returnData;
            // The context is created before the try block so the finally block can dispose it on
            // both the success and the exception path.
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                returnData = new { };
                string fileNumber = SData.FBillNO.ToStringEx();//执行单编号
                string sourceFileName = SData.FFileName.ToStringEx();//被下载文件名
                // Both names are joined into a local path and a URL, so any separator or a "." or
                // ".." name is refused. For example, FBillNO "..\\x" fails on the backslash, and
                // the path stays inside wwwroot/DownAssignDocument.
                if (!IsPlainName(fileNumber) || !IsPlainName(sourceFileName))
                {
                    throw new O3AppException("传参信息错误，执行单编号或文件名无效", 400);
                }
                // This is the local cache folder. The download below writes into the same folder,
                // so a later request for the same bill number and file name finds the file and
                // skips the fetch.
                string fileFullPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "DownAssignDocument", fileNumber, sourceFileName);//被下载文件全路径
                // The link is built from the same two names whether or not a download happens, and
                // the request's base URL comes first.
                string returnUrl = GetCompleteUrl() + "/src/DownAssignDocument/" + fileNumber + "/" + sourceFileName; //拼接下载链接
                // An existing local file is reused as it is; it is never compared with the server
                // copy.
                if (!File.Exists(fileFullPath))
                {
                    // Reads the FileServerUrl row from SYS_DEPARAMETERS.
                    string fileServerIP = context.Database.SqlQueryString("SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");//查询数据库目前是否配置了文件服务器路径

                    // When no server URL is configured, the download falls back to the local
                    // loopback host.
                    if (fileServerIP.IsNullOrEmpty())
                    {
                        fileServerIP = "http://127.0.0.1";
                    }
                    // The WFMUpload value from PBValue is the remote root folder, and the bill
                    // number is the subfolder under it.
                    string upFilePath = ((context.PBValue("WFMUpload,C,;")["WFMUpload"]).ToStringEx());

                    FileHelper.WebDownLoadFile(new FileUpDownInfo
                    {
                        SourceFileName = sourceFileName,
                        SourceFilePath = Path.Combine(upFilePath, fileNumber),
                        TargetFileName = sourceFileName,
                        TargetFilePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "DownAssignDocument", fileNumber),
                        ServerIP = fileServerIP
                    });
                }
                returnData = new { fullFilePath = returnUrl };
                // The result is already computed; Task.Run only wraps it in a completed task for
                // the async signature.
                return await Task.Run(() =>
                {
                    return returnData;
                });
            }
            finally
            {
                if (context != null)
                {
                    context.Dispose();
                }
            }
        }
        /// <summary>
        /// Returns true for a name like "report.pdf" and false for ".", "..", "a/b", "a\\b" or
        /// "c:x". The explicit list adds the separators and the colon because
        /// Path.GetInvalidFileNameChars differs by operating system.
        /// </summary>
        private static bool IsPlainName(string name)
        {
            return name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0;
        }

        /// <summary>
        /// Builds scheme, "://", the host with any port, and PathBase. This keeps the application's
        /// sub-path prefix, so the download link resolves under the same mount point as the
        /// request.
        /// </summary>
        private string GetCompleteUrl()
        {

            //获取客户端的站点信息
            var host = new StringBuilder().Append(Context.Request.Scheme).Append("://").Append(Context.Request.Host).Append((string)Context.Request.PathBase);
            return host.ToString();
        }


        ///获取异常呼叫表体
        public async Task<dynamic> GetAbnormalCall(GetAbnormalCall SData)
        {
            // Abnormal-call queries need Resource, Page and Size but not Status, unlike the
            // inspection queries above.
            if (SData.Resource == null)
            {
                throw new O3AppException("传参信息错误，资源未定义", 400);
            }
            if (SData.Page == null)
            {
                throw new O3AppException("传参信息错误，页数未定义", 400);
            }
            if (SData.Size == null)
            {
                throw new O3AppException("传参信息错误，页显示数量未定义", 400);
            }
            var returnData = await repository.GetAbnormalCall(SData);
            return returnData;
        }


        /// 获取异常呼叫表头
        public async Task<dynamic> GetAbnormalCalls(GetAbnormalCall SData)
        {
            if (SData.Resource == null)
            {
                throw new O3AppException("传参信息错误，资源未定义", 400);
            }
            if (SData.Page == null)
            {
                throw new O3AppException("传参信息错误，页数未定义", 400);
            }
            if (SData.Size == null)
            {
                throw new O3AppException("传参信息错误，页显示数量未定义", 400);
            }
            var returnData = await repository.GetAbnormalCalls(SData);
            return returnData;
        }
        public async Task<string> DoAbnormalCall(DoAbnormalCall SData)
        {
            if (SData.DoType == null)
            {
                throw new O3AppException("传参信息错误，操作类型未定义", 400);
            }
            if (SData.ListFInterID == null)
            {
                throw new O3AppException("传参信息错误，内码列表未定义", 400);
            }
            // A list that exists but has no ids means no rows were ticked, and it is rejected with
            // its own message.
            if (SData.ListFInterID.Count == 0)
            {
                throw new O3AppException("未勾选需要操作的数据", 400);
            }
            // A DoType that is not null but converts to an empty string is rejected separately
            // from a null one.
            if (SData.DoType.ToStringEx() == "")
            {
                throw new O3AppException("操作类型为空", 400);
            }
            // Only DoType "2" checks the handling fields. Any other non-empty DoType goes to the
            // repository with just the id list checked.
            if (SData.DoType.ToStringEx() == "2")
            {
                if (SData.IsDule == null)
                {
                    throw new O3AppException("传参信息错误，是否处理未定义", 400);
                }
                // IsDule is read as a string and then converted to a boolean. When it is false, no
                // handler, time or result is required.
                if (SData.IsDule.ToStringEx().ToBoolean())
                {
                    if (SData.DuleUserID == null)
                    {
                        throw new O3AppException("传参信息错误，处理人未定义", 400);
                    }
                    if (SData.DuleTime == null)
                    {
                        throw new O3AppException("传参信息错误，处理时间未定义", 400);
                    }
                    if (SData.DuleResult == null)
                    {
                        throw new O3AppException("传参信息错误，处理结果未定义", 400);
                    }
                    // A DuleTime that is not null but converts to an empty string still fails,
                    // which separates a blank time from an absent one.
                    if (SData.DuleTime.ToStringEx().IsNullOrEmpty())
                    {
                        throw new O3AppException("处理时间为空", 400);
                    }
                }

            }
            // The repository receives the whole request, including any handling fields that were
            // not checked when IsDule is false.
            var returnData = await repository.DoAbnormalCall(SData);
            return returnData;
        }

    }
}

/*
 * Service-layer logic for inspector work on tablet reports: first-piece and in-process inspection
 * sheets, assignment documents and abnormal call sheets. Most public methods check required fields
 * on their request object, throw O3AppException with status 400 at the first missing one, and then
 * pass the object unchanged to the matching IInspectionRepository method. Most read methods come
 * in pairs, and per their summaries the second of each pair also returns the total count.
 * DownAssignDocument differs: it serves a file from a local cache under wwwroot and first fetches
 * it from a file server when the cached copy is absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Repositories.Common;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using System.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using ODK.WPF.Helper;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Services.CommonFunction;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    /// <summary>
    /// 检验员业务表 服务层
    /// </summary>
    [MapTo(typeof(IInspectionService), ServiceLifetime.Transient)]
    public class InspectionService : ServiceBase<BaseEntity, IInspectionRepository>, IInspectionService
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="repository"></param>
        public InspectionService(IInspectionRepository repository)
            : base(repository)
        {
            // 初始化
            Init(repository);

        }

        /// <summary>
        /// 获取首件检验单
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<List<Object>> GetFirstInspection(GetFirstInspection SData)
        {
            #region 参数检查
            // The paging request needs Resource, Page, Size and Status to be non-null; the checks
            // run in this order, so the first missing field sets the error message.
            if (SData.Resource == null) throw new O3AppException("传参信息错误，资源未定义", 400);
            if (SData.Page == null) throw new O3AppException("传参信息错误，页数未定义", 400);
            if (SData.Size == null) throw new O3AppException("传参信息错误，页显示数量未定义", 400);
            if (SData.Status == null) throw new O3AppException("传参信息错误，状态未定义", 400);
            #endregion
            // The repository does the query and the paging; this method adds no filtering of its
            // own.
            return await (repository as IInspectionRepository).GetFirstInspection(SData);
        }

        /// <summary>
        /// 获取首件检验单 带条数
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<Object> GetFirstInspections(GetFirstInspection SData)
        {
            #region 参数检查
            // These are the same checks as in GetFirstInspection, because both methods take the
            // same request type and differ only in the repository call.
            if (SData.Resource == null) throw new O3AppException("传参信息错误，资源未定义", 400);
            if (SData.Page == null) throw new O3AppException("传参信息错误，页数未定义", 400);
            if (SData.Size == null) throw new O3AppException("传参信息错误，页显示数量未定义", 400);
            if (SData.Status == null) throw new O3AppException("传参信息错误，状态未定义", 400);
            #endregion
            return await (repository as IInspectionRepository).GetFirstInspections(SData);
        }

        /// <summary>
        /// 保存首件检验单数据
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> SaveFirstInspection(SaveFirstInspection SData)
        {
            #region 参数检查
            // FInterID and FTestType must be present before any quantity field is looked at.
            if (SData.FInterID == null) throw new O3AppException("传参信息错误，单据内码未定义", 400);
            if (SData.FTestType == null) throw new O3AppException("传参信息错误，检验方式未定义", 400);
            if (SData.FQty.ToString() == "") throw new O3AppException("传参信息错误，检验数量未定义", 400);
            if (SData.FCount.ToString() == "") throw new O3AppException("传参信息错误，送检数量未定义", 400);
            if (SData.FAcceptQty.ToString() == "") throw new O3AppException("传参信息错误，合格数量未定义", 400);
            if (SData.FUnAcceptQty.ToString() == "") throw new O3AppException("传参信息错误，不合格数量未定义", 400);
            // A test result of zero is treated as unset, so zero cannot be used as a result code
            // here.
            if (SData.FTestResult == 0) throw new O3AppException("传参信息错误，检验结果未定义", 400);
            #endregion
            return await (repository as IInspectionRepository).SaveFirstInspection(SData);
        }

        /// <summary>
        /// 获取过程检验单
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<List<Object>> GetProcessInspection(GetFirstInspection SData)
        {
            #region 参数检查
            // Process inspection reuses the GetFirstInspection request type, so it requires the
            // same four paging fields.
            if (SData.Resource == null) throw new O3AppException("传参信息错误，资源未定义", 400);
            if (SData.Page == null) throw new O3AppException("传参信息错误，页数未定义", 400);
            if (SData.Size == null) throw new O3AppException("传参信息错误，页显示数量未定义", 400);
            if (SData.Status == null) throw new O3AppException("传参信息错误，状态未定义", 400);
            #endregion
            return await (repository as IInspectionRepository).GetProcessInspection(SData);
        }

        /// <summary>
        /// 获取过程检验单 带总数
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<Object> GetProcessInspections(GetFirstInspection SData)
        {
            #region 参数检查
            if (SData.Resource == null) throw new O3AppException("传参信息错误，资源未定义", 400);
            if (SData.Page == null) throw new O3AppException("传参信息错误，页数未定义", 400);
            if (SData.Size == null) throw new O3AppException("传参信息错误，页显示数量未定义", 400);
            if (SData.Status == null) throw new O3AppException("传参信息错误，状态未定义", 400);
            #endregion
            return await (repository as IInspectionRepository).GetProcessInspections(SData);
        }

        /// <summary>
        /// 扫描检验码过程检验
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<Object> ScanProcessCode(ScanProcessCode SData)
        {
            #region 参数检查
            // Null and empty barcodes get separate messages: the first asks the user to scan, the
            // second says the scanned text cannot be blank.
            if (SData.Barcode == null) throw new O3AppException("请先扫描条码！", 400);
            if (SData.Barcode == "") throw new O3AppException("扫入条码不能为空!!", 400);
            #endregion
            return await (repository as IInspectionRepository).ScanProcessCode(SData);
        }


        /// <summary>
        /// 保存过程检验单数据
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<Object> SaveProcessInspection(SaveProcessInspection SData)
        {
            #region 参数检查
            // Unlike the first-piece save, FTestResult is checked with IsNullOrEmpty rather than
            // against zero, and the other required fields depend on whether FInterID is empty.
            if (SData.FInterID == null) throw new O3AppException("传参信息错误，单据内码未定义", 400);
            if (SData.FTestType.ToString()=="") throw new O3AppException("传参信息错误，检验方式未定义", 400);
            if (SData.FQty.ToString() == "") throw new O3AppException("传参信息错误，检验数量未定义", 400);
            if (SData.FCount.ToString() == "") throw new O3AppException("传参信息错误，送检数量未定义", 400);
            if (SData.FAcceptQty.ToString() == "") throw new O3AppException("传参信息错误，合格数量未定义", 400);
            if (SData.FUnAcceptQty.ToString() == "") throw new O3AppException("传参信息错误，不合格数量未定义", 400);
            if (SData.FTestResult.IsNullOrEmpty()) throw new O3AppException("传参信息错误，检验结果未定义或检验结果未选择", 400);
            // A null FInterID was already rejected above, so this branch runs only for an empty
            // string; it then requires unit, material, process, flow card and process code
            // identifiers.
            if (string.IsNullOrEmpty(SData.FInterID)==true) //如果传入内码为空
            {
                if (SData.FUnitID == null) throw new O3AppException("传参信息错误，单位码未定义", 400);
                if (SData.FMaterialID == null) throw new O3AppException("传参信息错误，物料码未定义", 400);
                if (SData.FProcessID == null) throw new O3AppException("传参信息错误，工序码未定义", 400);
                if (SData.FFlowCardID == null) throw new O3AppException("传参信息错误，工序流转卡内码未定义", 400);
                if (SData.FCode == null) throw new O3AppException("传参信息错误，工序识别码未定义", 400);
            }
            else
            {
                // With a non-empty FInterID, test type and quantities are checked again with
                // shorter messages; these repeat the earlier checks on the same fields.
                if (SData.FTestType.ToString() == "") throw new O3AppException("检验方式为空", 400);
                if (SData.FQty.ToString() == "") throw new O3AppException("检验数量为空", 400);
                if (SData.FCount.ToString() == "") throw new O3AppException("送检数量为空", 400);
                if (SData.FAcceptQty.ToString() == "") throw new O3AppException("合格数量为空", 400);
            }
            #endregion
            return await (repository as IInspectionRepository).SaveProcessInspection(SData);
        }

        /// <summary>
        /// 获取分派单
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<Object> GetAssignDocument(GetAssignDocument SData)
        {
            // No validation happens here; whatever GetAssignDocument carries goes straight to the
            // repository.
            return await (repository as IInspectionRepository).GetAssignDocument(SData);
        }

        /// <summary>
        /// 下载分派单
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<Object> DownAssignDocument(DownAssignDocument SData)
        {
            // Opens its own APPServerContext for the current login's database alias and user, and
            // disposes it when the using block ends; it is needed only for the parameter lookups
            // when the file must be fetched.
            object returnData = "";
            using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                returnData = new { };
                string FBillNO = SData.FBillNO.ToStringEx();
                string FFileName = SData.FFileName.ToStringEx();
                // Both names go into a local path and a URL, so each must be a single path
                // segment; a value such as '..' or one containing a separator is rejected before
                // any path is built.
                if (!IsSingleSegment(FBillNO)) throw new O3AppException("传参信息错误，单据编号不合法", 400);
                if (!IsSingleSegment(FFileName)) throw new O3AppException("传参信息错误，文件名不合法", 400);
                // 绝对路径
                string fileAbsoluteDownPath = Directory.GetCurrentDirectory() + "\\wwwroot\\DownAssignDocument\\" + FBillNO + "\\" + FFileName;
                // 相对路径
                string fileRelativeDownPath = GetCompleteUrl() + "/src/DownAssignDocument/" + FBillNO + "/" + FFileName;
                // The local copy acts as a cache: when the file already sits under
                // wwwroot\DownAssignDocument\<bill number>, there is no database read and no
                // server download.
                if (!File.Exists(fileAbsoluteDownPath))
                {
                    // The file server address comes from the FileServerUrl row of
                    // SYS_DEPARAMETERS, with the local loopback host as the fallback when that
                    // value is null or empty.
                    var serverIP = context.Database.SqlQueryString("SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");
                    if (serverIP.IsNullOrEmpty())
                    {
                        serverIP = "http://127.0.0.1";
                    }
                    // The WFMUpload entry of the hashtable returned by PBValue is the server-side
                    // base folder, and the bill number is appended to it to form the source
                    // directory.
                    Hashtable PBCursor = context.PBValue("WFMUpload,C,;");
                    string filePath = PBCursor["WFMUpload"].ToStringEx();
                    FileUpDownInfo myDownInfo = new FileUpDownInfo
                    {
                        SourceFileName = FFileName, // 服务器端文件名
                        SourceFilePath = Path.Combine(filePath, FBillNO), // 服务器文件完整路径
                        TargetFileName = FFileName, // 保存在本地文件名
                        TargetFilePath = Directory.GetCurrentDirectory() + "\\wwwroot\\DownAssignDocument\\" + FBillNO, // 本地完整路径
                        ServerIP = serverIP // 文件服务器地址
                    };

                    // Copies the file into the bill's folder under wwwroot, so later calls for the
                    // same bill and file name are served from the cache.
                    FileHelper.WebDownLoadFile(myDownInfo);
                }
                returnData = new { data = fileRelativeDownPath };
                // Task.Run only wraps the object already built so the method can stay async; all
                // the work above runs synchronously.
                return await Task.Run(() => returnData);
            }
        }
        /// <summary>
        /// Returns true when name can serve as one file or folder name: it is not '.' or '..', it
        /// has none of the platform's invalid file name characters, and it has no '/', '\' or ':'.
        /// The separators are tested explicitly because the invalid character set depends on the
        /// operating system; for example, both 'a/b' and 'C:x' return false on every platform.
        /// </summary>
        private static bool IsSingleSegment(string name)
        {
            if (name == "." || name == "..") return false;
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            return name.IndexOf('/') < 0 && name.IndexOf('\\') < 0 && name.IndexOf(':') < 0;
        }

        /// <summary>
        /// Joins the request's scheme, '://', host (including the port when the host value carries
        /// one) and path base, with no trailing slash, to give the base for links the client can
        /// open.
        /// </summary>
        private string GetCompleteUrl()
        {
            return new StringBuilder().Append(Context.Request.Scheme)
                  .Append("://").Append(Context.Request.Host)
                  .Append(Context.Request.PathBase).ToString();
        }

        /// <summary>
        /// 获取异常呼叫单
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<Object> GetAbnormalCall(GetAbnormalCall SData)
        {
            #region 参数检查
            // Abnormal call queries need Resource, Page and Size but, unlike the inspection
            // queries, no Status.
            if (SData.Resource == null) throw new O3AppException("传参信息错误，资源未定义", 400);
            if (SData.Page == null) throw new O3AppException("传参信息错误，页数未定义", 400);
            if (SData.Size == null) throw new O3AppException("传参信息错误，页显示数量未定义", 400);
            #endregion
            return await (repository as IInspectionRepository).GetAbnormalCall(SData);
        }

        /// <summary>
        /// 获取异常呼叫单 带总数
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<Object> GetAbnormalCalls(GetAbnormalCall SData)
        {
            #region 参数检查
            // These are the same three checks as in GetAbnormalCall, because both take the same
            // request type.
            if (SData.Resource == null) throw new O3AppException("传参信息错误，资源未定义", 400);
            if (SData.Page == null) throw new O3AppException("传参信息错误，页数未定义", 400);
            if (SData.Size == null) throw new O3AppException("传参信息错误，页显示数量未定义", 400);
            #endregion
            return await (repository as IInspectionRepository).GetAbnormalCalls(SData);
        }

        /// <summary>
        /// 异常呼叫单-进行处理处
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> DoAbnormalCall(DoAbnormalCall SData)
        {
            #region 参数检查
            // DoType and the ID list are checked for null first, and then an empty list is
            // rejected, so the repository never receives a call with nothing selected.
            if (SData.DoType == null) throw new O3AppException("传参信息错误，操作类型未定义", 400);
            if (SData.ListFInterID == null) throw new O3AppException("传参信息错误，内码列表未定义", 400);
            var listFInterID = SData.ListFInterID;
            if (listFInterID.Count == 0) throw new O3AppException("未勾选需要操作的数据", 400);
            if (SData.DoType.ToStringEx() == "") throw new O3AppException("操作类型为空", 400);
            // DoType is compared as text: only the value 2 requires the handling fields, and other
            // non-empty types pass with just the ID list.
            if (SData.DoType.ToStringEx() == "2")
            {
                if (SData.IsDule == null) throw new O3AppException("传参信息错误，是否处理未定义", 400);
                // When IsDule converts to true, the handler, the time and the result must all be
                // present, and the time must also be non-empty as text.
                if (SData.IsDule.ToStringEx().ToBoolean() == true)
                {
                    if (SData.DuleUserID == null) throw new O3AppException("传参信息错误，处理人未定义", 400);
                    if (SData.DuleTime == null) throw new O3AppException("传参信息错误，处理时间未定义", 400);
                    if (SData.DuleResult == null) throw new O3AppException("传参信息错误，处理结果未定义", 400);
                    if (SData.DuleTime.ToStringEx().IsNullOrEmpty()) throw new O3AppException("处理时间为空", 400);
                }
            }
            #endregion
            // Returns the repository's string result as it is.
            return await (repository as IInspectionRepository).DoAbnormalCall(SData);
        }
    }
}

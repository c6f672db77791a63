/*
 * Handles warehouse inspection requests for a mobile client. Simple methods check request fields
 * and pass them to ISTKAPPINSPECTRepository. GetTestItems, GetACRE and SubmitSTKAPPInspect work
 * out sample size and accept/reject counts through the static GetInspectionRule, which reads three
 * sampling tables. SubmitSTKAPPInspect checks every scanned barcode and groups the barcodes into
 * material lines. It then collects the inserts and updates for the request bill, a stock-status
 * conversion bill, and one quality-check bill per line, and runs them as a single transaction at
 * the end. TestBarcode checks a scan against a quality-check bill, InspectionItems attaches file
 * links and fetches missing files from a file server, and UploadTestFile stores and records a new
 * test file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Services.CommonFunction;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 仓库出库请检
    /// </summary>
    [MapTo(typeof(ISTKAPPINSPECTService), ServiceLifetime.Transient)]
    public class STKAPPINSPECTService : ServiceBase<BaseEntity, ISTKAPPINSPECTRepository>, ISTKAPPINSPECTService
    {
        /// <summary>
        /// Handles the inspection queries, the bill-number generation in SubmitSTKAPPInspect and
        /// its final transaction; it is the same instance the base class receives as repository.
        /// </summary>
        private readonly ISTKAPPINSPECTRepository _stkAppInspectRepository;

        /// <summary>
        /// Only SubmitSTKAPPInspect uses this, to load the check record of each scanned barcode
        /// before anything is built.
        /// </summary>
        private readonly IBarcodeRepository _barcodeRepository;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repository"></param>
        public STKAPPINSPECTService(ISTKAPPINSPECTRepository repository, IBarcodeRepository barcodeRepository) : base(repository)
        {
            // Both repositories go through the base Init first; the two field copies below are
            // what the service methods call directly.
            Init(repository);
            Init(barcodeRepository);
            _stkAppInspectRepository = repository;
            _barcodeRepository = barcodeRepository;
        }

        /// <summary>
        /// 获取基本资料
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<List<GetBDInformation>> GetBDInformation(GetBDInformationParameter SData)
        {
            // Only an empty text is rejected here; any further filtering by basic-data type is
            // done by the repository, which receives the whole request.
            if (SData.fType.ToString().Equals(""))
            {
                throw new O3AppException("基本资料类型为空", 400);
            }
            // The repository result is returned unchanged, with no mapping or caching in this
            // layer.
            return await _stkAppInspectRepository.GetBDInformation(SData);
        }

        /// <summary>
        /// 获取检验水平
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<object> GetAQL(getAQL SData)
        {
            // Same pattern as GetBDInformation: an empty type is rejected with status 400 and
            // everything else goes straight to the repository.
            if (SData.fType.ToString().Equals(""))
            {
                throw new O3AppException("检验水平类型为空", 400);
            }
            return await _stkAppInspectRepository.GetAQL(SData);
        }

        /// <summary>
        /// 检验项目
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<DataTable> GetTestItems(GetTestItems SData)
        {

            // The context is opened before validation, so the using declaration disposes it
            // however the method ends, including when a check below throws; it serves only the
            // sampling-table queries.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

            // FMQTY must be present and non-blank; later it is read with ToInt32 for the sampling
            // lookup and with ToDecimal for full inspection.
            if(SData.FMQTY == null || SData.FMQTY.ToString().Equals(""))
            {
                throw new O3AppException("送检数量为空", 400);
            }

            // Zero is rejected on its own because it passes the blank check above.
            if (TypeExtend.ToDecimal(SData.FMQTY) == 0)
            {
                throw new O3AppException("送检数量为0", 400);
            }

            // orgID and FINTERID are required here but this method never reads them itself; they
            // reach the repository inside SData.
            if (SData.orgID == null || SData.orgID.ToString().Equals(""))
            {
                throw new O3AppException("组织信息为空", 400);
            }

            if (SData.FINTERID == null || SData.FINTERID.ToString().Equals(""))
            {
                throw new O3AppException("检验单内码为空", 400);
            }

            // Each returned row is one check item whose FQCLEV and FAQL decide how FAC, FRE and
            // FSAMPLEQTY are filled; the loop writes those columns in place on the same table it
            // returns.
            var TestItems = await _stkAppInspectRepository.GetTestItems(SData);
            for (int i = 0; i < TestItems.Rows.Count; i++)
            {
                var bd = TestItems.Rows[i];
                // Level and AQL are read as text; the level is converted with ToInt on every
                // comparison below and the AQL is passed as text, because GetInspectionRule
                // matches it by exact string.
                var lvl = bd["FQCLEV"].ToStringEx();
                var aql = bd["FAQL"].ToStringEx();
                var GetInspectionRuleSQL = new List<string>();
                // Levels 0 to 7 go to GetInspectionRule, which splits 0–6 (GB2828 size codes) from
                // 7 (the C0 plan). The three queries must stay in this order because it reads them
                // as Tables[0], [1] and [2]. They run again for every qualifying row.
                if (TypeExtend.ToInt(lvl) >= 0 && TypeExtend.ToInt(lvl) <= 7)
                {
                    GetInspectionRuleSQL.Add("SELECT * FROM T_BD_GB2828SAMPLESIZECODE ORDER BY FRANGESTART;");
                    GetInspectionRuleSQL.Add("SELECT * FROM T_BD_GB2828SAMPLINGPLAN ORDER BY FNUMBER;");
                    GetInspectionRuleSQL.Add("SELECT * FROM T_DB_C0SAMPLINGPLAN;");
                    var dataset = context.Database.SqlQuery(GetInspectionRuleSQL);
                    // Example: for a quantity of 1 the call returns sample size 1, AC 0 and RE 1
                    // whatever the level and AQL, without reading the tables.
                    var result = GetInspectionRule(dataset, TypeExtend.ToInt32(lvl), aql, TypeExtend.ToInt32(SData.FMQTY));
                    // AC and RE come back as numbers from the rule and are stored as decimals to
                    // fit the row's columns.
                    bd["FAC"] = TypeExtend.ToDecimal(result.AC);
                    bd["FRE"] = TypeExtend.ToDecimal(result.RE);
                    bd["FSAMPLEQTY"] = result.SampleSize;
                }
                //全数检验
                else if (TypeExtend.ToInt(lvl) == 9)
                {
                    // Level 9 samples the whole submitted quantity and leaves FAC and FRE as the
                    // repository returned them; any other level, such as 8, leaves the row exactly
                    // as loaded.
                    bd["FSAMPLEQTY"] = TypeExtend.ToDecimal(SData.FMQTY);
                }
            }
            // The same DataTable instance from the repository is returned, now with the computed
            // columns overwritten.
            return TestItems;

        }

        /// <summary>
        /// 获取AC,RE
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<FSampleQtyACRE> GetACRE(GetACRE SData)
        {

            // Like GetTestItems, but the level and AQL come from the request instead of from table
            // rows, and a single result object is returned.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

            if (SData.FMQTY == null || SData.FMQTY.ToString().Equals(""))
            {
                throw new O3AppException("送检数量为空", 400);
            }

            if (TypeExtend.ToDecimal(SData.FMQTY) == 0)
            {
                throw new O3AppException("送检数量为0", 400);
            }

            // Level and AQL are both required here, unlike GetTestItems, where each row supplies
            // its own.
            if (SData.FQCLEV == null || SData.FQCLEV.ToString().Equals(""))
            {
                throw new O3AppException("检验水平为空", 400);
            }

            if (SData.FAQL == null || SData.FAQL.ToString().Equals(""))
            {
                throw new O3AppException("AQL为空", 400);
            }

            // data keeps whatever defaults FSampleQtyACRE has for any level outside 0–7 and 9, and
            // is returned that way.
            var data = new FSampleQtyACRE();
            var lvl = TypeExtend.ToStringEx(SData.FQCLEV);
            var aql = TypeExtend.ToStringEx(SData.FAQL);
            var GetInspectionRuleSQL = new List<string>();
            if (TypeExtend.ToInt(lvl) >= 0 && TypeExtend.ToInt(lvl) <= 7)
            {
                GetInspectionRuleSQL.Add("SELECT * FROM T_BD_GB2828SAMPLESIZECODE ORDER BY FRANGESTART;");
                GetInspectionRuleSQL.Add("SELECT * FROM T_BD_GB2828SAMPLINGPLAN ORDER BY FNUMBER;");
                GetInspectionRuleSQL.Add("SELECT * FROM T_DB_C0SAMPLINGPLAN;");
                var dataset = context.Database.SqlQuery(GetInspectionRuleSQL);
                // Same lookup as in GetTestItems, with FMQTY converted by ToInt32 for the lot
                // size.
                var result = GetInspectionRule(dataset, TypeExtend.ToInt32(lvl), aql, TypeExtend.ToInt32(SData.FMQTY));
                data.FAC = TypeExtend.ToDecimal(result.AC);
                data.FRE = TypeExtend.ToDecimal(result.RE);
                data.FSAMPLEQTY = result.SampleSize;
            }
            //全数检验
            else if (TypeExtend.ToInt(lvl) == 9)
            {
                // Level 9 sets only the sample size to the full quantity; FAC and FRE stay at
                // their defaults.
                data.FSAMPLEQTY = TypeExtend.ToDecimal(SData.FMQTY);
            }

            // Nothing above is awaited; the finished object is handed to Task.Run so the method
            // still returns a task.
            return await Task.Run(() => data);
        }

        /// <summary>
        /// 判断检验项目结果是否合格
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<bool> ValueIsQualified(ValueIsQualified SData)
        {

            // Only blank values are rejected. The comparison of the test value against the
            // standard is done by the repository, which receives both unit ids.
            if (SData.FQCSTD.ToString().Equals(""))
            {
                throw new O3AppException("检验标准为空", 400);
            }

            if (SData.TestValue.ToString().Equals(""))
            {
                throw new O3AppException("测试值为空", 400);
            }

            if (SData.FUNITID == null || SData.FUNITID.ToString().Equals(""))
            {
                throw new O3AppException("检验标准单位为空", 400);
            }

            if (SData.FTOOLUNITID == null || SData.FTOOLUNITID.ToString().Equals(""))
            {
                throw new O3AppException("检验仪器单位为空", 400);
            }

            if (SData.FINTERID.ToString().Equals(""))
            {
                throw new O3AppException("检验单内码为空", 400);
            }

            // The repository's true or false is returned as is.
            return await _stkAppInspectRepository.ValueIsQualified(SData);
        }

        /// <summary>
        /// 仓库出库请检列表
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<DataTable> InStockInspectionList(InStockInspectionListRequest SData)
        {

            // fType chooses the bill type, PageNumber the page and BarNumber the page size; all
            // three go unchanged to the repository, which does the paging.
            if (SData.fType.ToString().Equals(""))
            {
                throw new O3AppException("检验单类型为空", 400);
            }

            if (SData.PageNumber.ToString().Equals(""))
            {
                throw new O3AppException("页码信息为空", 400);
            }

            if (SData.BarNumber.ToString().Equals(""))
            {
                throw new O3AppException("每页显示数量为空", 400);
            }

            return await _stkAppInspectRepository.InStockInspectionList(SData);
        }

        /// <summary>
        /// 检验项目
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<List<InspectionItemsDetails>> InspectionItems(InspectionItems SData)
        {

            // One context is used for all file queries of all items and is disposed when the
            // method returns.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

            if (SData.finterID.ToString().Equals(""))
            {
                throw new O3AppException("检验单内码为空", 400);
            }

            // Each item gets two file tables: Body2 from the standard files in T_BD_MCHECKTYPEFILE
            // and Body4 from the test files in T_BD_QM_CL_FILE. Both are keyed by the item's
            // FINTERID and ordered by FENTRYID.
            var data = await _stkAppInspectRepository.InspectionItems(SData);
            for (int i = 0; i < data.Count; i++)
            {
                // The LEFT JOIN to T_BD_MATERIALCHECKITEM contributes no columns and cannot drop
                // rows. FDESCRIPTION is renamed FNOTE so the standard-file table has the same
                // column names as the test-file table below.
                System.Data.DataTable Filetable = context.Database.SqlQuery(@"   SELECT
                        T01.FDETAILID,--标准文件行内码
                        T01.FNAME,--文件名称
                        T01.FDESCRIPTION AS FNOTE,--文件备注
                        T01.FURL,--文件路径
                        T01.FFILENAME--存储文件名称
                        FROM T_BD_MCHECKTYPEFILE T01
                        LEFT JOIN T_BD_MATERIALCHECKITEM T02 ON T01.FINTERID=T02.FINTERID
                        WHERE T01.FINTERID='" + data[i].FINTERID + @"'
                        ORDER BY T01.FENTRYID");
                // FileUrl is added to the loaded table before the loop so each row can carry the
                // public link built below.
                Filetable.Columns.Add("FileUrl", typeof(string));
                for (int j = 0; j < Filetable.Rows.Count; j++)
                {
                    string FFileName = Filetable.Rows[j]["FFILENAME"].ToString();


                    // FDATEFILENAME names the dated subfolder the file sits in. It is fetched
                    // separately for each row by FDETAILID, which costs one extra query per file.
                    string dateName = context.Database.SqlQueryString("SELECT FDATEFILENAME FROM T_BD_MCHECKTYPEFILE " +
                                                                      "WHERE FDETAILID='" +
                                                                      Filetable.Rows[j]["FDETAILID"].ToString() + "'");

                    // The public link and the local path point at the same file. The link is the
                    // GetCompleteUrl base plus /src/DownAssignDocument/StandardFile/<date
                    // folder>/<name>; the local path is the same layout under wwwroot, with
                    // backslash separators.
                    string fileRelativeDownPath = this.GetCompleteUrl() + "/src/DownAssignDocument/StandardFile/" + dateName + "/" + FFileName;

                    string fileAbsoluteDownPath = System.IO.Directory.GetCurrentDirectory() +
                                  "\\wwwroot\\DownAssignDocument\\StandardFile\\" + dateName + "\\" + FFileName;

                    // A file is fetched only when it is missing locally, so later requests use the
                    // cached copy; FileUrl is set after this block in both cases.
                    if (!System.IO.File.Exists(fileAbsoluteDownPath))
                    {
                        // The file-server address comes from the SYS_DEPARAMETERS entry
                        // FileServerUrl, with the loopback address below as fallback when that
                        // entry is empty.
                        string serverIP = context.Database.SqlQueryString("SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");
                        if (serverIP.IsNullOrEmpty())
                        {
                            serverIP = "http://127.0.0.1";
                        }

                        // PBValue returns a cursor whose JYDUpload entry is the remote base
                        // folder. Standard files sit under it in StandardFile/<date folder>.
                        var PBCursor = context.PBValue("JYDUpload,C,;");
                        var filePath = PBCursor[@"JYDUpload"].ToString();

                        // Source and target use the same stored FFILENAME, so the local copy keeps
                        // the server-side name and matches the path checked above.
                        FileUpDownInfo myDownInfo = new FileUpDownInfo()
                        {
                            SourceFileName = FFileName,
                            SourceFilePath = System.IO.Path.Combine(filePath, "StandardFile/" + dateName),
                            TargetFileName = FFileName,
                            TargetFilePath = System.IO.Directory.GetCurrentDirectory() +
                                  "\\wwwroot\\DownAssignDocument\\StandardFile\\" + dateName,
                            ServerIP = serverIP
                        };
                        FileHelper.WebDownLoadFile(myDownInfo);
                    }

                    // The link is written whether the file was already present or has just been
                    // requested from the server.
                    Filetable.Rows[j]["FileUrl"] = fileRelativeDownPath;
                }
                data[i].Body2 = Filetable;

                // Test files come from T_BD_QM_CL_FILE, whose FFILEURL is renamed FURL so both
                // file tables share column names.
                System.Data.DataTable TestFiletable = context.Database.SqlQuery(@"   SELECT
                        T01.FDETAILID,--标准文件行内码
                        T01.FNAME,--文件名称
                        T01.FNOTE,--文件备注
                        T01.FFILEURL AS FURL,--文件路径
                        T01.FFILENAME--存储文件名称
                        FROM T_BD_QM_CL_FILE T01
                        WHERE T01.FINTERID='" + data[i].FINTERID + @"'
                        ORDER BY T01.FENTRYID");
                TestFiletable.Columns.Add("FileUrl", typeof(string));
                for (int j = 0; j < TestFiletable.Rows.Count; j++)
                {
                    string FFileName = TestFiletable.Rows[j]["FFILENAME"].ToString();

                    // As for standard files, the date folder is read for each row from the stored
                    // FDATEFILENAME, which UploadTestFile fills with the upload day in yyyyMMdd
                    // form.
                    string dateName = context.Database.SqlQueryString("SELECT FDATEFILENAME FROM T_BD_QM_CL_FILE " +
                                                                      "WHERE FDETAILID='" +
                                                                      TestFiletable.Rows[j]["FDETAILID"].ToString() + "'");

                    // UploadTestFile keeps its own local copy under the working directory, not
                    // under wwwroot. The first listing of a new test file therefore downloads it
                    // from the server into this location.
                    string fileAbsoluteDownPath = System.IO.Directory.GetCurrentDirectory() +
                                  "\\wwwroot\\DownAssignDocument\\TestFile\\" + dateName + "\\" + FFileName; 

                    string fileRelativeDownPath = this.GetCompleteUrl() + "/src/DownAssignDocument/TestFile/" + dateName + "/" + FFileName;

                    if (!System.IO.File.Exists(fileAbsoluteDownPath))
                    {
                        // The server address and remote base folder are looked up again for every
                        // missing file; they are not cached across rows or items.
                        string serverIP = context.Database.SqlQueryString("SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");
                        if (serverIP.IsNullOrEmpty())
                        {
                            serverIP = "http://127.0.0.1";
                        }

                        var PBCursor = context.PBValue("JYDUpload,C,;");
                        var filePath = PBCursor[@"JYDUpload"].ToString();

                        FileUpDownInfo myDownInfo = new FileUpDownInfo()
                        {
                            SourceFileName = FFileName,
                            SourceFilePath = System.IO.Path.Combine(filePath, "TestFile/" + dateName),
                            TargetFileName = FFileName,
                            TargetFilePath = System.IO.Directory.GetCurrentDirectory() +
                                  "\\wwwroot\\DownAssignDocument\\TestFile\\" + dateName,
                            ServerIP = serverIP
                        };
                        FileHelper.WebDownLoadFile(myDownInfo);
                    }

                    TestFiletable.Rows[j]["FileUrl"] = fileRelativeDownPath;
                }
                // Body4 holds the test files. Both file queries, and any downloads, run once per
                // item returned by the repository.
                data[i].Body4 = TestFiletable;
            }


            // The repository's list is returned with Body2 and Body4 attached to each element.
            return data;
        }

        ///<summary>
        ///条码检测
        ///</summary>
        ///<param name="SData"></param>
        ///<returns></returns>
        public async Task<bool> TestBarcode(TestBarcode SData)
        {
            // The context serves every lookup in this method; the method writes nothing and only
            // reads.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // The bill id and the barcode are both required. orgID is not checked; a null value is
            // turned into an empty string by ToSqlText, so the company-filtered lookups below
            // would then find nothing.
            if (SData.FINTERID == null || SData.FBARCODE == null || SData.FINTERID.ToString().Equals("") || SData.FBARCODE.ToString().Equals(""))
            {
                throw new O3AppException("传参为空", 400);
            }

            // Each value is quoted once and reused in every query text below.
            var fInterId = ToSqlText(SData.FINTERID);
            var fBarcode = ToSqlText(SData.FBARCODE);
            var orgId = ToSqlText(SData.orgID);

            // T_BD_QM_CL is the quality-check bill. Its first row supplies the material, aux
            // property, lot, FLAUTYPE, FSRCFORMID and the source detail ids that choose the rule
            // applied below.
            var T_BD_QM_CL = context.Database.SqlQuery("SELECT * FROM T_BD_QM_CL WHERE FINTERID='" + fInterId + "'");
            if (!(T_BD_QM_CL.Rows.Count > 0))
            {
                throw new O3AppException("检验单未找到!", 400);
            }

            // The barcode must exist for this company; the error echoes the raw scanned value, not
            // the quoted one.
            var fBarcodeItem = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS WHERE FBARCODE='" + fBarcode + "' AND FCOMPANYID='" + orgId + "'");
            if (fBarcodeItem.Rows.Count == 0)
            {
                throw new O3AppException("[" + SData.FBARCODE + "]不存在,请重新扫描", 400);
            }

            // When the bill names a material, the barcode must match it on material, aux property
            // and lot, compared as strings. A bill without a material skips this check.
            if (T_BD_QM_CL.Rows[0]["FMATERIALID"].ToStringEx() != "" && fBarcodeItem.Rows.Count > 0)
            {
                if (T_BD_QM_CL.Rows[0]["FMATERIALID"].ToStringEx() != fBarcodeItem.Rows[0]["FMATERIALID"].ToStringEx() || T_BD_QM_CL.Rows[0]["FAUXPROPID"].ToStringEx() != fBarcodeItem.Rows[0]["FAUXPROPID"].ToStringEx()
                    || T_BD_QM_CL.Rows[0]["FLOT"].ToStringEx() != fBarcodeItem.Rows[0]["FLOT"].ToStringEx())
                {
                    throw new O3AppException("[" + SData.FBARCODE + "]物料与检验物料不匹配,请重新扫描", 400);
                }
            }

            var verification = new DataTable();
            // FFEEDSN is read from the bill's material and converted with ToBoolean. For types 2,
            // 3 and 4 it decides whether the barcode must be listed in the request's entry1 rows
            // or only needs the right stock status.
            string FFEEDSN = context.Database.SqlQueryString("SELECT FFEEDSN FROM T_BD_MATERIAL WHERE FINTERID='" + T_BD_QM_CL.Rows[0]["FMATERIALID"].ToStringEx() + "'");
            // FLAUTYPE picks the rule; a type not listed here passes with no further check.
            // SubmitSTKAPPInspect writes type 3 with source form QM_STKAPPInspect, or
            // QM_MaterialAPPInspect for reason 6, which has no inner case and so passes.
            switch (T_BD_QM_CL.Rows[0]["FLAUTYPE"].ToStringEx())
            {
                //采购入库
                case "1":
                    // Type 1: the barcode must be recorded in T_BD_BARCODERS1 against the bill's
                    // source purchase detail, for this company.
                    verification = context.Database.SqlQuery(@"SELECT T01.*,T02.FSTOCKSTATUS FROM T_BD_BARCODERS1 T01
                                                                LEFT JOIN T_BD_BARCODERS T02 ON T01.FBARCODE=T02.FBARCODE
                                                                WHERE T01.FBARCODE='" + fBarcode + "' AND T01.FPURDETAILID='" + T_BD_QM_CL.Rows[0]["FSRCDETAILID"].ToStringEx()
                                                                + "' AND T02.FCOMPANYID='" + orgId + "'");
                    if (verification.Rows.Count == 0)
                    {
                        throw new O3AppException("该采购检验条码[" + SData.FBARCODE + "]未找到!", 400);
                    }
                    // The barcode's FSTOCKSTATUS must also be "0" for a type 1 bill.
                    if (verification.Rows[0]["FSTOCKSTATUS"].ToStringEx() != "0")
                    {
                        throw new O3AppException("该采购检验条码[" + SData.FBARCODE + "]非未入库状态!", 400);
                    }
                    break;
                //仓库|销售出库
                case "2":
                case "3":
                    // Types 2 and 3 share this block and branch again on the bill's source form;
                    // any other form passes without checks.
                    switch (T_BD_QM_CL.Rows[0]["FSRCFORMID"].ToStringEx())
                    {
                        case "QM_STKAPPInspect":
                            // With FFEEDSN set, the barcode must be one of the
                            // T_QM_STKAPPINSPECTENTRY1 rows whose FBODYID equals the bill's
                            // FSRCDETAILID. SubmitSTKAPPInspect writes that link, because both
                            // fields get the same request detail id.
                            if (TypeExtend.ToBoolean(FFEEDSN))
                            {
                                verification = context.Database.SqlQuery(@"SELECT T01.*,T02.FSTOCKSTATUS FROM T_QM_STKAPPINSPECTENTRY1 T01
                                                                        LEFT JOIN T_BD_BARCODERS T02 ON T01.FBARCODE=T02.FBARCODE
                                                                        WHERE T01.FBODYID='" + T_BD_QM_CL.Rows[0]["FSRCDETAILID"].ToStringEx() + @"' 
                                                                        AND T01.FBARCODE='" + fBarcode + "'");
                                if (verification.Rows.Count == 0)
                                {
                                    throw new O3AppException("该条码[" + SData.FBARCODE + "]非库存请检条码!", 400);
                                }
                            }
                            else
                            {
                                // Without FFEEDSN only FSTOCKSTATUS is checked, and it must be
                                // "1". This query does not filter by company, unlike the existence
                                // check above.
                                verification = context.Database.SqlQuery(@"SELECT FSTOCKSTATUS FROM T_BD_BARCODERS
                                                                        WHERE FBARCODE='" + fBarcode + "'");
                                if (verification.Rows[0]["FSTOCKSTATUS"].ToStringEx() != "1")
                                {
                                    throw new O3AppException("该条码[" + SData.FBARCODE + "]非已入库状态!", 400);
                                }
                            }
                            break;
                        case "STK_OutStockApply":
                            // For outbound-apply sources the barcode must be found again for this
                            // company, with FSTOCKSTATUS "1".
                            verification = context.Database.SqlQuery(@"SELECT * FROM T_BD_BARCODERS 
                                                                WHERE FBARCODE='" + fBarcode + "' AND FCOMPANYID='" + orgId + "'");
                            if (verification.Rows.Count == 0)
                            {
                                throw new O3AppException("该条码[" + SData.FBARCODE + "]未找到!", 400);
                            }
                            else
                            {
                                if (verification.Rows[0]["FSTOCKSTATUS"].ToStringEx() != "1")
                                {
                                    throw new O3AppException("该条码[" + SData.FBARCODE + "]非已入库状态!", 400);
                                }
                            }
                            break;
                    }
                    break;
                case "4":
                    // Type 4 repeats the FFEEDSN rule but links through FSTKINSPECTDETAILID.
                    // SubmitSTKAPPInspect fills that field with the same detail id as
                    // FSRCDETAILID.
                    if (TypeExtend.ToBoolean(FFEEDSN))
                    {
                        verification = context.Database.SqlQuery(@"SELECT T01.*,T02.FSTOCKSTATUS FROM T_QM_STKAPPINSPECTENTRY1 T01
                                                                LEFT JOIN T_BD_BARCODERS T02 ON T01.FBARCODE=T02.FBARCODE
                                                                WHERE T01.FBODYID='" + T_BD_QM_CL.Rows[0]["FSTKINSPECTDETAILID"].ToStringEx() + @"' 
                                                                AND T01.FBARCODE='" + fBarcode + "'");
                        if (verification.Rows.Count == 0)
                        {
                            throw new O3AppException("该条码[" + SData.FBARCODE + "]非请检条码!", 400);
                        }
                    }
                    else
                    {
                        // Without FFEEDSN, type 4 requires the barcode to exist for this company
                        // with FSTOCKSTATUS "1".
                        verification = context.Database.SqlQuery(@"SELECT * FROM T_BD_BARCODERS 
                                                                WHERE FBARCODE='" + fBarcode + "' AND FCOMPANYID='" + orgId + "'");
                        if (verification.Rows.Count == 0)
                        {
                            throw new O3AppException("该条码[" + SData.FBARCODE + "]未找到!", 400);
                        }
                        else
                        {
                            if (verification.Rows[0]["FSTOCKSTATUS"].ToStringEx() != "1")
                            {
                                throw new O3AppException("该条码[" + SData.FBARCODE + "]非已入库状态!", 400);
                            }
                        }
                    }
                    break;
                case "10":
                    // Type 10 requires FSTOCKSTATUS "3" instead of "1".
                    verification = context.Database.SqlQuery(@"SELECT * FROM T_BD_BARCODERS 
                                                                WHERE FBARCODE='" + fBarcode + "' AND FCOMPANYID='" + orgId + "'");
                    if (verification.Rows.Count == 0)
                    {
                        throw new O3AppException("该条码[" + SData.FBARCODE + "]未找到!", 400);
                    }
                    else
                    {
                        if (verification.Rows[0]["FSTOCKSTATUS"].ToStringEx() != "3")
                        {
                            throw new O3AppException("该条码[" + SData.FBARCODE + "]非销售出库库状态!", 400);
                        }
                    }
                    break;
            }
            // The method never returns false; every failed rule throws O3AppException with status
            // 400.
            return true;
        }

        /// <summary>
        /// 检验项目提交
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<string> InspectionItemsSubmit(InspectionItemsSubmit SData)
        {
            // repair must hold at least one line; validation and saving of the items are done by
            // the repository.
            if (SData.repair.Count == 0)
            {
                throw new O3AppException("提交检验单项目明细为空", 400);
            }

            return await _stkAppInspectRepository.InspectionItemsSubmit(SData);
        }
        /// <summary>
        /// 库存请检申请提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<string> SubmitSTKAPPInspect(StkAppInspectSubmitRequest request)
        {
            // Nothing collected in sqlTran runs before ExecuteTransactionAsync at the end, so an
            // exception while building discards every statement. The context is used only for
            // reads until then.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);   
            string strRtn;
            var barcodeList = request.BarcodeList;
            // Every scanned barcode is checked before any SQL is built, so one bad barcode rejects
            // the whole request.
            foreach (var item in barcodeList)
            {
                var barcodeInfo = await _barcodeRepository.GetBarcodeCheckInfo(item.FBARCODE, request.OrgId);
                // A barcode needs exactly one check record: zero and several records are both
                // rejected, so FirstOrDefault below always has a value.
                if (barcodeInfo.Count == 0)
                    throw new O3AppException($"条码【{item.FBARCODE}】信息未找到!");
                if (barcodeInfo.Count > 1)
                    throw new O3AppException($"条码【{item.FBARCODE}】信息存在多条记录!");
                var barcode = barcodeInfo.FirstOrDefault();
                // A barcode flagged FDELETED is refused whatever its type.
                if (barcode.FDELETED)
                    throw new O3AppException($"条码【{item.FBARCODE}】已禁用!");
                // Only barcodes with FBARTYPE below 3 must not be boxed and must be in stock
                // status 1; higher types skip both checks.
                if (barcode.FBARTYPE<3) 
                {
                    if (barcode.FINBOX)
                        throw new O3AppException($"条码【{item.FBARCODE}】不符规则，原因:已入箱!");
                    // Reason 6 is the only case that accepts a barcode not in stock status 1. The
                    // same reason also skips the sync task and marks the quality-check bills as
                    // QM_MaterialAPPInspect further down.
                    if (barcode.FSTOCKSTATUS != 1 && TypeExtend.ToInt(request.Reason) != 6)
                        throw new O3AppException($"条码【{item.FBARCODE}】不符规则，原因: 未处于入库状态!");
                }
                    
            }
        
            // Barcodes that share all sixteen key fields collapse into one material line, with
            // FQTY, FBASEQTY and FSECUNITQTY summed. Example: barcodes of 10, 10 and 5 for the
            // same material, lot, location and dates give one line of 25. Fields outside the key,
            // such as FBARCODE and FSUPPLYID, are dropped.
            var inventorGrp = barcodeList
                  .GroupBy(p => new { p.FID, p.FMATERIALID, p.FITEMNAME, p.FKFDATE, p.FSTOCKID, p.FSTOCKLOCID, p.FUNITID, p.FBASEUNITID, p.FLOT, p.FAUXPROPID, p.FAUXPROPNAME, p.FSTOCKSTATUSID, p.FUSEFULDATE, p.FOWNERID, p.FKEEPERID, p.FSECUNITID })
                  .Select(p => new BarCodeMsg
                  {
                      FID = p.Key.FID,
                      FMATERIALID = p.Key.FMATERIALID,
                      FITEMNAME = p.Key.FITEMNAME,
                      FKFDATE = p.Key.FKFDATE,
                      FSTOCKID = p.Key.FSTOCKID,
                      FSTOCKLOCID = p.Key.FSTOCKLOCID,
                      FUNITID = p.Key.FUNITID,
                      FBASEUNITID = p.Key.FBASEUNITID,
                      FLOT = p.Key.FLOT,
                      FAUXPROPID = p.Key.FAUXPROPID,
                      FAUXPROPNAME = p.Key.FAUXPROPNAME,
                      FQTY = p.Sum(m => m.FQTY),
                      FBASEQTY = p.Sum(m => m.FBASEQTY),
                      FSECUNITQTY = p.Sum(m => m.FSECUNITQTY),
                      FSTOCKSTATUSID = p.Key.FSTOCKSTATUSID,
                      FUSEFULDATE = p.Key.FUSEFULDATE,
                      FOWNERID = p.Key.FOWNERID,
                      FKEEPERID = p.Key.FKEEPERID,
                      FSECUNITID = p.Key.FSECUNITID,
                  }).ToList();

            // now stamps every bill of this submission. materialId is the request header's
            // FINTERID and is reused as the conversion bill's FSRCID, the quality-check bills'
            // FSRCID and FSTKINSPECTID, and the entry1 FINTERID.
            var now = DateTime.Now;
            var materialId = Guid.NewGuid().ToString();
            //生成单号
            var lsBillNo = await _stkAppInspectRepository.CreateBillNo(now, "QM_STKAPPInspect", "T_QM_STKAPPINSPECT"); // 库存请检申请
            // The order of statements in sqlTran: request header, conversion header, optional sync
            // task, then per line the request entry, the conversion out and in entries with their
            // barcode rows, the barcode status update and the quality-check rows. Inventory
            // updates and the entry1 barcode rows come last.
            var sqlTran = new List<string>();

            //获取库存请检申请默认单据类型
            var orgCondition = context.Database.SqlQueryString("SELECT FDESTID FROM T_BOS_SELBILLENTRY T01" +
                " LEFT JOIN T_BOS_SELBILL T02 ON T01.FINTERID=T02.FINTERID" +
                " WHERE T02.FDESTTRANTYPE='QM_STKAPPInspect' AND T02.FSOURCETRANTYPE='STK_OutStockApply'"+
                " AND T01.FDEFAULT=1");
                // If no default bill type is set up for this source and target pair, a fixed id is
                // used. Despite the variable's name, the value is stored as FBILLTYPEID.
                if (orgCondition.IsNullOrEmpty())
                {
                   orgCondition= "005056945db1ae8311e3ba1347429bab";
                }

            //------库存请检申请单------
            var stkInspectSql = $@" INSERT INTO T_QM_STKAPPINSPECT (
                                        UID,
                                        FINTERID,
                                        FBILLNO,
                                        FDATE,
                                        FSTATUS,
                                        C_YMD,
                                        C_USER,
                                        FCHECKDATE,
                                        FCHECKERID,
                                        FDEPTID,
                                        FREASON,
                                        FCOMPANYID,
                                        FSTOCKORGID,
                                        FBILLTYPEID) VALUES (
                                        '{Guid.NewGuid().ToString()}',
                                        '{materialId}',
                                        '{lsBillNo}',
                                        '{now}',
                                        40,
                                        GETDATE(),
                                        '{LoginInfo.UserID}',
                                        GETDATE(),
                                        '{LoginInfo.UserID}',
                                        '{ToSqlText(request.DepId)}',
                                        {TypeExtend.ToInt(request.Reason)},
                                        '{ToSqlText(request.OrgId)}',
                                        '{ToSqlText(request.OrgId)}',
                                        '{ToSqlText(orgCondition)}');";
            // The header is created with FSTATUS 40 and the current user as both creator and
            // checker. FREASON stores the reason through ToInt, the same conversion used for the
            // reason-6 tests.
            sqlTran.Add(stkInspectSql);

            //------库存状态转换单------
            var convertId = Guid.NewGuid().ToString();
            //生成单号
            string lsReplenishBillNo = await _stkAppInspectRepository.CreateBillNo(now, "STK_StockConvert", "T_STK_STOCKCONVERT"); // 库存状态转换单
            // The conversion bill dates FDATE with DateTime.Today while the request uses now. It
            // sets owner type ORG_Organizations with the organization as owner, bill type
            // KCZTZH01_SYS and FBIZTYPE 0, and its FSRCID points back to the request header.
            var convertSql = $@" INSERT INTO T_STK_STOCKCONVERT (
                                                UID,
                                                FINTERID,
                                                FBILLNO,
                                                FDATE,
                                                FSTOCKORGID,
                                                FOWNERTYPEID,
                                                FOWNERID,
                                                FBILLTYPEID,
                                                FBIZTYPE,
                                                FDEPTID,
                                                FSTATUS,
                                                FCHECKERID,
                                                FCHECKDATE,
                                                FSRCID,
                                                C_USER,
                                                C_YMD,
                                                FCOMPANYID) VALUES (
                                                '{Guid.NewGuid().ToString()}',
                                                '{convertId}',
                                                '{lsReplenishBillNo}',
                                                '{System.DateTime.Today}',
                                                '{ToSqlText(request.OrgId)}',
                                                '{"ORG_Organizations"}',
                                                '{ToSqlText(request.OrgId)}',
                                                '{"KCZTZH01_SYS"}',
                                                0,           
                                                '{ToSqlText(request.DepId)}',
                                                40,
                                                '{LoginInfo.UserID}',
                                                GETDATE(),
                                                '{materialId}',
                                                '{LoginInfo.UserID}',
                                                GETDATE(),
                                                '{ToSqlText(request.OrgId)}'); ";
            sqlTran.Add(convertSql);

            //非即时生成入库单，新的质检单由入库单推算过来，此处由请检单申请推送给质检单
            if (TypeExtend.ToInt(request.Reason) != 6)
            {
                // The sync task for the request bill is added only when the reason is not 6, and
                // runs inside the same transaction as everything else.
                sqlTran.Add(CheckBill.GetSynTask("QM_STKAPPInspect", lsBillNo, materialId));
            }

            // iDetailId numbers the request entries from 1 and is incremented inside the entry
            // insert text. After that insert it already points at the next line, which ReDetailId
            // and the quality-check FSRCENTRYID below rely on.
            int iDetailId = 1;
            foreach (var entry in inventorGrp)
            {
                // materialDetailId is this line's FDETAILID. It later becomes the barcodes'
                // FBODYID and the quality-check bill's FSRCDETAILID and FSTKINSPECTDETAILID.
                var materialDetailId = Guid.NewGuid().ToString();
                string strEntySql = $@" INSERT INTO T_QM_STKAPPINSPECTENTRY (
                                        UID,
                                        FENTRYID,
                                        FDETAILID,
                                        FINTERID,
                                        FMATERIALID,
                                        FBASEUNITQTY,
                                        FQTY,
                                        FSTOCKID,
                                        FSTOCKLOCID,
                                        FLOT,
                                        FUNITID,
                                        FBASEUNITID,
                                        FAUXPROPID,
                                        FSTOCKSTATUSID,
                                        C_YMD,
                                        C_USER";
                // The date columns are added only when present, and their values are appended in
                // the same order below; both lists must change together or columns and values will
                // no longer line up.
                if (!entry.FKFDATE.IsNullOrEmpty())
                {
                    strEntySql += $",FKFDATE";
                }

                if (!entry.FUSEFULDATE.IsNullOrEmpty())
                {
                    strEntySql += $",FUSEFULDATE";
                }

                // FBASEUNITQTY gets the summed base quantity and FQTY the summed quantity. C_YMD
                // here is a short date string, while the headers use GETDATE().
                strEntySql += $") VALUES (" +
                   $"'{Guid.NewGuid().ToString()}','{iDetailId++}','{materialDetailId}'," +
                   $"'{materialId}','{ToSqlText(entry.FMATERIALID)}',{TypeExtend.ToDecimal(entry.FBASEQTY)},{TypeExtend.ToDecimal(entry.FQTY)},'{ToSqlText(entry.FSTOCKID)}','{ToSqlText(entry.FSTOCKLOCID)}'," +
                   $"'{ToSqlText(entry.FLOT)}','{ToSqlText(entry.FUNITID)}','{ToSqlText(entry.FBASEUNITID)}','{ToSqlText(entry.FAUXPROPID)}','{ToSqlText(entry.FSTOCKSTATUSID)}'," +
                   $"'{now.ToShortDateString()}','{LoginInfo.UserID}'";

                if (!entry.FKFDATE.IsNullOrEmpty())
                {
                    strEntySql += $", '{entry.FKFDATE.ToDateTime()}'";
                }

                if (!entry.FUSEFULDATE.IsNullOrEmpty())
                {
                    strEntySql += $", '{entry.FUSEFULDATE.ToDateTime()}'";
                }
                strEntySql += ")";
                sqlTran.Add(strEntySql);

                // This filter repeats exactly the sixteen GroupBy keys, so it selects every
                // barcode of this line and no other. Adding a key to one without the other would
                // split or mix lines.
                var sourceEntrys = barcodeList.Where(o => o.FID == entry.FID && o.FMATERIALID == entry.FMATERIALID && o.FITEMNAME == entry.FITEMNAME &&
                                    o.FUNITID == entry.FUNITID && o.FBASEUNITID == entry.FBASEUNITID && o.FLOT == entry.FLOT && o.FAUXPROPID == entry.FAUXPROPID && o.FAUXPROPNAME == entry.FAUXPROPNAME &&
                                    o.FKFDATE == entry.FKFDATE && o.FSTOCKID == entry.FSTOCKID && o.FSTOCKLOCID == entry.FSTOCKLOCID &&
                                    o.FSTOCKSTATUSID == entry.FSTOCKSTATUSID && o.FUSEFULDATE == entry.FUSEFULDATE && o.FOWNERID == entry.FOWNERID &&
                                    o.FKEEPERID == entry.FKEEPERID && o.FSECUNITID == entry.FSECUNITID); // 记录来源单
                // Each barcode is tagged with this line's detail id. The quality-check barcode
                // rows and the final entry1 rows read FBODYID back from barcodeList, so this step
                // must come first.
                sourceEntrys.ForEach(o => o.FBODYID = materialDetailId);

                // strStock collects the reason this line cannot be converted; a non-empty value
                // aborts the whole submission after the inventory query.
                string strStock = "";
                // The inventory lookup is limited to this company and narrowed by each attribute.
                // A value the line has must match; a missing lot, aux property, location,
                // production date, expiry date or secondary unit must be blank or NULL in
                // inventory.
                var sqlStockEntinfo = $@"SELECT
                                    T01.FINTERID,
                                    T01.FBASEUNITQTY,T01.FSECUNITQTY,
                                    T02.FNAME AS FSTOCKNAME,
                                    T03.FNUMBER AS FSTOCKLOCNUMBER,
                                    T04.FNAME AS FBASEUNITNAME
                                    FROM T_STK_INVENTORY T01
                                    LEFT JOIN T_BD_STOCK T02 ON T02.FINTERID=T01.FSTOCKID
                                    LEFT JOIN T_BAS_FLEXVALUESDETAIL T03 ON T03.FINTERID=T01.FSTOCKLOCID
                                    LEFT JOIN T_BD_UNIT T04 ON T04.FINTERID=T01.FBASEUNITID
                                    WHERE T01.FCOMPANYID = '{ToSqlText(request.OrgId)}' ";

                //判断仓库是否为空
                if (!entry.FSTOCKID.IsNullOrEmpty() && TypeExtend.ToStringEx(entry.FSTOCKID) != "0")
                {
                    // A stock id of "0" counts as missing, the same as an empty one, and then no
                    // warehouse filter is added.
                    sqlStockEntinfo += @" 
AND FSTOCKID='" + ToSqlText(TypeExtend.ToStringEx(entry.FSTOCKID)) + "'";
                }
                else
                {
                    // Missing warehouse, material or stock status each assign their message with
                    // =, so only the last of the three is kept; the inventory checks below append
                    // to it.
                    strStock = $"物料行【{entry.FITEMNAME}】仓库为空，请检查！";
                }

                //判断物料是否为空
                if (!entry.FMATERIALID.IsNullOrEmpty())
                {
                    sqlStockEntinfo += $@" 
AND FMATERIALID='{ToSqlText(entry.FMATERIALID)}'";
                }
                else
                {
                    strStock = $"物料行【{entry.FITEMNAME}】物料为空，请检查！";
                }

                //判断批号是否为空
                if (!entry.FLOT.IsNullOrEmpty())
                {
                    sqlStockEntinfo += $@" 
AND FLOT='{ToSqlText(entry.FLOT)}'";
                }
                else
                {
                    // A line without a lot matches only inventory rows whose lot is empty or NULL,
                    // never rows that carry a lot.
                    sqlStockEntinfo += " \nAND (FLOT='' OR FLOT IS NULL)";
                }

                //判断辅助属性是否为空
                if (!entry.FAUXPROPID.IsNullOrEmpty())
                {
                    sqlStockEntinfo += $@" 
AND FAUXPROPID='{ToSqlText(entry.FAUXPROPID)}'";
                }
                else
                {
                    sqlStockEntinfo += " \nAND (FAUXPROPID='' OR FAUXPROPID IS NULL)";
                }

                //判断货位是否为空
                if (!entry.FSTOCKLOCID.IsNullOrEmpty() && entry.FSTOCKLOCID != "0")
                {
                    sqlStockEntinfo += $@" 
AND FSTOCKLOCID='{ToSqlText(entry.FSTOCKLOCID)}'";
                }
                else
                {
                    // For the location, "0" is also treated as empty, both on the line and in
                    // inventory.
                    sqlStockEntinfo += " \nAND (FSTOCKLOCID='' OR FSTOCKLOCID IS NULL OR FSTOCKLOCID='0')";
                }

                //判断生产日期是否为空
                if (!entry.FKFDATE.IsNullOrEmpty())
                {
                    // The production date is normalized through ToDateTime before the comparison,
                    // while FUSEFULDATE below is compared as the raw text.
                    sqlStockEntinfo += $@" 
AND FKFDATE='{Fendevo.NetCore.O3App.Shared.StringExtensions.ToDateTime(entry.FKFDATE)}'";
                }
                else
                {
                    sqlStockEntinfo += " \nAND (FKFDATE='' OR FKFDATE IS NULL)";
                }

                //判断库存状态是否为空
                if (!entry.FSTOCKSTATUSID.IsNullOrEmpty())
                {
                    sqlStockEntinfo += $@" 
AND FSTOCKSTATUSID='{ToSqlText(entry.FSTOCKSTATUSID)}'";
                }
                else
                {
                    strStock = $"物料行【{entry.FITEMNAME}】库存状态为空，请检查！";
                }

                //判断到期日是否为空
                if (!entry.FUSEFULDATE.IsNullOrEmpty())
                {
                    sqlStockEntinfo += $@" 
AND FUSEFULDATE='{ToSqlText(entry.FUSEFULDATE)}'";
                }
                else
                {
                    sqlStockEntinfo += " \nAND (FUSEFULDATE='' OR FUSEFULDATE IS NULL)";
                }

                //判断辅助单位是否为空
                if (!entry.FSECUNITID.IsNullOrEmpty())
                {
                    sqlStockEntinfo += $@" 
AND FSECUNITID= '{ToSqlText(entry.FSECUNITID)}'";
                }
                else
                {
                    sqlStockEntinfo += " \nAND (FSECUNITID='' OR FSECUNITID IS NULL)";
                }

                // Only the first matching inventory row is compared. Example: a request for 30
                // base units against 25 in stock adds the shortage text 30-25=5 followed by the
                // base unit name.
                var stockEntInfo = context.Database.SqlQuery(sqlStockEntinfo);
                if (stockEntInfo.IsNullOrEmpty() || stockEntInfo.Rows.Count == 0)
                {
                    strStock += $"库存中不存在【{entry.FITEMNAME}】对应属性的物料，请检查！";
                }
                else if (TypeExtend.ToDecimal(stockEntInfo.Rows[0]["FBASEUNITQTY"]) < TypeExtend.ToDecimal(entry.FBASEQTY))
                {
                    strStock += $"库存中【{entry.FITEMNAME}】对应属性的物料库存量不足，\n" +
                                $"申请基本量{TypeExtend.ToDecimal(entry.FBASEQTY)}-" +
                                $"库存基本量{TypeExtend.ToDecimal(stockEntInfo.Rows[0]["FBASEUNITQTY"])}=" +
                                $"{TypeExtend.ToDecimal(entry.FBASEQTY) - TypeExtend.ToDecimal(stockEntInfo.Rows[0]["FBASEUNITQTY"])}" +
                                $"{TypeExtend.ToStringEx(stockEntInfo.Rows[0]["FBASEUNITNAME"])}，\n" +
                                $"请检查！";
                }
                if (!strStock.IsNullOrEmpty())
                {
                    // This is a plain Exception, not O3AppException, so it carries no status code.
                    throw new Exception(strStock);
                }

                var ReDetailId = iDetailId * 2 - 1;
                var ReDetailId2 = ReDetailId + 1;
                // The out and in entries each get their own detail id; the barcode rows under each
                // entry point to it through FBODYID.
                var relationDetailId1 = TypeExtend.ToStringEx(Guid.NewGuid()); //转出表体内码
                var relationDetailId2 = TypeExtend.ToStringEx(Guid.NewGuid()); //转入表体内码

                // 插入转出表体
                string outInsEntSql = $@" INSERT INTO T_STK_STOCKCONVERTENTRY (
                                        UID,
                                        FENTRYID,
                                        FDETAILID,
                                        FINTERID,
                                        FCONVERTTYPE,
                                        FMATERIALID,
                                        FCONVERTQTY,
                                        FSTOCKID,
                                        FSTOCKSTATUSID,
                                        FKEEPERTYPEID,
                                        FKEEPERID,
                                        FOWNERTYPEID,
                                        FOWNERID,
                                        FUNITID,
                                        FBASEUNITID,
                                        FBASEQTY,
                                        FAUXPROPID,
                                        FSTOCKLOCID,
                                        FLOT,
                                        C_YMD,
                                        C_USER";
                if (!entry.FKFDATE.IsNullOrEmpty())
                {
                    outInsEntSql += $",FKFDATE";
                }

                if (!entry.FUSEFULDATE.IsNullOrEmpty())
                {
                    outInsEntSql += $",FUSEFULDATE";
                }

                // FCONVERTTYPE 1 marks the out row, which keeps the line's own FSTOCKSTATUSID;
                // keeper and owner are both set to the organization.
                outInsEntSql += $") VALUES (" +
                 $"'{Guid.NewGuid().ToString()}','{ReDetailId}','{relationDetailId1}'," +
                 $"'{convertId}',1,'{ToSqlText(entry.FMATERIALID)}',{TypeExtend.ToDecimal(entry.FQTY)},'{ToSqlText(entry.FSTOCKID)}','{ToSqlText(entry.FSTOCKSTATUSID)}'," +
                 $"'{"ORG_Organizations"}','{ToSqlText(request.OrgId)}'," +
                 $"'{"ORG_Organizations"}','{ToSqlText(request.OrgId)}','{ToSqlText(entry.FUNITID)}', " +
                 $"'{ToSqlText(entry.FBASEUNITID)}',{TypeExtend.ToDecimal(entry.FBASEQTY)},'{ToSqlText(entry.FAUXPROPID)}'," +
                 $"'{ToSqlText(entry.FSTOCKLOCID)}','{ToSqlText(entry.FLOT)}',GETDATE(),'{LoginInfo.UserID}'";
                if (!entry.FKFDATE.IsNullOrEmpty())
                {
                    outInsEntSql += $", '{entry.FKFDATE.ToDateTime()}'";
                }

                if (!entry.FUSEFULDATE.IsNullOrEmpty())
                {
                    outInsEntSql += $", '{entry.FUSEFULDATE.ToDateTime()}'";
                }
                outInsEntSql += ")";
                sqlTran.Add(outInsEntSql);

                // Barcode rows under the out entry are numbered from 1 for each line and carry
                // each barcode's own quantities, owner and keeper.
                var iiDetailId = 1;
                foreach (var branch in sourceEntrys)
                {
                    var outBranchInsSql = $" INSERT INTO T_STK_STOCKCONVERTENTRY1(\r\n" +
                                   $"                                                   UID,\r\n" +
                                   $"                                                   FENTRYID,\r\n" +
                                   $"                                                   FDETAILID,\r\n" +
                                   $"                                                   FBODYID,\r\n" +
                                   $"                                                   FINTERID,\r\n" +
                                   $"                                                   FBARCODE,\r\n" +
                                   $"                                                   FMATERIALID,\r\n" +
                                   $"                                                   FSTOCKID,\r\n" +
                                   $"                                                   FSTOCKLOCID,\r\n" +
                                   $"                                                   FBASEUNITQTY,\r\n" +
                                   $"                                                   FQTY,\r\n" +
                                   $"                                                   FLOT,\r\n" +
                                   $"                                                   FUNITID,\r\n" +
                                   $"                                                   FBASEUNITID,\r\n" +
                                   $"                                                   FAUXPROPID,\r\n" +
                                   $"                                                   FKEEPERID,\r\n" +
                                   $"                                                   FKEEPERTYPEID,\r\n" +
                                   $"                                                   FOWNERID,\r\n" +
                                   $"                                                   FOWNERTYPEID,\r\n" +
                                   $"                                                   FSECUNITID,\r\n" +
                                   $"                                                   FSECUNITQTY,\r\n" +
                                   $"                                                   C_YMD,\r\n" +
                                   $"                                                   C_USER";

                    if (!branch.FKFDATE.IsNullOrEmpty())
                    {
                        outBranchInsSql += $",FKFDATE";
                    }

                    if (!branch.FUSEFULDATE.IsNullOrEmpty())
                    {
                        outBranchInsSql += $",FUSEFULDATE";
                    }

                    // FBASEQTY, FQTY and FSECUNITQTY are written unquoted, straight from each
                    // barcode, rather than through TypeExtend.ToDecimal as the line totals are.
                    outBranchInsSql += $") VALUES (" +
                        $"'{Guid.NewGuid().ToString()}','{iiDetailId++}','{Guid.NewGuid().ToString()}'," +
                        $"'{relationDetailId1}','{convertId}','{ToSqlText(branch.FBARCODE)}','{ToSqlText(branch.FMATERIALID)}','{ToSqlText(branch.FSTOCKID)}',"+
                        $"'{ToSqlText(branch.FSTOCKLOCID)}',{branch.FBASEQTY},{branch.FQTY},'{ToSqlText(branch.FLOT)}','{ToSqlText(branch.FUNITID)}','{ToSqlText(branch.FBASEUNITID)}',"+
                        $"'{ToSqlText(branch.FAUXPROPID)}','{ToSqlText(branch.FKEEPERID)}','{ToSqlText(branch.FKEEPERTYPEID)}','{ToSqlText(branch.FOWNERID)}','{ToSqlText(branch.FOWNERTYPEID)}','{ToSqlText(branch.FSECUNITID)}',"+
                        $"{branch.FSECUNITQTY},'{now.ToShortDateString()}','{LoginInfo.UserID}'";

                    if (!branch.FKFDATE.IsNullOrEmpty())
                    {
                        outBranchInsSql += $", '{branch.FKFDATE.ToDateTime()}'";
                    }
                    if (!branch.FUSEFULDATE.IsNullOrEmpty())
                    {
                        outBranchInsSql += $", '{branch.FUSEFULDATE.ToDateTime()}'";
                    }
                    outBranchInsSql += ")";
                    sqlTran.Add(outBranchInsSql);
                }

                //插入转入表体
                int qcNum = 1;
                // The in entry mirrors the out entry, with FCONVERTTYPE 2 and the fixed status
                // KCZT03_SYS in place of the line's stock status.
                string inInsEntSql = $" INSERT INTO T_STK_STOCKCONVERTENTRY (\r\n" +
                                       $"                                        UID,\r\n" +
                                       $"                                        FENTRYID,\r\n" +
                                       $"                                        FDETAILID,\r\n" +
                                       $"                                        FINTERID,\r\n" +
                                       $"                                        FCONVERTTYPE,\r\n" +
                                       $"                                        FMATERIALID,\r\n" +
                                       $"                                        FCONVERTQTY,\r\n" +
                                       $"                                        FSTOCKID,\r\n" +
                                       $"                                        FSTOCKSTATUSID,\r\n" +
                                       $"                                        FKEEPERTYPEID,\r\n" +
                                       $"                                        FKEEPERID,\r\n" +
                                       $"                                        FOWNERTYPEID,\r\n" +
                                       $"                                        FOWNERID,\r\n" +
                                       $"                                        FUNITID,\r\n" +
                                       $"                                        FBASEUNITID,\r\n" +
                                       $"                                        FBASEQTY,\r\n" +
                                       $"                                        FAUXPROPID,\r\n" +
                                       $"                                        FSTOCKLOCID,\r\n" +
                                       $"                                        FLOT,\r\n" +
                                       $"                                        C_YMD,\r\n" +
                                       $"                                        C_USER";

                if (!entry.FKFDATE.IsNullOrEmpty())
                {
                    inInsEntSql += $",FKFDATE";
                }

                if (!entry.FUSEFULDATE.IsNullOrEmpty())
                {
                    inInsEntSql += $",FUSEFULDATE";
                }

                inInsEntSql += $") VALUES (" +
                 $"'{Guid.NewGuid().ToString()}','{ReDetailId2}','{relationDetailId2}'," +
                 $"'{convertId}',2,'{ToSqlText(entry.FMATERIALID)}',{TypeExtend.ToDecimal(entry.FQTY)},'{ToSqlText(entry.FSTOCKID)}'," +
                 $"'{"KCZT03_SYS"}','{"ORG_Organizations"}','{ToSqlText(request.OrgId)}'," +
                 $"'{"ORG_Organizations"}','{ToSqlText(request.OrgId)}','{ToSqlText(entry.FUNITID)}'," +
                 $"'{ToSqlText(entry.FBASEUNITID)}',{TypeExtend.ToDecimal(entry.FBASEQTY)},'{ToSqlText(entry.FAUXPROPID)}'," +
                 $"'{ToSqlText(entry.FSTOCKLOCID)}','{ToSqlText(entry.FLOT)}'," +
                 $"    GETDATE(),'{LoginInfo.UserID}'";

                if (!entry.FKFDATE.IsNullOrEmpty())
                {
                    inInsEntSql += $", '{entry.FKFDATE.ToDateTime()}'";
                }

                if (!entry.FUSEFULDATE.IsNullOrEmpty())
                {
                    inInsEntSql += $", '{entry.FUSEFULDATE.ToDateTime()}'";
                }

                inInsEntSql += ")";
                sqlTran.Add(inInsEntSql);

                // The in entry's barcode rows repeat the out rows, again numbered from 1, but
                // point at relationDetailId2.
                int iBranchDetailId = 1;
                foreach (var branch in sourceEntrys)
                {
                    var inBranchInsSql = $" INSERT INTO T_STK_STOCKCONVERTENTRY1(\r\n" +
                                   $"                                                   UID,\r\n" +
                                   $"                                                   FENTRYID,\r\n" +
                                   $"                                                   FDETAILID,\r\n" +
                                   $"                                                   FBODYID,\r\n" +
                                   $"                                                   FINTERID,\r\n" +
                                   $"                                                   FBARCODE,\r\n" +
                                   $"                                                   FMATERIALID,\r\n" +
                                   $"                                                   FSTOCKID,\r\n" +
                                   $"                                                   FSTOCKLOCID,\r\n" +
                                   $"                                                   FBASEUNITQTY,\r\n" +
                                   $"                                                   FQTY,\r\n" +
                                   $"                                                   FLOT,\r\n" +
                                   $"                                                   FUNITID,\r\n" +
                                   $"                                                   FBASEUNITID,\r\n" +
                                   $"                                                   FAUXPROPID,\r\n" +
                                   $"                                                   FKEEPERID,\r\n" +
                                   $"                                                   FKEEPERTYPEID,\r\n" +
                                   $"                                                   FOWNERID,\r\n" +
                                   $"                                                   FOWNERTYPEID,\r\n" +
                                   $"                                                   FSECUNITID,\r\n" +
                                   $"                                                   FSECUNITQTY,\r\n" +
                                   $"                                                   C_YMD,\r\n" +
                                   $"                                                   C_USER";

                    if (!branch.FKFDATE.IsNullOrEmpty())
                    {
                        inBranchInsSql += $",FKFDATE";
                    }

                    if (!branch.FUSEFULDATE.IsNullOrEmpty())
                    {
                        inBranchInsSql += $",FUSEFULDATE";
                    }

                    inBranchInsSql += $") VALUES (" +
                        $"'{Guid.NewGuid().ToString()}','{iBranchDetailId++}','{Guid.NewGuid().ToString()}'," +
                        $"'{relationDetailId2}','{convertId}','{ToSqlText(branch.FBARCODE)}','{ToSqlText(branch.FMATERIALID)}','{ToSqlText(branch.FSTOCKID)}',"+
                        $"'{ToSqlText(branch.FSTOCKLOCID)}',{branch.FBASEQTY},{branch.FQTY},'{ToSqlText(branch.FLOT)}','{ToSqlText(branch.FUNITID)}','{ToSqlText(branch.FBASEUNITID)}',"+
                        $"'{ToSqlText(branch.FAUXPROPID)}','{ToSqlText(branch.FKEEPERID)}','{ToSqlText(branch.FKEEPERTYPEID)}','{ToSqlText(branch.FOWNERID)}','{ToSqlText(branch.FOWNERTYPEID)}','{ToSqlText(branch.FSECUNITID)}',"+
                        $"{branch.FSECUNITQTY},'{now.ToShortDateString()}','{LoginInfo.UserID}'";

                    if (!branch.FKFDATE.IsNullOrEmpty())
                    {
                        inBranchInsSql += $", '{branch.FKFDATE.ToDateTime()}'";
                    }
                    if (!branch.FUSEFULDATE.IsNullOrEmpty())
                    {
                        inBranchInsSql += $", '{branch.FUSEFULDATE.ToDateTime()}'";
                    }
                    inBranchInsSql += ")";
                    sqlTran.Add(inBranchInsSql);
                }

                //更新条码状态
                string strUpdate = "";
                // All barcodes of the line are switched to KCZT03_SYS, the status given to the in
                // entry, in one UPDATE with an IN list of quoted barcodes.
                if (sourceEntrys.Count() > 0)
                {
                    strUpdate = $@"UPDATE
                           T_BD_BARCODERS
                           SET FSTOCKSTATUSID='KCZT03_SYS'
                           WHERE FBARCODE IN ('{String.Join("','", sourceEntrys.Select(s => ToSqlText(s.FBARCODE)))}')";
                    sqlTran.Add(strUpdate);
                }

                //质检单
                var MaterielCheckProjectId = TypeExtend.ToStringEx(Guid.NewGuid());//新增质检单项目
                // Each material line gets its own quality-check bill, whose source form is
                // QM_STKAPPInspect except when the reason is 6.
                var FSRCFORMID = "QM_STKAPPInspect";
                if (TypeExtend.ToInt(request.Reason) == 6)
                {
                    FSRCFORMID = "QM_MaterialAPPInspect";
                }

                // A separate bill number is drawn for each quality-check bill, all with the same
                // timestamp now.
                var qcBillNo = await _stkAppInspectRepository.CreateBillNo(now, "BD_INSTOCKQC", "T_BD_QM_CL");

                // The bill points back to the request header and to this line. FSRCENTRYID is
                // iDetailId - 1, which is the line's FENTRYID because iDetailId was already
                // incremented. FQCRESULT, FSYSQCRESULT and FQCSTATE start at 1, and FLAUTYPE is 3,
                // the type TestBarcode handles in its 2/3 branch.
                var qcSql = $@"INSERT INTO T_BD_QM_CL (
                                        UID,
                                        FINTERID,
                                        FSRCID,
                                        FSRCBILLNO,
                                        FSRCDETAILID,
                                        FSRCENTRYID,
                                        FBILLNO,
                                        FMATERIALID,
                                        FLOT,
                                        FAUXPROPID,
                                        FMQTY,
                                        FQCRESULT,
                                        FSYSQCRESULT,
                                        FQCSTATE,
                                        FLAUTYPE,
                                        FCOMPANYID,
                                        FINSPECTDATE,
                                        FSRCFORMID,
                                        FUNITID,
                                        FBASEUNITID,
                                        FSTKINSPECTBILLNO,
                                        FSTKINSPECTENTRYID,
                                        FSTKINSPECTID,
                                        FSTKINSPECTDETAILID,
                                        C_YMD,
                                        C_USER) 
                                        VALUES (
                                        '{Guid.NewGuid().ToString()}',
                                        '{MaterielCheckProjectId}',
                                        '{materialId}',
                                        '{lsBillNo}',
                                        '{materialDetailId}',
                                        {iDetailId - 1},
                                        '{qcBillNo}',
                                        '{ToSqlText(entry.FMATERIALID)}',
                                        '{ToSqlText(entry.FLOT)}',
                                        '{ToSqlText(entry.FAUXPROPID)}',
                                        {TypeExtend.ToDecimal(entry.FQTY)},
                                        {1},
                                        {1},
                                        {1},
                                        {3},
                                        '{ToSqlText(request.OrgId)}',
                                        '{DateTime.Now}',
                                        '{FSRCFORMID}',
                                        '{ToSqlText(entry.FUNITID)}',
                                        '{ToSqlText(entry.FBASEUNITID)}',
                                        '{lsBillNo}',
                                        '{iDetailId - 1}',
                                        '{materialId}',
                                        '{materialDetailId}',
                                        '{DateTime.Now}',
                                        '{LoginInfo.UserID}');";
                sqlTran.Add(qcSql);

                // Check items come from the material's check settings; each row becomes one
                // T_BD_QM_CL_ITEM under the new bill.
                var qcItemSql = @"SELECT T01.* FROM T_BD_MATERIELCHECKPROJECT02 T01
                                                                            LEFT JOIN T_BD_MATERIALCHECKITEM T02 ON T01.FINTERID=T02.FINTERID
                                                                            WHERE T02.FMATERIALID='" + ToSqlText(entry.FMATERIALID.ToStringEx()) + @"'
                                                                            ";
                var qcItemTable = context.Database.SqlQuery(qcItemSql);
                for (int qcI = 0; qcI < qcItemTable.Rows.Count; qcI++)
                {
                    var qcItemSqlBdm = qcItemTable.Rows[qcI];
                    // The level comes from FCHECKLEAVEL and the AQL from FAQL on the check-item
                    // row; both are text and select the same paths as in GetTestItems.
                    var FQCLEV = TypeExtend.ToStringEx(qcItemSqlBdm["FCHECKLEAVEL"]);
                    var FAQL = TypeExtend.ToStringEx(qcItemSqlBdm["FAQL"]);
                    decimal txtAC = 0;
                    decimal txtRE = 0;
                    decimal txtSampleQty = 0;
                    var list = new List<string>();
                    // Levels 0–7 compute AC, RE and sample size from the sampling tables using
                    // this line's summed quantity. The three tables are queried again for every
                    // item.
                    if (TypeExtend.ToInt(FQCLEV) >= 0 && TypeExtend.ToInt(FQCLEV) <= 7)
                    {
                        list.Add("SELECT * FROM T_BD_GB2828SAMPLESIZECODE ORDER BY FRANGESTART;");
                        list.Add("SELECT * FROM T_BD_GB2828SAMPLINGPLAN ORDER BY FNUMBER;");
                        list.Add("SELECT * FROM T_DB_C0SAMPLINGPLAN;");
                        var ds = context.Database.SqlQuery(list);
                        var result = GetInspectionRule(ds, TypeExtend.ToInt32(FQCLEV), FAQL, DecimalExt.ToInt32(entry.FQTY));
                        txtAC = TypeExtend.ToDecimal(result.AC);
                        txtRE = TypeExtend.ToDecimal(result.RE);
                        txtSampleQty = result.SampleSize;
                    }
                    else if (TypeExtend.ToInt(FQCLEV) == 8)
                    {
                        // Level 8 takes AC, RE and sample size exactly as set up on the check
                        // item.
                        txtAC = TypeExtend.ToDecimal(qcItemSqlBdm["FAC"]);
                        txtRE = TypeExtend.ToDecimal(qcItemSqlBdm["FRE"]);
                        txtSampleQty = TypeExtend.ToDecimal(qcItemSqlBdm["FSAMPLENUM"]);
                    }
                    //全数检验
                    else if (TypeExtend.ToInt(FQCLEV) == 9)
                    {
                        // Level 9 keeps the configured AC and RE but samples the whole line
                        // quantity. Any other level leaves all three values at 0.
                        txtAC = TypeExtend.ToDecimal(qcItemSqlBdm["FAC"]);
                        txtRE = TypeExtend.ToDecimal(qcItemSqlBdm["FRE"]);
                        txtSampleQty = TypeExtend.ToDecimal(entry.FQTY);
                    }

                    // qcNum numbers the items from 1 within each line's bill. FQCRESULT and
                    // FSYSQCRESULT start as '1', and the computed AC, RE and sample size are
                    // written unquoted.
                    var qcItemInsertSql = $"INSERT INTO T_BD_QM_CL_ITEM (\r\n" +
                                        $"                                        UID,\r\n" +
                                        $"                                        FINTERID,\r\n" +
                                        $"                                        FDETAILID,\r\n" +
                                        $"                                        FENTRYID,\r\n" +
                                        $"                                        FQCITEMID,\r\n" +
                                        $"                                        FQCSTD,\r\n" +
                                        $"                                        FQCCOUNT,\r\n" +
                                        $"                                        FQCRESULT,\r\n" +
                                        $"                                        FSYSQCRESULT,\r\n" +
                                        $"                                        FQCTOOLID,\r\n" +
                                        $"                                        FQCLEV,\r\n" +
                                        $"                                        FQCMETHOD,\r\n" +
                                        $"                                        FAQL,\r\n" +
                                        $"                                        FAC,\r\n" +
                                        $"                                        FRE,\r\n" +
                                        $"                                        FSAMPLEQTY,\r\n" +
                                        $"                                        FUNITID) VALUES (\r\n" +
                                        $"                                        '{Guid.NewGuid().ToString()}',\r\n" +
                                        $"                                        '{MaterielCheckProjectId}',\r\n" +
                                        $"                                        '{Guid.NewGuid().ToString()}',\r\n" +
                                        $"                                        {qcNum++},\r\n" +
                                        $"                                        '{ToSqlText(qcItemSqlBdm["FCHECKPROJECTID"].ToStringEx())}',\r\n" +
                                        $"                                        '{ToSqlText(qcItemSqlBdm["FCHECKSTAND"].ToStringEx())}',\r\n" +
                                        $"                                        {TypeExtend.ToInt(qcItemSqlBdm["FCHECKCOUNT"])},\r\n" +
                                        $"                                        '1',\r\n" +
                                        $"                                        '1',\r\n" +
                                        $"                                        '{ToSqlText(qcItemSqlBdm["FTOOLID"].ToStringEx())}',\r\n" +
                                        $"                                        '{ToSqlText(qcItemSqlBdm["FCHECKLEAVEL"].ToStringEx())}',\r\n" +
                                        $"                                        '{ToSqlText(qcItemSqlBdm["FQCMETHOD"].ToStringEx())}',\r\n" +
                                        $"                                        '{ToSqlText(qcItemSqlBdm["FAQL"].ToStringEx())}',\r\n" +
                                        $"                                        {txtAC},\r\n" +
                                        $"                                        {txtRE},\r\n" +
                                        $"                                        {txtSampleQty},\r\n" +
                                        $"                                        '{ToSqlText(qcItemSqlBdm["FUNITID"])}');";
                    sqlTran.Add(qcItemInsertSql);
                }

                int iMaterielCheckProjectDetailId = 1;
                // Barcodes tagged with this line's detail id become the bill's barcode rows,
                // numbered from 1, with FQCRESULT '1', FISBAD 0 and each barcode's own quantity
                // and supplier.
                foreach (var barcode in barcodeList.Where(o => o.FBODYID == materialDetailId))
                {
                    var qcBarCodeSql = "INSERT INTO T_BD_QM_CL_BARCODE(\r\n" +
                                       $"                                       UID,\r\n" +
                                       $"                                       FENTRYID,\r\n" +
                                       $"                                       FDETAILID,\r\n" +
                                       $"                                       FINTERID,\r\n" +
                                       $"                                       FBARCODE,\r\n" +
                                       $"                                       FMATERIALID,\r\n" +
                                       $"                                       FSUPPLIERID,\r\n" +
                                       $"                                       FUNITID,\r\n" +
                                       $"                                       FQTY,\r\n" +
                                       $"                                       FQCRESULT,\r\n" +
                                       $"                                       FISBAD";

                    if (!barcode.FKFDATE.IsNullOrEmpty())
                    {
                        qcBarCodeSql += $",FKFDATE";
                    }

                    qcBarCodeSql += $") VALUES (" +
                        $"'{Guid.NewGuid().ToString()}'," +
                        $"'{iMaterielCheckProjectDetailId}'," +
                        $"'{Guid.NewGuid().ToString()}'," +
                        $"'{MaterielCheckProjectId}'," +
                        $"'{ToSqlText(barcode.FBARCODE)}'," +
                        $"'{ToSqlText(barcode.FMATERIALID)}'," +
                        $"'{ToSqlText(barcode.FSUPPLYID)}'," +
                        $"'{ToSqlText(barcode.FUNITID)}'," +
                        $"{barcode.FQTY}," +
                        $"'1',0";

                    if (!barcode.FKFDATE.IsNullOrEmpty())
                    {
                        qcBarCodeSql += $", '{barcode.FKFDATE.ToDateTime()}'";
                    }

                    qcBarCodeSql += ")";
                    sqlTran.Add(qcBarCodeSql);

                    iMaterielCheckProjectDetailId++;
                }

                // The material's standard files are copied as new T_BD_MCHECKTYPEFILE rows owned
                // by the new bill id. Name, URL, stored file name and date folder are kept, so the
                // copies point at the same stored files.
                var fileTable = context.Database.SqlQuery(@"SELECT T01.* FROM T_BD_MCHECKTYPEFILE T01
                                                                        LEFT JOIN T_BD_MATERIALCHECKITEM T02 ON T01.FINTERID=T02.FINTERID
                                                                        WHERE T02.FMATERIALID='" +
                                                           ToSqlText(TypeExtend.ToStringEx(entry.FMATERIALID)) + @"' ");
                // fileEntryId restarts at 1 for each line's bill, numbering the copied file rows.
                int fileEntryId = 1;
                for (int fileI = 0; fileI < fileTable.Rows.Count; fileI++)
                {
                    var fileSqlMdb = fileTable.Rows[fileI];
                    var fileInsertSql = @"INSERT INTO T_BD_MCHECKTYPEFILE(
                                       UID,
                                       FENTRYID,
                                       FDETAILID,
                                       FINTERID,
                                       FSIZE,
                                       FNAME,
                                       FURL,
                                       FDESCRIPTION,
                                       FFILENAME,
                                       FDATEFILENAME) VALUES (
                                       '" + Guid.NewGuid().ToString() + @"',
                                       '" + fileEntryId++ + @"',
                                       '" + Guid.NewGuid().ToString() + @"',
                                       '" + MaterielCheckProjectId + @"',
                                       '" + ToSqlText(TypeExtend.ToStringEx(fileSqlMdb["FSIZE"])) + @"',
                                       '" + ToSqlText(TypeExtend.ToStringEx(fileSqlMdb["FNAME"])) + @"',
                                       '" + ToSqlText(TypeExtend.ToStringEx(fileSqlMdb["FURL"])) + @"',
                                       '" + ToSqlText(TypeExtend.ToStringEx(fileSqlMdb["FDESCRIPTION"])) + @"',
                                       '" + ToSqlText(TypeExtend.ToStringEx(fileSqlMdb["FFILENAME"])) + @"',
                                       '" + ToSqlText(TypeExtend.ToStringEx(fileSqlMdb["FDATEFILENAME"])) + @"');";
                    sqlTran.Add(fileInsertSql);
                }
            }

            //更新库存
            if (inventorGrp.Count > 0)
            {
                // The helper fills isqlTran by reference; its statements are appended to sqlTran
                // only when it returns no message.
                var isqlTran = new List<string>();
                var messge = "";
                // 更新转出仓库
                messge = APPWmsCommonFunc.UpdateStkInventoryByConvertBill(context, inventorGrp, request.OrgId, 2, ref isqlTran);
                // A message from the out-side update (argument 2) aborts the submission before the
                // in-side update (argument 1) runs; both throw a plain Exception.
                if (!messge.IsNullOrEmpty())
                {
                    throw new Exception(messge);
                }
                else
                {
                    sqlTran.AddRange(isqlTran);
                }

                // 更新转入仓库
                messge = APPWmsCommonFunc.UpdateStkInventoryByConvertBill(context, inventorGrp, request.OrgId, 1, ref isqlTran);
                if (!messge.IsNullOrEmpty())
                {
                    throw new Exception(messge);
                }
                else
                {
                    sqlTran.AddRange(isqlTran);
                }
            }

            //质检单详情
            int qcDetailI = 1;
            // Every scanned barcode becomes a T_QM_STKAPPINSPECTENTRY1 row under the request
            // header. The rows are numbered from 1 across the whole request and linked to their
            // line through the FBODYID set earlier; TestBarcode later finds barcodes by that
            // FBODYID.
            foreach (var barcode in barcodeList)
            {
                var qcDetailInforsql = " INSERT INTO T_QM_STKAPPINSPECTENTRY1(\r\n" +
                               $"                                       UID,\r\n" +
                               $"                                       FENTRYID,\r\n" +
                               $"                                       FDETAILID,\r\n" +
                               $"                                       FBODYID,\r\n" +
                               $"                                       FINTERID,\r\n" +
                               $"                                       FBARCODE,\r\n" +
                               $"                                       FMATERIALID,\r\n" +
                               $"                                       FSTOCKID,\r\n" +
                               $"                                       FSTOCKLOCID,\r\n" +
                               $"                                       FBASEUNITQTY,\r\n" +
                               $"                                       FQTY,\r\n" +
                               $"                                       FLOT,\r\n" +
                               $"                                       FUNITID,\r\n" +
                               $"                                       FBASEUNITID,\r\n" +
                               $"                                       FAUXPROPID,\r\n" +
                               $"                                       FSTOCKSTATUSID,\r\n" +
                               $"                                       C_YMD,\r\n" +
                               $"                                       C_USER";
                if (!barcode.FKFDATE.IsNullOrEmpty())
                {
                    qcDetailInforsql += $",FKFDATE";
                }

                if (!barcode.FUSEFULDATE.IsNullOrEmpty())
                {
                    qcDetailInforsql += $",FUSEFULDATE";
                }

                // C_YMD again uses the short date text of now, matching the request entries.
                qcDetailInforsql += $") VALUES (" +
                    $"'{Guid.NewGuid().ToString()}'," +
                    $"'{qcDetailI++}'," +
                    $"'{Guid.NewGuid().ToString()}'," +
                    $"'{ToSqlText(barcode.FBODYID)}'," +
                    $"'{materialId}'," +
                    $"'{ToSqlText(barcode.FBARCODE)}'," +
                    $"'{ToSqlText(barcode.FMATERIALID)}'," +
                    $"'{ToSqlText(barcode.FSTOCKID)}'," +
                    $"'{ToSqlText(barcode.FSTOCKLOCID)}'," +
                    $"{barcode.FBASEQTY}," +
                    $"{barcode.FQTY}," +
                    $"'{ToSqlText(barcode.FLOT)}'," +
                    $"'{ToSqlText(barcode.FUNITID)}'," +
                    $"'{ToSqlText(barcode.FBASEUNITID)}'," +
                    $"'{ToSqlText(barcode.FAUXPROPID)}'," +
                    $"'{ToSqlText(barcode.FSTOCKSTATUSID)}'," +
                    $"'{now.ToShortDateString()}'," +
                    $"'{LoginInfo.UserID}'";

                if (!barcode.FKFDATE.IsNullOrEmpty())
                {
                    qcDetailInforsql += $", '{barcode.FKFDATE.ToDateTime()}'";
                }
                if (!barcode.FUSEFULDATE.IsNullOrEmpty())
                {
                    qcDetailInforsql += $", '{barcode.FUSEFULDATE.ToDateTime()}'";
                }
                qcDetailInforsql += ")";
                sqlTran.Add(qcDetailInforsql);
            }


            // All collected statements run in one transaction. A total of zero affected rows
            // counts as failure even though nothing raised an error.
            var executeResult = await _stkAppInspectRepository.ExecuteTransactionAsync(sqlTran);
            if (executeResult <= 0)
            {
                throw new O3AppException("事务执行成功但是没有行被影响！");
            }
            else
            {
                strRtn = $"提交成功";
            }

            // On success a fixed message is returned; callers get no ids or bill numbers back.
            return strRtn;
        }
        /// <summary>
        /// 获取当前请求的完整地址
        /// </summary>
        /// <returns></returns>
        private string GetCompleteUrl()
        {
            return new StringBuilder()
                .Append(Context.Request.Scheme)
                .Append("://")
                .Append(Context.Request.Host)
                .Append((string)Context.Request.PathBase)
                .ToString();
        }

        /// <summary>
        /// 转义SQL字符串值中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string ToSqlText(object value)
        {
            // Doubles every single quote so the value can sit inside '...' in SQL text; e.g. ab'c
            // becomes ab''c. A null value becomes an empty string, because Convert.ToString
            // returns an empty string for a null object.
            return Convert.ToString(value)?.Replace("'", "''");
        }

        /// <summary>
        /// 附件上传
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<string> UploadTestFile(UploadTestFile SData)
        {
            // The context is used for the parameter lookups and the final insert.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

            var file = SData.file;
            // Only a missing file is rejected; size and type are not limited here.
            if (file == null) 
                throw new O3AppException("上传文件为空!!", 400);
           
            // Files are saved under the working directory, not under wwwroot, in
            // TestFile/<yyyyMMdd>, so one day's uploads share a folder.
            string webRootPath = System.IO.Directory.GetCurrentDirectory();

            // DateFileName is also stored as FDATEFILENAME, which InspectionItems uses to rebuild
            // the folder path.
            string DateFileName = DateTime.Now.ToString("yyyyMMdd");



            string uploadPath = System.IO.Path.Combine("TestFile", DateFileName);
            string dirPath = System.IO.Path.Combine(webRootPath, uploadPath);

            if (!System.IO.Directory.Exists(dirPath))
            {
                // The day folder is created on the first upload of that day.
                System.IO.Directory.CreateDirectory(dirPath);
            }

            // Get file extension
            string fileExt = System.IO.Path.GetExtension(file.FileName).Trim('.');
            // The stored name is a new dashless GUID plus the original extension, so uploads with
            // the same name never collide. A file named without an extension ends in a bare dot.
            string newFileName = Guid.NewGuid().ToString().Replace("-", "") + "." + fileExt;
            string filePath = System.IO.Path.Combine(dirPath, newFileName);

            // FileMode.Create would replace an existing file of that name; the GUID name makes
            // this practically never happen.
            using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
            {
                await file.CopyToAsync(stream);
            }

            // The same path is rebuilt with backslashes to check that the saved file exists before
            // it is pushed to the server.
            string fileAbsoluteDownPath = System.IO.Directory.GetCurrentDirectory() + @"\" + uploadPath + @"\" + newFileName;

            string fileRelativeDownPath = this.GetCompleteUrl() + "/" + uploadPath + "/" + newFileName;

            var FilePath = string.Empty;
            // The server upload runs only when the local file is found. Otherwise FilePath stays
            // empty and the stored FFILEURL then starts with a backslash.
            if (System.IO.File.Exists(fileAbsoluteDownPath))
            {
                string serverIP = context.Database.SqlQueryString("SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");
                if (serverIP.IsNullOrEmpty())
                {
                    serverIP = "http://127.0.0.1";
                }

                var PBCursor = context.PBValue("JYDUpload,C,;");
                FilePath = TypeExtend.ToStringEx(PBCursor[@"JYDUpload"]);

                // The server copy goes to the JYDUpload base folder plus TestFile/<date>, the
                // folder InspectionItems downloads test files from.
                FileUpDownInfo myUpInfo = new FileUpDownInfo()
                {
                    SourceFileName = newFileName,
                    SourceFilePath = System.IO.Directory.GetCurrentDirectory() + @"\" + uploadPath,
                    TargetFileName = newFileName,
                    TargetFilePath = System.IO.Path.Combine(FilePath , uploadPath),
                    ServerIP = serverIP
                };
                FileHelper.WebUpLoadFile(myUpInfo);

            }

            // The new row's FENTRYID is the bill's highest existing FENTRYID plus 1; e.g. 3 gives
            // 4. This read and the insert below are separate statements, not one transaction.
            var fMaxEntryid = context.Database.SqlQueryString(@"SELECT MAX(FENTRYID) FROM T_BD_QM_CL_FILE
                                                                    WHERE FINTERID='" + ToSqlText(TypeExtend.ToStringEx(SData.FINTERID)) + "'");

            // FNAME keeps the user's original file name, while FFILENAME and FDATEFILENAME hold
            // the stored name and date folder that InspectionItems reads back.
            await context.Database.SqlNonQueryAsync($@" INSERT INTO T_BD_QM_CL_FILE(UID,FINTERID,FDETAILID,FENTRYID,FFILEURL,FNAME,FFILENAME,FDATEFILENAME)
                                                        VALUES('{TypeExtend.ToStringEx(Guid.NewGuid())}','{ToSqlText(TypeExtend.ToStringEx(SData.FINTERID))}','{TypeExtend.ToStringEx(Guid.NewGuid())}'
                                                        ,{TypeExtend.ToInt(fMaxEntryid) + 1},'{ToSqlText(FilePath + @"\" + uploadPath + @"\" + newFileName)}','{ToSqlText(TypeExtend.ToStringEx(file.FileName))}'
                                                        ,'{ToSqlText(newFileName)}','{DateFileName}')");

            // The result is a fixed success message wrapped in a task.
            return await Task.Run(() => "上传成功");
        }
        /// <summary>
        /// 送检数量的GB2828抽样数以及AC,RE
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="lvl"></param>
        /// <param name="aql"></param>
        /// <param name="inspectionQty"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static InspectionRuleValueModel GetInspectionRule(DataSet ds, int lvl, string aql, int inspectionQty)
        {
            // m starts as a fresh model, and paths that set nothing return it as constructed.
            InspectionRuleValueModel m = new InspectionRuleValueModel();
            // A lot of one is always sampled whole with AC 0 and RE 1, before the level or any
            // table is looked at.
            if (inspectionQty == 1)
            {
                // 送检数量为1时，抽样数量为1，接受数设置为0，拒收数设置为1
                m.SampleSize = 1;
                m.AC = 0;
                m.RE = 1;
            }
            else if (BaseLvl.Contains(lvl))
            {
                // The GB2828 path needs non-empty size-code and plan tables; the C0 table is not
                // checked here.
                if (ds == null || ds.Tables[0] == null || ds.Tables[0].Rows.Count <= 0 || ds.Tables[1] == null || ds.Tables[1].Rows.Count <= 0)
                {
                    throw new Exception("GB2828信息为空！");
                }

                DataTable dt1 = ds.Tables[0];
                DataTable dt2 = ds.Tables[1];
                // Finds the first size-code row whose inclusive FRANGESTART..FRANGEEND range holds
                // the lot size; e.g. a range of 51–90 covers 60. The callers query this table
                // ordered by FRANGESTART.
                DataRow dr = dt1.AsEnumerable().FirstOrDefault(o => o["FRANGESTART"].ToInt() <= inspectionQty && inspectionQty <= o["FRANGEEND"].ToInt());
                string sizeCode = string.Empty;
                // lvl 0–2 select the three general-level columns and 3–6 the four special-level
                // columns. The cell value is the size code that chooses the plan row.
                switch (lvl)
                {
                    case 0:
                        sizeCode = dr["FGENERALLEVELONE"].ToString();
                        break;
                    case 1:
                        sizeCode = dr["FGENERALLEVELTWO"].ToString();
                        break;
                    case 2:
                        sizeCode = dr["FGENERALLEVELTHR"].ToString();
                        break;
                    case 3:
                        sizeCode = dr["FSPECIALLEVELSONE"].ToString();
                        break;
                    case 4:
                        sizeCode = dr["FSPECIALLEVELSTWO"].ToString();
                        break;
                    case 5:
                        sizeCode = dr["FSPECIALLEVELSTHR"].ToString();
                        break;
                    case 6:
                        sizeCode = dr["FSPECIALLEVELSFOU"].ToString();
                        break;
                    default:
                        break;
                }

                string colName = string.Empty;
                // Each AQL may come with or without the ACRE suffix; e.g. "2.5" and "2.5ACRE" both
                // select FACRETWOPOINTFIV. The match is on exact text, so "2.50" or "1" select
                // nothing.
                switch (aql)
                {
                    case "0.01ACRE":
                    case "0.01":
                        colName = "FACREZEROPOINTZEROONE";
                        break;
                    case "0.015ACRE":
                    case "0.015":
                        colName = "FACREZEROPOINTZEROONEFIV";
                        break;
                    case "0.025ACRE":
                    case "0.025":
                        colName = "FACREZEROPOINTZEROTWOFIV";
                        break;
                    case "0.04ACRE":
                    case "0.04":
                        colName = "FACREZEROPOINTZEROFOU";
                        break;
                    case "0.065ACRE":
                    case "0.065":
                        colName = "FACREZEROPOINTZEROFOUFIV";
                        break;
                    case "0.1ACRE":
                    case "0.1":
                        colName = "FACREZEROPOINTONE";
                        break;
                    case "0.15ACRE":
                    case "0.15":
                        colName = "FACREZEROPOINTONEFIV";
                        break;
                    case "0.25ACRE":
                    case "0.25":
                        colName = "FACREZEROPOINTTWOFIV";
                        break;
                    case "0.4ACRE":
                    case "0.4":
                        colName = "FACREZEROPOINTFOU";
                        break;
                    case "0.65ACRE":
                    case "0.65":
                        colName = "FACREZEROPOINTSIXFIV";
                        break;
                    case "1.0ACRE":
                    case "1.0":
                        colName = "FACREONE";
                        break;
                    case "1.5ACRE":
                    case "1.5":
                        colName = "FACREONEPOINTFIV";
                        break;
                    case "2.5ACRE":
                    case "2.5":
                        colName = "FACRETWOPOINTFIV";
                        break;
                    case "4.0ACRE":
                    case "4.0":
                        colName = "FACREFOUPOINT";
                        break;
                    case "6.5ACRE":
                    case "6.5":
                        colName = "FACRESIXPOINTFIV";
                        break;
                    case "10ACRE":
                    case "10":
                        colName = "FACRETEN";
                        break;
                    case "15ACRE":
                    case "15":
                        colName = "FACREFIVTEEN";
                        break;
                    case "25ACRE":
                    case "25":
                        colName = "FACRETWFIV";
                        break;
                    case "40ACRE":
                    case "40":
                        colName = "FACREFOUTY";
                        break;
                    case "65ACRE":
                    case "65":
                        colName = "FACRESIXTYFIV";
                        break;
                    case "100ACRE":
                    case "100":
                        colName = "FACREHUNDRED";
                        break;
                    case "150ACRE":
                    case "150":
                        colName = "FACREONEHUNDREDFIVTY";
                        break;
                    case "250ACRE":
                    case "250":
                        colName = "FACRETWOHUNDREDFIVTY";
                        break;
                    case "400ACRE":
                    case "400":
                        colName = "FACREFOUHUNDRED";
                        break;
                    case "650ACRE":
                    case "650":
                        colName = "FACRESIXHUNDREDFIVTY";
                        break;
                    case "1000ACRE":
                    case "1000":
                        colName = "FACREONETHOUSAND";
                        break;
                    default:
                        break;
                }

                // An AQL not listed above returns early with no sample size, AC or RE set.
                if (colName.IsNullOrEmpty())
                {
                    return m;
                }

                // The plan row is the one whose FNUMBER equals the size code. Its index is kept
                // because arrows are followed by row position.
                DataRow drSize = dt2.AsEnumerable().FirstOrDefault(p => p["FNUMBER"].ToString().Equals(sizeCode));
                int dtRowNumber = dt2.Rows.IndexOf(drSize);
                string acReValue = drSize[colName].ToString();
                // An arrow cell means another row holds the values: ↑ moves to the previous row
                // and ↓ to the next, repeating until a real value appears. E.g. if row 5 holds ↓
                // and row 6 a value, both that value and FSAMPLESIZE come from row 6. This depends
                // on the plan table being ordered by FNUMBER.
                while (acReValue.Equals(Upward) || acReValue.Equals(Downward))
                {
                    if (acReValue.Equals(Upward))
                    {
                        dtRowNumber--;
                    }
                    else if (acReValue.Equals(Downward))
                    {
                        dtRowNumber++;
                    }
                    acReValue = dt2.Rows[dtRowNumber][colName].ToString();
                }

                // The sample size comes from the row where the walk stopped and is capped at the
                // lot size; e.g. 80 for a lot of 50 becomes 50.
                m.SampleSize = dt2.Rows[dtRowNumber]["FSAMPLESIZE"].ToInt();
                if (m.SampleSize > inspectionQty)
                {
                    m.SampleSize = inspectionQty;
                }
                // The cell must hold exactly two space-separated numbers, AC then RE; e.g. "2 3"
                // gives AC 2 and RE 3. Anything else throws, naming the 1-based row and the
                // column.
                var acrs = acReValue.Split(' ');
                if (acrs.Length != 2)
                {
                    throw new Exception(string.Format("第{0}行【{1}】列的GB2828抽样水平配置有问题", (dtRowNumber + 1), colName));
                }
                m.AC = acrs[0].ToInt();
                m.RE = acrs[1].ToInt();
            }
            else if (lvl == LvlC0)
            {
                // Level 7 uses the third table with its own inclusive FSTART..FEND range. It
                // accepts only bare AQL values up to 10, never with the ACRE suffix.
                DataTable dt3 = ds.Tables[2];
                DataRow dr = dt3.AsEnumerable().FirstOrDefault(o => o["FSTART"].ToInt() <= inspectionQty && inspectionQty <= o["FEND"].ToInt());
                string lastColumnName = string.Empty;

                switch (aql)
                {
                    case "0.01":
                        lastColumnName = "FZEROPOINTZEROONE";
                        break;
                    case "0.015":
                        lastColumnName = "FZEROPOINTZEROONEFIVE";
                        break;
                    case "0.025":
                        lastColumnName = "FZEROPOINTZEROTWOFIVE";
                        break;
                    case "0.04":
                        lastColumnName = "FZEROPOINTZEROFOUR";
                        break;
                    case "0.065":
                        lastColumnName = "FZEROPOINTZEROSIXFIVE";
                        break;
                    case "0.1":
                        lastColumnName = "FZEROPOINTONE";
                        break;
                    case "0.15":
                        lastColumnName = "FZEROPOINTONEFIVE";
                        break;
                    case "0.25":
                        lastColumnName = "FZEROPOINTTWOFIVE";
                        break;
                    case "0.4":
                        lastColumnName = "FZEROPOINTFOUR";
                        break;
                    case "0.65":
                        lastColumnName = "FZEROPOINTSIXFIVE";
                        break;
                    case "1.0":
                        lastColumnName = "FONE";
                        break;
                    case "1.5":
                        lastColumnName = "FONEPOINTFIV";
                        break;
                    case "2.5":
                        lastColumnName = "FTWOPOINTFIV";
                        break;
                    case "4.0":
                        lastColumnName = "FFOUPOINT";
                        break;
                    case "6.5":
                        lastColumnName = "FSIXPOINTFIV";
                        break;
                    case "10":
                        lastColumnName = "FTEN";
                        break;
                    default:
                        break;
                }

                object c0SampleQty = dr[lastColumnName];
                // "*" or a table sample larger than the lot means the whole lot is inspected; e.g.
                // a cell of 125 for a lot of 40 gives 40, while a cell of 20 gives 20.
                if (c0SampleQty.ToStringEx().Equals(AllSign) || c0SampleQty.ToInt() > inspectionQty)
                {
                    m.SampleSize = inspectionQty;
                }
                else
                {
                    m.SampleSize = c0SampleQty.ToInt();
                }
                // The C0 plan always gives AC 0 and RE 1, whatever the AQL or lot size.
                m.AC = 0;
                m.RE = 1;
            }

            // Levels outside 0–7 with a lot size other than 1 reach this point with m unchanged.
            return m;
        }
        //GB2828 Lvl值
        static readonly List<int> BaseLvl = new List<int> { 0, 1, 2, 3, 4, 5, 6 };
        //C0 Lvl值
        static readonly int LvlC0 = 7;

        /// <summary>
        /// Plan cells holding this marker or Downward send the lookup one row up or down, instead
        /// of holding an AC/RE pair.
        /// </summary>
        static readonly string Upward = "↑";
        static readonly string Downward = "↓";
        /// <summary>
        /// In the C0 table this marker means the sample is the whole lot.
        /// </summary>
        static readonly string AllSign = "*";
    }
}

/*
 * Serves the mobile warehouse-inspection screens. Most methods check that required request fields
 * are present, throwing O3AppException with status 400, and then hand the request to the
 * inspection repository. GetTestItems, GetACRE and SubmitSTKAPPInspect work out sample size,
 * accept number and reject number through GetInspectionRule, which reads three GB2828 tables the
 * caller has just queried. InspectionItems and UploadTestFile move attachment files between local
 * folders under the working directory and a file server named in SYS_DEPARAMETERS, and build links
 * through GetCompleteUrl. TestBarcode checks a scanned barcode against a QC order, and
 * SubmitSTKAPPInspect writes an inspection request, a stock-convert bill, QC orders and inventory
 * changes as one statement batch.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using System.Collections.Generic;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using Microsoft.EntityFrameworkCore;
using System.Data;
using Fendevo.Data;
using Microsoft.AspNetCore.Http;
using System.IO;
using Fendevo.NetCore.O3App.Services.CommonFunction;
using DecimalExt = Fendevo.NetCore.O3App.Shared.DecimalExt;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// The MapTo attribute ties this class to ISTKAPPINSPECTService with ServiceLifetime.Transient.
    /// Under that Microsoft dependency injection lifetime, each resolution gets a new instance, so
    /// the two repository fields below belong to one service object only.
    /// </summary>
    [MapTo(typeof(ISTKAPPINSPECTService), ServiceLifetime.Transient)]
    /// <summary>
    /// 【移动端】仓库--检验--仓库请检--检验单相关接口实现层
    /// </summary>
    public class STKAPPINSPECTService : ServiceBase<BaseEntity, ISTKAPPINSPECTRepository>, ISTKAPPINSPECTService
    {
        /// <summary>
        /// This is the same object passed to the base constructor. It serves the simple lookups,
        /// the bill-number generator and the final ExecuteTransactionAsync call of
        /// SubmitSTKAPPInspect.
        /// </summary>
        private readonly ISTKAPPINSPECTRepository _stkAppInspectRepository;
        /// <summary>
        /// Only SubmitSTKAPPInspect reads this repository. It asks for the check record of every
        /// scanned barcode before any bill number is taken or any SQL is built.
        /// </summary>
        private readonly IBarcodeRepository _barcodeRepository;

        /// <summary>
        /// 【移動端】調用構造仓库--检验--仓库请检--检验单相关接口实现
        /// 对外提供伪构造方法
        /// <param name="repository">仓库--检验--仓库请检--检验单相关接口仓储</param>
        /// </summary>
        public STKAPPINSPECTService(ISTKAPPINSPECTRepository repository, IBarcodeRepository barcodeRepository) : base(repository)
        {
            // Both repositories go through the base class's Init before they are kept in the
            // fields, so the base class knows about the barcode repository as well as the main
            // one.
            Init(repository);
            Init(barcodeRepository);
            _stkAppInspectRepository = repository;
            _barcodeRepository = barcodeRepository;

        }

        /// <summary>
        /// 获取基础资料列表
        /// </summary>
        /// <param name="SData">请求参数基类</param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<List<GetBDInformation>> GetBDInformation(GetBDInformationParameter SData)
        {
            // Only the type is required. The repository interprets it.
            if (SData.fType.IsNullOrEmpty())
            {
                throw new O3AppException("基本资料类型为空", 400);
            }
            // The repository's list is returned unchanged. No filtering or reshaping happens in
            // this method.
            return await _stkAppInspectRepository.GetBDInformation(SData);
        }

        /// <summary>
        /// AQL
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<object> GetAQL(getAQL SData)
        {
            // Only the level type is required before the repository lookup.
            if (SData.fType.IsNullOrEmpty())
            {
                throw new O3AppException("检验水平类型为空", 400);
            }
            // The result is typed object, so its shape is whatever the repository builds. This
            // method adds nothing to it beyond the presence check of the level type.
            return await _stkAppInspectRepository.GetAQL(SData);
        }

        /// <summary>
        /// 获取检验项目列表
        /// </summary>
        /// <param name="SData">请求参数基类</param>
        /// <returns></returns>
        public async Task<DataTable> GetTestItems(GetTestItems SData)
        {
            // The context is opened before the checks, so a check that throws still leaves through
            // the using block, which disposes it. Here the context only runs the GB2828 queries
            // inside the row loop.
            using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // Null and a value whose text is empty both count as missing. The zero test that
                // follows runs only on a value that got past this one.
                if (SData.FMQTY == null || SData.FMQTY.ToString() == "")
                {
                    throw new O3AppException("送检数量为空", 400);
                }
                // A zero lot is rejected because the sample size is derived from it.
                if (SData.FMQTY.ToDecimal() == 0)
                {
                    throw new O3AppException("送检数量为0", 400);
                }
                // orgID and FINTERID are not read by this method itself. They are only checked for
                // presence here and then travel inside SData to the repository query that produces
                // the item rows.
                if (SData.orgID == null || SData.orgID.ToString() == "")
                {
                    throw new O3AppException("组织信息为空", 400);
                }
                if (SData.FINTERID == null || SData.FINTERID.ToString() == "")
                {
                    throw new O3AppException("检验单内码为空", 400);
                }
                // The returned table must already hold FQCLEV, FAQL, FAC, FRE and FSAMPLEQTY
                // columns. The loop reads the first two and overwrites the last three in place,
                // and a DataRow indexer throws on a column name that is not in the table.
                DataTable dt = await _stkAppInspectRepository.GetTestItems(SData);
                //查询抽样信息
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    //将获取结果一行行计算
                    DataRow dr = dt.Rows[i];
                    // The level and the AQL are read as text. The level is converted to a number
                    // for the range test, while the AQL text is matched exactly against the column
                    // switch in GetInspectionRule, so "1.0" finds a column and "1" does not.
                    string lvl = dr["FQCLEV"].ToStringEx();
                    string aql = dr["FAQL"].ToStringEx();

                    // A new list is made for each row, so the three queries in one batch are never
                    // duplicated, although the batch itself is sent again for each row.
                    List<string> scripts = new List<string>();
                    //检验水平是一般水平或特殊水平的情况,需要查询GB2828配置表
                    if (lvl.ToInt() >= 0 && lvl.ToInt() <= LvlC0)
                    {
                        //先获取所有信息，后面循环用
                        scripts.Add(@"SELECT * FROM T_BD_GB2828SAMPLESIZECODE ORDER BY FRANGESTART;");
                        // The three queries must stay in this order because GetInspectionRule
                        // reads them as Tables[0], [1] and [2]. They are run again for every row.
                        scripts.Add(@"SELECT * FROM T_BD_GB2828SAMPLINGPLAN ORDER BY FNUMBER;");
                        scripts.Add(@"SELECT * FROM T_DB_C0SAMPLINGPLAN;");
                        // The three result sets come back as one DataSet in query order, which
                        // GetInspectionRule reads by index as size codes, sampling plans and C0
                        // plans.
                        var resultDs = context.Database.SqlQuery(scripts);

                        //取水平
                        var data = GetInspectionRule(resultDs, lvl.ToInt32(), aql, SData.FMQTY.ToInt32());
                        // The rule model holds AC and RE as integers, and they are stored in the
                        // row as decimals next to the sample size from the same lookup.
                        dr["FAC"] = data.AC.ToDecimal();
                        dr["FRE"] = data.RE.ToDecimal();
                        dr["FSAMPLEQTY"] = data.SampleSize;
                    }
                    //全数检验
                    else if (lvl.ToInt() == 9)
                    {
                        // Level 9 sets only the sample quantity, which becomes the whole lot, and
                        // FAC and FRE stay as the repository returned them. Any level outside 0–7
                        // and 9, such as 8, leaves the row exactly as the repository filled it.
                        dr["FSAMPLEQTY"] = SData.FMQTY.ToDecimal();
                    }
                }

                // The DataTable the repository returned is handed back, now holding the computed
                // values in every row whose level was handled.
                return dt;
            }
        }

        /// <summary>
        /// 获取ACRE获取
        /// </summary>
        /// <param name="SData">请求参数基类</param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<FSampleQtyACRE> GetACRE(GetACRE SData)
        {
            // As in GetTestItems, the context is opened before the checks and disposed on the way
            // out, whether a check throws or the lookup finishes.
            using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                if (SData.FMQTY == null || SData.FMQTY.ToString() == "")
                {
                    throw new O3AppException("送检数量为空", 400);
                }
                if (SData.FMQTY.ToDecimal() == 0)
                {
                    throw new O3AppException("送检数量为0", 400);
                }
                // Here the level and the AQL come from the request rather than from item rows, so
                // both must be present before any table is read.
                if (SData.FQCLEV == null || SData.FQCLEV.ToString() == "")
                {
                    throw new O3AppException("检验水平为空", 400);
                }
                if (SData.FAQL == null || SData.FAQL.ToString() == "")
                {
                    throw new O3AppException("AQL为空", 400);
                }

                // The object starts with the model's defaults. These stay in place for level codes
                // outside 0–7 and 9, and FAC and FRE also keep them for level 9.
                var data = new FSampleQtyACRE();
                // Level and AQL are passed on as text, and the level is converted to an integer
                // for both the range test and the lookup.
                string lvl = SData.FQCLEV.ToStringEx();
                string aql = SData.FAQL.ToStringEx();

                List<string> scripts = new List<string>();
                //检验水平是一般水平或特殊水平的情况,需要查询GB2828配置表
                if (lvl.ToInt() >= 0 && lvl.ToInt() <= LvlC0)
                {
                    //先获取所有信息，后面循环用
                    scripts.Add(@"SELECT * FROM T_BD_GB2828SAMPLESIZECODE ORDER BY FRANGESTART;");
                    scripts.Add(@"SELECT * FROM T_BD_GB2828SAMPLINGPLAN ORDER BY FNUMBER;");
                    scripts.Add(@"SELECT * FROM T_DB_C0SAMPLINGPLAN;");
                    // These are the same three queries in the same order as in GetTestItems. They
                    // run once here, since only one level and one AQL are evaluated.
                    var resultDs = context.Database.SqlQuery(scripts);

                    //取水平
                    var rlt = GetInspectionRule(resultDs, lvl.ToInt32(), aql, SData.FMQTY.ToInt32());
                    // Example: level 1, AQL "1.0" and a lot of 50 pick the size-code row whose
                    // range holds 50 and its FGENERALLEVELTWO code. They then read the FACREONE
                    // cell of the matching plan row, and its two numbers are copied here as
                    // decimals.
                    data.FAC = rlt.AC.ToDecimal();
                    data.FRE = rlt.RE.ToDecimal();
                    data.FSAMPLEQTY = rlt.SampleSize;
                }
                //全数检验
                else if (lvl.ToInt() == 9)
                {
                    // For level 9 the sample equals the requested lot quantity, and FAC and FRE
                    // keep the defaults of a new FSampleQtyACRE.
                    data.FSAMPLEQTY = SData.FMQTY.ToDecimal();
                }


                // The result is already computed; Task.Run only hands it back through the async
                // signature.
                return await Task.Run(() =>
                {
                    return data;
                });
            }
        }

        /// <summary>
        /// 判断是否合格
        /// </summary>
        /// <param name="SData">请求参数基类</param>
        /// <returns></returns>
        public async Task<bool> ValueIsQualified(ValueIsQualified SData)
        {
            // Only presence is checked here. The repository compares the value and converts
            // between the standard's unit and the tool's unit.
            if (SData.FQCSTD.IsNullOrEmpty())
            {
                throw new O3AppException("检验标准为空", 400);
            }
            if (SData.TestValue.IsNullOrEmpty())
            {
                throw new O3AppException("测试值为空", 400);
            }
            if (SData.FUNITID == null || SData.FUNITID.ToString() == "")
            {
                throw new O3AppException("检验标准单位为空", 400);
            }
            if (SData.FTOOLUNITID == null || SData.FTOOLUNITID.ToString() == "")
            {
                throw new O3AppException("检验仪器单位为空", 400);
            }
            if (SData.FINTERID.IsNullOrEmpty())
            {
                throw new O3AppException("检验单内码为空", 400);
            }
            // The repository's bool is returned as is. Both true and false are normal results,
            // while missing inputs end in the exceptions above instead.
            return await _stkAppInspectRepository.ValueIsQualified(SData);
        }


        /// <summary>
        /// 获取APP入库检验单列表
        /// </summary>
        /// <param name="SData">请求参数基类</param>
        /// <returns></returns>
        public async Task<DataTable> InStockInspectionList(InStockInspectionListRequest SData)
        {
            // Only presence of type and paging values is checked here. Their ranges are left to
            // the repository.
            if (SData.fType.IsNullOrEmpty())
            {
                throw new O3AppException("检验单类型为空", 400);
            }
            if (SData.PageNumber.IsNullOrEmpty())
            {
                throw new O3AppException("页码信息为空", 400);
            }
            if (SData.BarNumber.IsNullOrEmpty())
            {
                throw new O3AppException("每页显示数量为空", 400);
            }
            // The DataTable from the repository is returned unchanged. Page number and page size
            // reach it exactly as the client sent them.
            return await _stkAppInspectRepository.InStockInspectionList(SData);
        }

        /// <summary>
        /// APP检验单检验项目
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<List<InspectionItemsDetails>> InspectionItems(InspectionItems SData)
        {
            // One context serves every item's file queries, the date-folder lookups and the
            // file-server configuration reads in both loops below. It is disposed once all items
            // are filled.
            using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // Only the order id is checked here. The repository uses SData to load the item
                // list, and the FINTERID of each item drives the two file queries.
                if (SData.finterID.IsNullOrEmpty())
                {
                    throw new O3AppException("检验单内码为空", 400);
                }

                // Each item in the list gets Body2 and Body4 set below. An empty list skips the
                // loop and is returned empty.
                var entry = await _stkAppInspectRepository.InspectionItems(SData);

                for (int i = 0; i < entry.Count; i++)
                {
                    // Standard files are attached to each item as Body2 and test files as Body4.
                    // Both lists get a FileUrl column filled row by row.
                    var dt = context.Database.SqlQuery($@"   SELECT
                        T01.FDETAILID,--标准文件行内码
                        T01.FNAME,--文件名称
                        T01.FDESCRIPTION AS FNOTE,--文件备注
                        T01.FURL,--文件路径
                        T01.FFILENAME--存储文件名称
                        FROM T_BD_MCHECKTYPEFILE T01
                        LEFT JOIN T_BD_MATERIALCHECKITEM T02 ON T01.FINTERID=T02.FINTERID
                        WHERE T01.FINTERID='{SqlLiteral(entry[i].FINTERID)}'
                        ORDER BY T01.FENTRYID");

                    // The column is added before the loop because each row gets its URL inside it.
                    dt.Columns.Add("FileUrl", typeof(string));
                    // Each file row costs one lookup of its date folder. When the cached copy is
                    // absent, it also costs a configuration read, a parameter read and a download.
                    for (int j = 0; j < dt.Rows.Count; j++)
                    {
                        // FFILENAME is the stored name on disk and is used in the cache path, the
                        // server path and the URL. FNAME is the display name and is only passed
                        // through in the table.
                        string name = dt.Rows[j]["FFILENAME"].ToString();

                        // Each file's date folder is looked up by its detail id and is part of
                        // both the local cache path and the public URL.
                        string FDATEFILENAME = context.Database.SqlQueryString(@$"SELECT FDATEFILENAME FROM T_BD_MCHECKTYPEFILE 
                                                                         WHERE FDETAILID='{SqlLiteral(dt.Rows[j]["FDETAILID"].ToStringEx())}'");

                        var fileUrl = GetCompleteUrl() + $"/src/DownAssignDocument/StandardFile/{FDATEFILENAME}/{name}";

                        //本地服务器下载文件(用于app)
                        if (!File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "DownAssignDocument", "StandardFile", FDATEFILENAME, name)))
                        {
                            // The file-server address is read again for each missing file rather
                            // than once per call. A value found here applies to this download
                            // only.
                            string FS_ADRESSCONFIG = context.Database.SqlQueryString(@"SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");
                            if (FS_ADRESSCONFIG.IsNullOrEmpty())
                            {
                                // Without a FileServerUrl parameter the loopback address is used
                                // as the file server.
                                FS_ADRESSCONFIG = "http://127.0.0.1";
                            }
                            // JYDUpload is the base folder on the file server. Standard files sit
                            // under StandardFile/<date folder>/<stored name> beneath it.
                            string pathWeServer = context.PBValue(@"JYDUpload,C,;")["JYDUpload"].ToString();

                            // The source is the server folder JYDUpload/StandardFile/<date folder>
                            // and the target is the local cache folder for the same date folder.
                            // The stored name stays the same on both sides, so the cache path
                            // tested above matches the file once it is fetched.
                            var upLoadFile = new FileUpDownInfo()
                            {
                                SourceFileName = name,
                                SourceFilePath = System.IO.Path.Combine(pathWeServer, "StandardFile/" + FDATEFILENAME),
                                TargetFileName = name,
                                TargetFilePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "DownAssignDocument", "StandardFile", FDATEFILENAME),
                                ServerIP = FS_ADRESSCONFIG
                            };

                            // The download's outcome is not read here. The link below is set
                            // whether or not the file arrived.
                            FileHelper.WebDownLoadFile(upLoadFile);
                        }

                        // Every row gets a link, so the app receives URLs for files that were
                        // already cached and for files fetched during this call alike.
                        dt.Rows[j]["FileUrl"] = fileUrl;
                    }
                    // Body2 holds the standard-file rows of this item, each carrying its FileUrl.
                    entry[i].Body2 = dt;

                    // Test files come from T_BD_QM_CL_FILE, keyed by the item's FINTERID. FFILEURL
                    // is renamed FURL so this table has the same column names as the standard-file
                    // table.
                    DataTable dt1 = context.Database.SqlQuery($@"   SELECT
                        T01.FDETAILID,--标准文件行内码
                        T01.FNAME,--文件名称
                        T01.FNOTE,--文件备注
                        T01.FFILEURL AS FURL,--文件路径
                        T01.FFILENAME--存储文件名称
                        FROM T_BD_QM_CL_FILE T01
                        WHERE T01.FINTERID='{SqlLiteral(entry[i].FINTERID)}'
                        ORDER BY T01.FENTRYID");

                    dt1.Columns.Add("FileUrl", typeof(string));
                    for (int j = 0; j < dt1.Rows.Count; j++)
                    {
                        string name = dt1.Rows[j]["FFILENAME"].ToString();

                        // The date folder is looked up in T_BD_QM_CL_FILE, the table that
                        // UploadTestFile writes the FDATEFILENAME of each upload into.
                        string FDATEFILENAME = context.Database.SqlQueryString(@$"SELECT FDATEFILENAME FROM T_BD_QM_CL_FILE 
                                                                         WHERE FDETAILID='{SqlLiteral(dt1.Rows[j]["FDETAILID"].ToStringEx())}'");

                        // Test files follow the same cache-then-download pattern as standard
                        // files, under the TestFile folder instead.
                        string path = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "DownAssignDocument", "TestFile", FDATEFILENAME, name);

                        var fileUrl = GetCompleteUrl() + $"/src/DownAssignDocument/TestFile/{FDATEFILENAME}/{name}";

                        //本地服务器下载文件(用于app)
                        if (!File.Exists(path))
                        {
                            string FS_ADRESSCONFIG = context.Database.SqlQueryString(@"SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");
                            if (FS_ADRESSCONFIG.IsNullOrEmpty())
                            {
                                FS_ADRESSCONFIG = "http://127.0.0.1";
                            }
                            string pathWeServer = context.PBValue(@"JYDUpload,C,;")["JYDUpload"].ToString();

                            // The source is JYDUpload/TestFile/<date folder> on the server.
                            // UploadTestFile pushes uploads to the same layout, JYDUpload combined
                            // with TestFile and the date folder, so a file it sent can be fetched
                            // back here.
                            var upLoadFile = new FileUpDownInfo()
                            {
                                SourceFileName = name,
                                SourceFilePath = System.IO.Path.Combine(pathWeServer, "TestFile/" + FDATEFILENAME),
                                TargetFileName = name,
                                TargetFilePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "DownAssignDocument", "TestFile", FDATEFILENAME),
                                ServerIP = FS_ADRESSCONFIG
                            };

                            FileHelper.WebDownLoadFile(upLoadFile);
                        }

                        dt1.Rows[j]["FileUrl"] = fileUrl;
                    }
                    // Body4 holds the test-file rows, filled and linked the same way as Body2.
                    entry[i].Body4 = dt1;
                }

                // The list from the repository is returned with both file tables attached to each
                // item.
                return entry;
            }
        }

        /// <summary>
        /// APP检验单检验项目提交条码校验
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<bool> TestBarcode(TestBarcode SData)
        {
            // The context runs every query of the checks. This method reads only and writes
            // nothing to the database.
            using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // The order id and the barcode must both be present. orgID is not checked and goes
                // into the barcode queries as given.
                if (SData.FINTERID == null || SData.FBARCODE == null || SData.FINTERID.ToString() == "" || SData.FBARCODE.ToString() == "")
                {
                    throw new O3AppException("传参为空", 400);
                }

                // The QC order must exist. Its material, lot, source type and source detail drive
                // every later check.
                DataTable dt = context.Database.SqlQuery($"SELECT * FROM T_BD_QM_CL WHERE FINTERID='{SqlLiteral(SData.FINTERID)}'");
                // From here on only the first row of the order is read, for material, lot, source
                // type, source form and source details.
                if (dt.Rows.Count <= 0)
                {
                    throw new O3AppException("检验单未找到!", 400);
                }

                // The barcode must exist for the requesting organisation before any
                // source-specific check.
                DataTable SrcBarCode = context.Database.SqlQuery($"SELECT * FROM T_BD_BARCODERS WHERE FBARCODE='{SqlLiteral(SData.FBARCODE)}' AND FCOMPANYID='{SqlLiteral(SData.orgID)}'");
                // The lookup is scoped to orgID, so a barcode that exists only under another
                // organisation is reported as not existing.
                if (SrcBarCode.Rows.Count == 0)
                {
                    throw new O3AppException($"[{SData.FBARCODE}]不存在,请重新扫描", 400);
                }

                // Material, auxiliary property and lot must all match, compared as text. The check
                // runs only when the order has a material.
                if (dt.Rows[0]["FMATERIALID"].ToStringEx() != "" && SrcBarCode.Rows.Count > 0)
                {
                    // Example: an order for material M and lot L1 against a barcode with material
                    // M and lot L2 fails on the lot, even though the material matches.
                    if (dt.Rows[0]["FMATERIALID"].ToStringEx() != SrcBarCode.Rows[0]["FMATERIALID"].ToStringEx() ||
                        dt.Rows[0]["FAUXPROPID"].ToStringEx() != SrcBarCode.Rows[0]["FAUXPROPID"].ToStringEx() ||
                        dt.Rows[0]["FLOT"].ToStringEx() != SrcBarCode.Rows[0]["FLOT"].ToStringEx())
                    {
                        throw new O3AppException($"[{SData.FBARCODE}]物料与检验物料不匹配,请重新扫描", 400);
                    }
                }

                DataTable srcFfeedSn = new DataTable();

                //判断完成后，才加载正常条码信息
                string FFEEDSN = context.Database.SqlQueryString($"SELECT FFEEDSN FROM T_BD_MATERIAL WHERE FINTERID='{SqlLiteral(dt.Rows[0]["FMATERIALID"].ToStringEx())}'");
                // FLAUTYPE selects the rule. "1" requires a barcode tied to the purchase detail
                // with FSTOCKSTATUS "0", and "10" requires FSTOCKSTATUS "3". Any other value
                // passes once the common checks succeed.
                switch (dt.Rows[0]["FLAUTYPE"].ToStringEx())
                {
                    //采购
                    case "1":
                        // A purchase order needs the barcode in T_BD_BARCODERS1 under the order's
                        // purchase detail. The join to the main barcode row of the same
                        // organisation supplies the stock status tested next.
                        srcFfeedSn = context.Database.SqlQuery($@"SELECT T01.*,T02.FSTOCKSTATUS FROM T_BD_BARCODERS1 T01
                                                                LEFT JOIN T_BD_BARCODERS T02 ON T01.FBARCODE=T02.FBARCODE
                                                                WHERE T01.FBARCODE='{SqlLiteral(SData.FBARCODE)}' AND T01.FPURDETAILID='{SqlLiteral(dt.Rows[0]["FSRCDETAILID"].ToStringEx())}' AND T02.FCOMPANYID='{SqlLiteral(SData.orgID)}'");
                        if (srcFfeedSn.Rows.Count == 0)
                        {
                            throw new O3AppException($"该采购检验条码[{SData.FBARCODE}]未找到!", 400);
                        }
                        // Only the first matching row's status is tested.
                        if (srcFfeedSn.Rows[0]["FSTOCKSTATUS"].ToStringEx() != "0")
                        {
                            throw new O3AppException($"该采购检验条码[{SData.FBARCODE}]非未入库状态!", 400);
                        }
                        break;
                    //库存
                    case "2":
                    // Cases 2 and 3 share one path that depends on the form the order came from. A
                    // form other than the two listed passes with no further check.
                    case "3":
                        //根据请检类型判断
                        switch (dt.Rows[0]["FSRCFORMID"].ToStringEx())
                        {
                            //库存请检
                            case "QM_STKAPPInspect":
                                // With FFEEDSN set, the barcode must appear among the request
                                // barcode rows whose FBODYID equals the order's FSRCDETAILID.
                                // Without it, FSTOCKSTATUS must be "1".
                                if (FFEEDSN.ToBoolean())
                                {
                                    // FBODYID of a request barcode row is the FDETAILID of its
                                    // inspection entry, which SubmitSTKAPPInspect also writes into
                                    // the QC order's FSRCDETAILID. So this query finds the
                                    // barcodes that were submitted with that entry.
                                    srcFfeedSn = context.Database.SqlQuery($@"SELECT T01.*,T02.FSTOCKSTATUS FROM T_QM_STKAPPINSPECTENTRY1 T01
                                                                        LEFT JOIN T_BD_BARCODERS T02 ON T01.FBARCODE=T02.FBARCODE
                                                                        WHERE T01.FBODYID='{SqlLiteral(dt.Rows[0]["FSRCDETAILID"].ToStringEx())}' 
                                                                        AND T01.FBARCODE='{SqlLiteral(SData.FBARCODE)}'");
                                    if (srcFfeedSn.Rows.Count == 0)
                                    {
                                        throw new O3AppException($"该条码[{SData.FBARCODE}]非库存请检条码!", 400);
                                    }
                                }
                                else
                                {
                                    // Unlike the other status lookups in this method, this query
                                    // has no organisation filter.
                                    srcFfeedSn = context.Database.SqlQuery($@"SELECT FSTOCKSTATUS FROM T_BD_BARCODERS
                                                                        WHERE FBARCODE='{SqlLiteral(SData.FBARCODE)}'");
                                    if (srcFfeedSn.Rows[0]["FSTOCKSTATUS"].ToStringEx() != "1")
                                    {
                                        throw new O3AppException($"该条码[{SData.FBARCODE}]非已入库状态!", 400);
                                    }
                                }
                                break;
                            //销售退库退料请检
                            case "STK_OutStockApply":
                                // This repeats the common barcode lookup from above to read
                                // FSTOCKSTATUS, which must be 1 for this source form.
                                srcFfeedSn = context.Database.SqlQuery($@"SELECT * FROM T_BD_BARCODERS 
                                                                WHERE FBARCODE='{SqlLiteral(SData.FBARCODE)}' AND FCOMPANYID='{SqlLiteral(SData.orgID)}'");
                                if (srcFfeedSn.Rows.Count == 0)
                                {
                                    throw new O3AppException($"该条码[{SData.FBARCODE}]未找到!", 400);
                                }
                                if (srcFfeedSn.Rows[0]["FSTOCKSTATUS"].ToStringEx() != "1")
                                {
                                    throw new O3AppException($"该条码[{SData.FBARCODE}]非已入库状态!", 400);
                                }
                                break;
                        }
                        break;
                    //生产入库检
                    case "4":
                        // Production orders look up request rows by FSTKINSPECTDETAILID instead of
                        // FSRCDETAILID.
                        if (FFEEDSN.ToBoolean())
                        {
                            // This is the same request-row lookup as in the stock branch, keyed by
                            // FSTKINSPECTDETAILID. SubmitSTKAPPInspect fills that column with the
                            // same entry detail id as FSRCDETAILID.
                            srcFfeedSn = context.Database.SqlQuery($@"SELECT T01.*,T02.FSTOCKSTATUS FROM T_QM_STKAPPINSPECTENTRY1 T01
                                                                        LEFT JOIN T_BD_BARCODERS T02 ON T01.FBARCODE=T02.FBARCODE
                                                                        WHERE T01.FBODYID='{SqlLiteral(dt.Rows[0]["FSTKINSPECTDETAILID"].ToStringEx())}' 
                                                                        AND T01.FBARCODE='{SqlLiteral(SData.FBARCODE)}'");
                            if (srcFfeedSn.Rows.Count == 0)
                            {
                                throw new O3AppException($"该条码[{SData.FBARCODE}]非请检条码!", 400);
                            }
                        }
                        else
                        {
                            srcFfeedSn = context.Database.SqlQuery($@"SELECT * FROM T_BD_BARCODERS 
                                                                WHERE FBARCODE='{SqlLiteral(SData.FBARCODE)}' AND FCOMPANYID='{SqlLiteral(SData.orgID)}'");
                            if (srcFfeedSn.Rows.Count == 0)
                            {
                                throw new O3AppException($"该条码[{SData.FBARCODE}]未找到!", 400);
                            }
                            if (srcFfeedSn.Rows[0]["FSTOCKSTATUS"].ToStringEx() != "1")
                            {
                                throw new O3AppException($"该条码[{SData.FBARCODE}]非已入库状态!", 400);
                            }
                        }
                        break;

                    case "10":
                        srcFfeedSn = context.Database.SqlQuery($@"SELECT * FROM T_BD_BARCODERS 
                                                                WHERE FBARCODE='{SqlLiteral(SData.FBARCODE)}' AND FCOMPANYID='{SqlLiteral(SData.orgID)}'");
                        if (srcFfeedSn.Rows.Count == 0)
                        {
                            throw new O3AppException($"该条码[{SData.FBARCODE}]未找到!", 400);
                        }
                        if (srcFfeedSn.Rows[0]["FSTOCKSTATUS"].ToStringEx() != "3")
                        {
                            throw new O3AppException($"该条码[{SData.FBARCODE}]非销售出库库状态!", 400);
                        }
                        break;
                }
            }

            // Only true is returned. Every failed check throws O3AppException with status 400
            // instead.
            return true;
        }

        /// <summary>
        /// 检验项目提交检验单
        /// </summary>
        /// <param name="SData">请求参数基类</param>
        /// <returns></returns>
        public async Task<string> InspectionItemsSubmit(InspectionItemsSubmit SData)
        {
            // repair must be a List<Dictionary<string, object>> at runtime, since a direct cast is
            // used. An empty list is rejected before reaching the repository.
            if (((List<Dictionary<string, object>>)SData.repair).Count == 0)
            {
                // The cast runs before Count. A null repair throws from the Count access, and a
                // value of another runtime type throws InvalidCastException, both before the
                // repository is reached.
                throw new O3AppException("提交检验单项目明细为空", 400);
            }
            // The repository returns the reply text, which this method passes back.
            return await _stkAppInspectRepository.InspectionItemsSubmit(SData);
        }

        /// <summary>
        /// 入库请检APP-提交
        /// </summary>
        /// <param name="request">请求参数</param>
        /// <returns>成功返回“提交成功”，失败抛出详细原因</returns>
        public async Task<string> SubmitSTKAPPInspect(StkAppInspectSubmitRequest request)
        {
            // All inserts and updates are collected in sqlList and sent in one transaction at the
            // end. A throw anywhere before that leaves no row written by this list. The SELECTs
            // along the way run at once, outside that transaction.
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                //检验扫描的条码信息
                var BarcodeList = request.BarcodeList;
                // Every scanned barcode is checked before anything is built. It must resolve to
                // exactly one record for the organisation and must not be deleted. For FBARTYPE
                // below 3, it must not be boxed and must have FSTOCKSTATUS 1, unless Reason is 6.
                foreach (var s in BarcodeList)
                {
                    // The lookup is per barcode and per organisation. A failure on any barcode
                    // stops the call before a bill number is taken or any statement is built.
                    var barInfo = await _barcodeRepository.GetBarcodeCheckInfo(s.FBARCODE, request.OrgId);
                    // These messages carry no status code argument, unlike the 400s in the other
                    // methods.
                    if (barInfo.Count == 0) throw new O3AppException($"条码【{s.FBARCODE}】信息未找到!");
                    if (barInfo.Count > 1) throw new O3AppException($"条码【{s.FBARCODE}】信息存在多条记录!");
                    var binInfo = barInfo.FirstOrDefault();
                    if (binInfo.FDELETED) throw new O3AppException($"条码【{s.FBARCODE}】已禁用!");
                    // Barcodes of type Box or above skip the boxed and stock-status checks. Only
                    // the single-record and not-deleted tests apply to them.
                    if (binInfo.FBARTYPE < (int)BarcodeType.Box)
                    {
                        if (binInfo.FINBOX) throw new O3AppException($"条码【{s.FBARCODE}】不符规则，原因:已入箱!");
                        // With Reason 6 a barcode that is not boxed may be in any stock status.
                        if (binInfo.FSTOCKSTATUS != (int)StockStatus.IN && request.Reason.ToInt() != 6)
                            throw new O3AppException($"条码【{s.FBARCODE}】不符规则，原因: 未处于入库状态!");
                    }
                }

                //聚合分录，子集能入库的归成一条
                var groupEntry = BarcodeList
                    .GroupBy(p => new
                    {
                        p.FID,
                        p.FMATERIALID,
                        p.FITEMNAME,
                        p.FKFDATE,
                        p.FSTOCKID,
                        p.FSTOCKLOCID,
                        p.FUNITID,
                        p.FBASEUNITID,
                        p.FLOT,
                        p.FAUXPROPID,
                        p.FAUXPROPNAME,
                        p.FSTOCKSTATUSID,
                        p.FUSEFULDATE,
                        p.FOWNERID,
                        p.FKEEPERID,
                        p.FSECUNITID
                    }).Select(p =>
                        new BarCodeMsg()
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
                            FSECUNITID = p.Key.FSECUNITID
                        })
                    .ToList();

                // One timestamp serves the header FDATE and every C_YMD written through now, so
                // all rows of one submission carry the same creation date.
                var now = DateTime.Now;
                // createId is the inspection header key. It is reused as the entries' FINTERID, as
                // the QC order's FSRCID and FSTKINSPECTID, and as the stock-convert header's
                // FSRCID, which ties all four together.
                string createId = Guid.NewGuid().ToString();
                // The bill number is taken from the repository while the batch is still being
                // built. It is fixed before the per-entry inventory checks, which can still abort
                // the call.
                var code = await _stkAppInspectRepository.CreateBillNo(now, "QM_STKAPPInspect",
                    "T_QM_STKAPPINSPECT");
                // sqlList is filled in this order: inspection header, convert header, an optional
                // sync task, then the rows of each entry, then the inventory statements, then the
                // request barcode rows.
                var sqlList = new List<string>();
                // The header's FBILLTYPEID comes from the default selection-bill row mapping
                // STK_OutStockApply to QM_STKAPPInspect. When no such row exists, the fixed id
                // below is used.
                var convertOrg = context.Database.SqlQueryString(
                    @"SELECT FDESTID FROM T_BOS_SELBILLENTRY T01
                                                        LEFT JOIN T_BOS_SELBILL T02 ON T01.FINTERID=T02.FINTERID
                                                        WHERE T02.FDESTTRANTYPE='QM_STKAPPInspect' AND T02.FSOURCETRANTYPE='STK_OutStockApply' AND T01.FDEFAULT=1");
                // The fallback id is used unchanged whenever the selection-bill query returns
                // nothing.
                if (convertOrg.IsNullOrEmpty())
                    convertOrg = "005056945db1ae8311e3ba1347429bab";
                // FSTATUS is written as 40. C_YMD and FCHECKDATE both come from the database's
                // GETDATE(), not from now, while FDATE takes the now passed in below.
                var sql =
                    @" INSERT INTO T_QM_STKAPPINSPECT (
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
                                        '{0}',
                                        '{1}',
                                        '{2}',
                                        '{3}',
                                        40,
                                        GETDATE(),
                                        '{4}',
                                        GETDATE(),
                                        '{5}',
                                        '{6}',
                                        {7},
                                        '{8}',
                                        '{9}',
                                        '{10}');";

                // DateTime arguments are turned into text by string.Format with the current
                // culture, and the database parses that text. FREASON is the only unquoted
                // placeholder here, so it must stay numeric.
                sqlList.Add(string.Format(sql,
                    /*UID*/ Guid.NewGuid().ToString(),
                    /*FID*/ createId,
                    /*FBILLNO*/ code,
                    /*FDATE*/ now,
                    /*C_USER*/ LoginInfo.UserID,
                    /*FCHECKERID*/ LoginInfo.UserID,
                    /*FDEPTID */ SqlLiteral(request.DepId),
                    /*FREASON */ request.Reason.ToInt(),
                    /*FCOMPANYID*/ SqlLiteral(request.OrgId),
                    /*FSTOCKORGID*/ SqlLiteral(request.OrgId),
                    /*FBILLTYPEID*/ SqlLiteral(convertOrg)));

                // The stock-convert header is created alongside the inspection, and its FSRCID
                // points back to createId.
                string stockConvertId = Guid.NewGuid().ToString();
                // The convert bill draws its number from its own series, using the same now as the
                // inspection header.
                var stockConvertCode =
                    await _stkAppInspectRepository.CreateBillNo(now, "STK_StockConvert", "T_STK_STOCKCONVERT");
                // FBIZTYPE 0 and FSTATUS 40 are literals, and FCHECKDATE and C_YMD use GETDATE().
                // Thirteen placeholders, {0} to {12}, fill the remaining columns in the listed
                // order, and all of them are quoted.
                var sql1 =
                    @" INSERT INTO T_STK_STOCKCONVERT (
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
                                                '{0}',
                                                '{1}',
                                                '{2}',
                                                '{3}',
                                                '{4}',
                                                '{5}',
                                                '{6}',
                                                '{7}',
                                                0,           
                                                '{8}',
                                                40,
                                                '{9}',
                                                GETDATE(),
                                                '{10}',
                                                '{11}',
                                                GETDATE(),
                                                '{12}'); ";

                // The convert date is today's date without a time, while the inspection header
                // uses the full now value.
                sqlList.Add(string.Format(sql1,
                    /*UID*/ Guid.NewGuid().ToString(),
                    /*FID*/ stockConvertId,
                    /*FBILLNO*/ stockConvertCode,
                    /*FDATE*/ DateTime.Today.Date,
                    /*FSTOCKORGID*/ SqlLiteral(request.OrgId),
                    /*FOWNERTYPEID*/ "ORG_Organizations",
                    /*FOWNERID*/ SqlLiteral(request.OrgId),
                    /*FBILLTYPEID*/ "KCZTZH01_SYS",
                    /*FDEPTID*/ SqlLiteral(request.DepId),
                    /*FCHECKERID*/ LoginInfo.UserID,
                    /*FSRCID*/ createId,
                    /*C_USER*/ LoginInfo.UserID,
                    /*FCOMPANYID*/ SqlLiteral(request.OrgId)
                ));

                // For reason 6 no sync task statement is added to the batch. Every other reason
                // adds the statement CheckBill.GetSynTask returns.
                if (request.Reason.ToInt() != 6)
                {
                    // The statement comes only from CheckBill.GetSynTask's return value. It is
                    // placed in the same batch, so it commits or fails together with the inserts.
                    sqlList.Add(CheckBill.GetSynTask("QM_STKAPPInspect", code, createId));
                }

                // dno is the inspection entry number. The post-increment inside string.Format
                // means that after each entry insert, dno is one higher than that entry's
                // FENTRYID. That is why the QC order below writes dno - 1.
                int dno = 1;
                // Each group is one inspection entry. Barcodes sharing all sixteen key fields are
                // merged, and FQTY, FBASEQTY and FSECUNITQTY are summed. Three barcodes of 10, 10
                // and 5 with equal keys become one entry of 25. Key fields not written to the
                // entry, such as FITEMNAME or FOWNERID, still split groups.
                foreach (var entry in groupEntry)
                {
                    // materialDetailId is the FDETAILID of the entry. It becomes the FBODYID of
                    // its barcodes and also the FSRCDETAILID and FSTKINSPECTDETAILID of its QC
                    // order.
                    string materialDetailId = Guid.NewGuid().ToString();

                    //物料
                    var scriptItem =
                        @" INSERT INTO T_QM_STKAPPINSPECTENTRY (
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
                    // Optional date columns are appended to the column list here, and their values
                    // are appended after string.Format below. Both places must add FKFDATE before
                    // FUSEFULDATE, or the values land in the wrong columns.
                    if (!entry.FKFDATE.IsNullOrEmpty())
                    {
                        scriptItem += ",FKFDATE";
                    }

                    if (!entry.FUSEFULDATE.IsNullOrEmpty())
                    {
                        scriptItem += ",FUSEFULDATE";
                    }

                    // The VALUES list is left open without a closing parenthesis so the optional
                    // date values and the final ")" can be added after formatting.
                    scriptItem +=
                        ") VALUES (\r\n                                        '{0}',\r\n                                        '{1}',\r\n                                        '{2}',\r\n                                        '{3}',\r\n                                        '{4}',\r\n                                        {5},\r\n                                        {6},\r\n                                        '{7}',\r\n                                        '{8}',\r\n                                        '{9}',\r\n                                        '{10}',\r\n                                        '{11}',\r\n                                        '{12}',\r\n                                        '{13}',\r\n                                        '{14}',\r\n                                        '{15}'";
                    // All placeholders except {5} and {6} are quoted. FBASEUNITQTY and FQTY are
                    // written bare as decimals, and C_YMD receives now.ToShortDateString(), the
                    // short date in the current culture.
                    string script1 = string.Format(scriptItem,
                        /*UID*/ Guid.NewGuid().ToString(),
                        /*FENTRYID*/ dno++,
                        /*FDETAILID*/ materialDetailId,
                        /*FINTERID*/ createId,
                        /*FMATERIALID*/ SqlLiteral(entry.FMATERIALID),
                        /*FBASEQTY*/ entry.FBASEQTY.ToDecimal(),
                        /*FQTY*/ entry.FQTY.ToDecimal(),
                        /*FSTOCKID*/ SqlLiteral(entry.FSTOCKID),
                        /*FSTOCKLOCID*/ SqlLiteral(entry.FSTOCKLOCID),
                        /*FLOT*/ SqlLiteral(entry.FLOT),
                        /*FUNITID*/ SqlLiteral(entry.FUNITID),
                        /*FBASEUNITID*/ SqlLiteral(entry.FBASEUNITID),
                        /*FAUXPROPID*/ SqlLiteral(entry.FAUXPROPID),
                        /*FSTOCKSTATUSID*/ SqlLiteral(entry.FSTOCKSTATUSID),
                        /*C_YMD*/ now.ToShortDateString(),
                        /*FCHECKERID*/ LoginInfo.UserID);
                    if (!entry.FKFDATE.IsNullOrEmpty())
                    {
                        // The date text comes from interpolating the result of ToDateTime, which
                        // formats it with the current culture.
                        script1 += $", '{entry.FKFDATE.ToDateTime()}'";
                    }

                    if (!entry.FUSEFULDATE.IsNullOrEmpty())
                    {
                        script1 += $", '{entry.FUSEFULDATE.ToDateTime()}'";
                    }

                    // This closes the VALUES list that was left open above, after whichever
                    // optional dates were added.
                    script1 += ")";
                    sqlList.Add(script1);

                    //该分录对应的条码，标记其所属分录行
                    var entryBarcodes = BarcodeList.Where(o =>
                        o.FID == entry.FID && o.FMATERIALID == entry.FMATERIALID && o.FITEMNAME == entry.FITEMNAME &&
                        o.FUNITID == entry.FUNITID && o.FBASEUNITID == entry.FBASEUNITID && o.FLOT == entry.FLOT &&
                        o.FAUXPROPID == entry.FAUXPROPID && o.FAUXPROPNAME == entry.FAUXPROPNAME &&
                        o.FKFDATE == entry.FKFDATE && o.FSTOCKID == entry.FSTOCKID &&
                        o.FSTOCKLOCID == entry.FSTOCKLOCID && o.FSTOCKSTATUSID == entry.FSTOCKSTATUSID &&
                        o.FUSEFULDATE == entry.FUSEFULDATE && o.FOWNERID == entry.FOWNERID &&
                        o.FKEEPERID == entry.FKEEPERID && o.FSECUNITID == entry.FSECUNITID);
                    // FBODYID is written onto the request's own barcode objects. The QC barcode
                    // loop and the final T_QM_STKAPPINSPECTENTRY1 inserts read it later, so this
                    // assignment must stay ahead of both.
                    entryBarcodes.ForEach(o => o.FBODYID = materialDetailId);

                    //校验原库存
                    var warnStr = "";
                    // The inventory check builds one SELECT per entry. Each key field either adds
                    // an equality condition or an empty-or-null condition, narrowing the query to
                    // rows with the entry's stock, material, lot, property, location, dates,
                    // status and second unit.
                    var selectScript =
                        @"SELECT
                                    T01.FINTERID,
                                    T01.FBASEUNITQTY,T01.FSECUNITQTY,
                                    T02.FNAME AS FSTOCKNAME,
                                    T03.FNUMBER AS FSTOCKLOCNUMBER,
                                    T04.FNAME AS FBASEUNITNAME
                                    FROM T_STK_INVENTORY T01
                                    LEFT JOIN T_BD_STOCK T02 ON T02.FINTERID=T01.FSTOCKID
                                    LEFT JOIN T_BAS_FLEXVALUESDETAIL T03 ON T03.FINTERID=T01.FSTOCKLOCID
                                    LEFT JOIN T_BD_UNIT T04 ON T04.FINTERID=T01.FBASEUNITID
                                    WHERE T01.FCOMPANYID = '" + SqlLiteral(request.OrgId) +
                        "' ";
                    // A stock id of "0" counts as no stock, the same as empty, and then sets a
                    // warning instead of adding a condition.
                    if (!entry.FSTOCKID.IsNullOrEmpty() && entry.FSTOCKID.ToStringEx() != "0")
                    {
                        selectScript += " \nAND FSTOCKID='" + SqlLiteral(entry.FSTOCKID.ToStringEx()) + "'";
                    }
                    else
                    {
                        // The three missing-field checks assign warnStr rather than add to it.
                        // When several fields are missing, only the last message set survives, and
                        // the inventory result is then appended after it.
                        warnStr = "物料行【" + entry.FITEMNAME + "】仓库为空，请检查！";
                    }

                    if (!entry.FMATERIALID.IsNullOrEmpty())
                    {
                        selectScript += " \nAND FMATERIALID='" + SqlLiteral(entry.FMATERIALID) + "'";
                    }
                    else
                    {
                        warnStr = "物料行【" + entry.FITEMNAME + "】物料为空，请检查！";
                    }

                    if (!entry.FLOT.IsNullOrEmpty())
                    {
                        selectScript += " \nAND FLOT='" + SqlLiteral(entry.FLOT) + "'";
                    }
                    else
                    {
                        // An empty lot matches inventory rows whose lot is '' or NULL. Auxiliary
                        // property, stock location (where '0' also counts as empty), production
                        // date, expiry date and second unit follow the same rule below.
                        selectScript += " \nAND (FLOT='' OR FLOT IS NULL)";
                    }

                    if (!entry.FAUXPROPID.IsNullOrEmpty())
                    {
                        selectScript += " \nAND FAUXPROPID='" + SqlLiteral(entry.FAUXPROPID) + "'";
                    }
                    else
                    {
                        selectScript += " \nAND (FAUXPROPID='' OR FAUXPROPID IS NULL)";
                    }

                    if (!entry.FSTOCKLOCID.IsNullOrEmpty() && entry.FSTOCKLOCID != "0")
                    {
                        selectScript += " \nAND FSTOCKLOCID='" + SqlLiteral(entry.FSTOCKLOCID) + "'";
                    }
                    else
                    {
                        selectScript += " \nAND (FSTOCKLOCID='' OR FSTOCKLOCID IS NULL OR FSTOCKLOCID='0')";
                    }

                    if (!entry.FKFDATE.IsNullOrEmpty())
                    {
                        // The production date is written as formatted DateTime text, while the
                        // expiry date below is passed as the entry's raw text.
                        selectScript += $" \nAND FKFDATE='{entry.FKFDATE.ToDateTime()}'";
                    }
                    else
                    {
                        selectScript += " \nAND (FKFDATE='' OR FKFDATE IS NULL)";
                    }

                    if (!entry.FSTOCKSTATUSID.IsNullOrEmpty())
                    {
                        selectScript += " \nAND FSTOCKSTATUSID='" + SqlLiteral(entry.FSTOCKSTATUSID) + "'";
                    }
                    else
                    {
                        warnStr = "物料行【" + entry.FITEMNAME + "】库存状态为空，请检查！";
                    }

                    if (!entry.FUSEFULDATE.IsNullOrEmpty())
                    {
                        selectScript += " \nAND FUSEFULDATE='" + SqlLiteral(entry.FUSEFULDATE) + "'";
                    }
                    else
                    {
                        selectScript += " \nAND (FUSEFULDATE='' OR FUSEFULDATE IS NULL)";
                    }

                    if (!entry.FSECUNITID.IsNullOrEmpty())
                    {
                        selectScript += " \nAND FSECUNITID= '" + SqlLiteral(entry.FSECUNITID) + "'";
                    }
                    else
                    {
                        selectScript += " \nAND (FSECUNITID='' OR FSECUNITID IS NULL)";
                    }

                    // Only the first matching inventory row is compared. With an applied base
                    // quantity of 30 and a stock of 25, the message reads 30-25=5 followed by the
                    // base unit name.
                    DataTable dt = context.Database.SqlQuery(selectScript);
                    // Example: a stock of 25 against an applied 30 produces the shortage message.
                    // A stock of 30 against 30 passes, because only a stock smaller than the
                    // applied base quantity fails.
                    if (dt.IsNullOrEmpty() || dt.Rows.Count == 0)
                    {
                        warnStr += "库存中不存在【" + entry.FITEMNAME + "】对应属性的物料，请检查！";
                    }
                    else if (dt.Rows[0]["FBASEUNITQTY"].ToDecimal() < entry.FBASEQTY.ToDecimal())
                    {
                        warnStr += "库存中【" + entry.FITEMNAME + "】对应属性的物料库存量不足，\n" +
                                   $"申请基本量{entry.FBASEQTY.ToDecimal()}-" +
                                   $"库存基本量{dt.Rows[0]["FBASEUNITQTY"].ToDecimal()}=" +
                                   $"{entry.FBASEQTY.ToDecimal() - dt.Rows[0]["FBASEUNITQTY"].ToDecimal()}" +
                                   $"{dt.Rows[0]["FBASEUNITNAME"].ToStringEx()}，\n" + "请检查！";
                    }

                    if (!warnStr.IsNullOrEmpty())
                    {
                        // Any warning aborts the whole submission before ExecuteTransactionAsync,
                        // even if earlier entries passed.
                        throw new Exception(warnStr);
                    }

                    // This pair of numbers is taken after dno has already been incremented. The
                    // first entry (FENTRYID 1, dno now 2) gives stock-convert entry numbers 3 and
                    // 4, and the second gives 5 and 6.
                    int detNo1 = dno * 2 - 1;
                    // detNo1 and detNo2 are the FENTRYID values of the type 1 and type 2 convert
                    // rows of this entry.
                    int detNo2 = detNo1 + 1;
                    // These two detail ids become the FBODYID of the barcode rows written under
                    // each convert row.
                    string convertDetailId1 = Guid.NewGuid().ToString();
                    string convertDetailId2 = Guid.NewGuid().ToString();


                    // Each entry writes a pair of convert rows with the same quantities. The first
                    // (FCONVERTTYPE 1) keeps the entry's current FSTOCKSTATUSID, and the second
                    // (FCONVERTTYPE 2) carries KCZT03_SYS.
                    var scriptItem1 =
                        @" INSERT INTO T_STK_STOCKCONVERTENTRY (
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
                        scriptItem1 += ",FKFDATE";
                    }

                    if (!entry.FUSEFULDATE.IsNullOrEmpty())
                    {
                        scriptItem1 += ",FUSEFULDATE";
                    }

                    scriptItem1 +=
                        ") VALUES (\r\n                                        '{0}',\r\n                                        '{1}',\r\n                                        '{2}',\r\n                                        '{3}',\r\n                                        1,\r\n                                        '{4}',\r\n                                        {5},\r\n                                        '{6}',\r\n                                        '{7}',\r\n                                        '{8}',\r\n                                        '{9}',\r\n                                        '{10}',\r\n                                        '{11}',\r\n                                        '{12}',\r\n                                        '{13}',\r\n                                        {14},\r\n                                        '{15}',\r\n                                        '{16}',\r\n                                        '{17}',\r\n                                        GETDATE(),\r\n                                        '{18}'";
                    // Placeholders {0} to {18} fill the columns in order, with FCONVERTTYPE 1 and
                    // C_YMD GETDATE() as literals. FCONVERTQTY {5} and FBASEQTY {14} are bare
                    // numbers, and the last placeholder is the user id for C_USER.
                    string convinScript1 = string.Format(scriptItem1,
                        /*UID*/ Guid.NewGuid().ToString(),
                        /*FENTRYID*/ detNo1,
                        /*FDETAILID*/ convertDetailId1,
                        /*FINTERID*/ stockConvertId,
                        /*FMATERIALID*/ SqlLiteral(entry.FMATERIALID),
                        /*FQTY*/ entry.FQTY.ToDecimal(),
                        /*FSTOCKID*/ SqlLiteral(entry.FSTOCKID),
                        /*FSTOCKSTATUSID*/ SqlLiteral(entry.FSTOCKSTATUSID),
                        /*FKEEPERTYPEID*/ "ORG_Organizations",
                        /*FKEEPERID*/ SqlLiteral(request.OrgId),
                        /*FOWNERTYPEID*/ "ORG_Organizations",
                        /*FOWNERID*/ SqlLiteral(request.OrgId),
                        /*FUNITID*/ SqlLiteral(entry.FUNITID),
                        /*FBASEUNITID*/ SqlLiteral(entry.FBASEUNITID),
                        /*FBASEQTY*/ entry.FBASEQTY.ToDecimal(),
                        /*FAUXPROPID*/ SqlLiteral(entry.FAUXPROPID),
                        /*FSTOCKLOCID*/ SqlLiteral(entry.FSTOCKLOCID),
                        /*FLOT*/ SqlLiteral(entry.FLOT),
                        /*FCHECKERID*/ LoginInfo.UserID);
                    if (!entry.FKFDATE.IsNullOrEmpty())
                    {
                        convinScript1 += $", '{entry.FKFDATE.ToDateTime()}'";
                    }

                    if (!entry.FUSEFULDATE.IsNullOrEmpty())
                    {
                        convinScript1 += $", '{entry.FUSEFULDATE.ToDateTime()}'";
                    }

                    convinScript1 += ")";
                    sqlList.Add(convinScript1);
                    //入库物料的条码信息
                    int FENTRYID1 = 1;
                    // Every barcode of the entry is written once under each convert row of the
                    // pair, using convertDetailId1 here and convertDetailId2 below. FENTRYID
                    // restarts at 1 under each convert row.
                    foreach (var p in entryBarcodes)
                    {
                        // Under convert row 1 there is one row per barcode of the entry. It
                        // carries the barcode's own quantities, stock, lot and keeper and owner,
                        // with the convert header as FINTERID.
                        var script = @" INSERT INTO T_STK_STOCKCONVERTENTRY1(
                                                   UID,
                                                   FENTRYID,
                                                   FDETAILID,
                                                   FBODYID,
                                                   FINTERID,
                                                   FBARCODE,
                                                   FMATERIALID,
                                                   FSTOCKID,
                                                   FSTOCKLOCID,
                                                   FBASEUNITQTY,
                                                   FQTY,
                                                   FLOT,
                                                   FUNITID,
                                                   FBASEUNITID,
                                                   FAUXPROPID,
                                                   FKEEPERID,
                                                   FKEEPERTYPEID,
                                                   FOWNERID,
                                                   FOWNERTYPEID,
                                                   FSECUNITID,
                                                   FSECUNITQTY,
                                                   C_YMD,
                                                   C_USER";
                        // Barcodes in one entry share FKFDATE and FUSEFULDATE through the grouping
                        // key, so these tests give the same optional columns as the entry rows.
                        if (!p.FKFDATE.IsNullOrEmpty())
                        {
                            script += ",FKFDATE";
                        }

                        if (!p.FUSEFULDATE.IsNullOrEmpty())
                        {
                            script += ",FUSEFULDATE";
                        }

                        // Twenty-three placeholders, {0} to {22}, are all quoted, including the
                        // quantities {9}, {10} and {20}. Those numbers reach the database as text.
                        script +=
                            ") VALUES (\r\n                                                   '{0}',\r\n                                                   '{1}',\r\n                                                   '{2}',\r\n                                                   '{3}',\r\n                                                   '{4}',\r\n                                                   '{5}',\r\n                                                   '{6}',\r\n                                                   '{7}',\r\n                                                   '{8}',\r\n                                                   '{9}',\r\n                                                   '{10}',\r\n                                                   '{11}',\r\n                                                   '{12}',\r\n                                                   '{13}',\r\n                                                   '{14}',\r\n                                                   '{15}',\r\n                                                   '{16}',\r\n                                                   '{17}',\r\n                                                   '{18}',\r\n                                                   '{19}',\r\n                                                   '{20}',\r\n                                                   '{21}',\r\n                                                   '{22}'";
                        // Keeper and owner type ids come from the barcode itself here, while the
                        // convert entry rows use the fixed "ORG_Organizations".
                        string scri = string.Format(script, Guid.NewGuid().ToString(), FENTRYID1++,
                            Guid.NewGuid().ToString(), convertDetailId1, stockConvertId, SqlLiteral(p.FBARCODE), SqlLiteral(p.FMATERIALID),
                            SqlLiteral(p.FSTOCKID), SqlLiteral(p.FSTOCKLOCID), p.FBASEQTY, p.FQTY, SqlLiteral(p.FLOT), SqlLiteral(p.FUNITID), SqlLiteral(p.FBASEUNITID),
                            SqlLiteral(p.FAUXPROPID), SqlLiteral(p.FKEEPERID), SqlLiteral(p.FKEEPERTYPEID), SqlLiteral(p.FOWNERID), SqlLiteral(p.FOWNERTYPEID), SqlLiteral(p.FSECUNITID),
                            p.FSECUNITQTY,
                            /*C_YMD*/
                            now.ToShortDateString(),
                            /*C_USER*/
                            LoginInfo.UserID);
                        if (!p.FKFDATE.IsNullOrEmpty())
                        {
                            scri += $", '{p.FKFDATE.ToDateTime()}'";
                        }

                        if (!p.FUSEFULDATE.IsNullOrEmpty())
                        {
                            scri += $", '{p.FUSEFULDATE.ToDateTime()}'";
                        }

                        scri += ")";
                        sqlList.Add(scri);
                    }

                    // The second convert row repeats the first with FCONVERTTYPE 2, its own
                    // FENTRYID and detail id, and the fixed stock status in place of the entry's.
                    var scriptItem2 =
                        @" INSERT INTO T_STK_STOCKCONVERTENTRY (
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
                        scriptItem2 += ",FKFDATE";
                    }

                    if (!entry.FUSEFULDATE.IsNullOrEmpty())
                    {
                        scriptItem2 += ",FUSEFULDATE";
                    }

                    scriptItem2 +=
                        ") VALUES (\r\n                                        '{0}',\r\n                                        '{1}',\r\n                                        '{2}',\r\n                                        '{3}',\r\n                                        2,\r\n                                        '{4}',\r\n                                        {5},\r\n                                        '{6}',\r\n                                        '{7}',\r\n                                        '{8}',\r\n                                        '{9}',\r\n                                        '{10}',\r\n                                        '{11}',\r\n                                        '{12}',\r\n                                        '{13}',\r\n                                        {14},\r\n                                        '{15}',\r\n                                        '{16}',\r\n                                        '{17}',\r\n                                        GETDATE(),\r\n                                        '{18}'";
                    string convinScript2 = string.Format(scriptItem2,
                        /*UID*/ Guid.NewGuid().ToString(),
                        /*FENTRYID*/ detNo2,
                        /*FDETAILID*/ convertDetailId2,
                        /*FINTERID*/ stockConvertId,
                        /*FMATERIALID*/ SqlLiteral(entry.FMATERIALID),
                        /*FQTY*/ entry.FQTY.ToDecimal(),
                        /*FSTOCKID*/ SqlLiteral(entry.FSTOCKID),
                        /*FSTOCKSTATUSID*/ "KCZT03_SYS",
                        /*FKEEPERTYPEID*/ "ORG_Organizations",
                        /*FKEEPERID*/ SqlLiteral(request.OrgId),
                        /*FOWNERTYPEID*/ "ORG_Organizations",
                        /*FOWNERID*/ SqlLiteral(request.OrgId),
                        /*FUNITID*/ SqlLiteral(entry.FUNITID),
                        /*FBASEUNITID*/ SqlLiteral(entry.FBASEUNITID),
                        /*FBASEQTY*/ entry.FBASEQTY.ToDecimal(),
                        /*FAUXPROPID*/ SqlLiteral(entry.FAUXPROPID),
                        /*FSTOCKLOCID*/ SqlLiteral(entry.FSTOCKLOCID),
                        /*LOT*/ SqlLiteral(entry.FLOT),
                        /*FCHECKERID*/ LoginInfo.UserID);
                    if (!entry.FKFDATE.IsNullOrEmpty())
                    {
                        convinScript2 += $", '{entry.FKFDATE.ToDateTime()}'";
                    }

                    if (!entry.FUSEFULDATE.IsNullOrEmpty())
                    {
                        convinScript2 += $", '{entry.FUSEFULDATE.ToDateTime()}'";
                    }

                    convinScript2 += ")";
                    sqlList.Add(convinScript2);

                    //转出物料的条码信息
                    int FENTRYID2 = 1;
                    // The same barcodes are written again, now under convert row 2 and its detail
                    // id, with FENTRYID restarting at 1.
                    foreach (var p in entryBarcodes)
                    {
                        var script = @" INSERT INTO T_STK_STOCKCONVERTENTRY1(
                                                   UID,
                                                   FENTRYID,
                                                   FDETAILID,
                                                   FBODYID,
                                                   FINTERID,
                                                   FBARCODE,
                                                   FMATERIALID,
                                                   FSTOCKID,
                                                   FSTOCKLOCID,
                                                   FBASEUNITQTY,
                                                   FQTY,
                                                   FLOT,
                                                   FUNITID,
                                                   FBASEUNITID,
                                                   FAUXPROPID,
                                                   FKEEPERID,
                                                   FKEEPERTYPEID,
                                                   FOWNERID,
                                                   FOWNERTYPEID,
                                                   FSECUNITID,
                                                   FSECUNITQTY,
                                                   C_YMD,
                                                   C_USER";
                        if (!p.FKFDATE.IsNullOrEmpty())
                        {
                            script += ",FKFDATE";
                        }

                        if (!p.FUSEFULDATE.IsNullOrEmpty())
                        {
                            script += ",FUSEFULDATE";
                        }

                        script +=
                            ") VALUES (\r\n                                                   '{0}',\r\n                                                   '{1}',\r\n                                                   '{2}',\r\n                                                   '{3}',\r\n                                                   '{4}',\r\n                                                   '{5}',\r\n                                                   '{6}',\r\n                                                   '{7}',\r\n                                                   '{8}',\r\n                                                   '{9}',\r\n                                                   '{10}',\r\n                                                   '{11}',\r\n                                                   '{12}',\r\n                                                   '{13}',\r\n                                                   '{14}',\r\n                                                   '{15}',\r\n                                                   '{16}',\r\n                                                   '{17}',\r\n                                                   '{18}',\r\n                                                   '{19}',\r\n                                                   '{20}',\r\n                                                   '{21}',\r\n                                                   '{22}'";
                        string scri = string.Format(script, Guid.NewGuid().ToString(), FENTRYID2++,
                            Guid.NewGuid().ToString(), convertDetailId2, stockConvertId, SqlLiteral(p.FBARCODE), SqlLiteral(p.FMATERIALID),
                            SqlLiteral(p.FSTOCKID), SqlLiteral(p.FSTOCKLOCID), p.FBASEQTY, p.FQTY, SqlLiteral(p.FLOT), SqlLiteral(p.FUNITID), SqlLiteral(p.FBASEUNITID),
                            SqlLiteral(p.FAUXPROPID), SqlLiteral(p.FKEEPERID), SqlLiteral(p.FKEEPERTYPEID), SqlLiteral(p.FOWNERID), SqlLiteral(p.FOWNERTYPEID), SqlLiteral(p.FSECUNITID),
                            p.FSECUNITQTY,
                            /*C_YMD*/
                            now.ToShortDateString(),
                            /*C_USER*/
                            LoginInfo.UserID);
                        if (!p.FKFDATE.IsNullOrEmpty())
                        {
                            scri += $", '{p.FKFDATE.ToDateTime()}'";
                        }

                        if (!p.FUSEFULDATE.IsNullOrEmpty())
                        {
                            scri += $", '{p.FUSEFULDATE.ToDateTime()}'";
                        }

                        scri += ")";
                        sqlList.Add(scri);
                    }

                    //变更该分录条码状态
                    var upSql = "";
                    // Barcode rows get the same KCZT03_SYS as the second convert row. Only
                    // FSTOCKSTATUSID is changed. The FSTOCKSTATUS column read by the opening
                    // checks and by TestBarcode is left as it is.
                    if (entryBarcodes.Count() > 0)
                    {
                        // The barcodes are named in one IN list. SqlLiteral doubles the quotes
                        // inside each one before it is wrapped in '...'.
                        upSql = $@"UPDATE
                           T_BD_BARCODERS
                           SET FSTOCKSTATUSID='KCZT03_SYS'
                           WHERE FBARCODE IN ('{string.Join("','", entryBarcodes.Select(s => SqlLiteral(s.FBARCODE)))}')";
                        sqlList.Add(upSql);
                    }

                    //添加入库检验单条码信息行	
                    var bodyId = Guid.NewGuid().ToString();
                    // This value becomes the QC order's FSRCFORMID, which TestBarcode switches on.
                    // Only QM_STKAPPInspect has a case there, so orders filed with reason 6 get no
                    // source-specific barcode check.
                    var invokeFormId = "QM_STKAPPInspect";
                    // Reason 6 is the same value that lifts the stock-status rule in the opening
                    // checks and leaves out the sync task.
                    if (request.Reason.ToInt() == 6)
                    {
                        invokeFormId = "QM_MaterialAPPInspect";
                    }

                    // One QC order (T_BD_QM_CL) is written per entry. FLAUTYPE 3 sends TestBarcode
                    // into its case "2"/"3" branch. FSRCDETAILID and FSTKINSPECTDETAILID both hold
                    // materialDetailId, the FBODYID of this entry's request barcode rows.
                    var qcBillNo =
                        await _stkAppInspectRepository.CreateBillNo(now, "BD_INSTOCKQC",
                            "T_BD_QM_CL");
                    // The QC order's FINTERID is bodyId, which the items, barcodes and attachments
                    // written below use as their FINTERID.
                    var codeList = @"INSERT INTO T_BD_QM_CL (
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
                                        '{0}',
                                        '{1}',
                                        '{2}',
                                        '{3}',
                                        '{4}',
                                        {5},
                                        '{6}',
                                        '{7}',
                                        '{8}',
                                        '{9}',
                                        {10},
                                        {11},
                                        {12},
                                        {13},
                                        '{14}',
                                        '{15}',
                                        '{16}',
                                        '{17}',
                                        '{18}',
                                        '{19}',
                                        '{20}',
                                        {21},
                                        '{22}',
                                        '{23}',
                                        '{24}',
                                        '{25}');";
                    // The column list names 26 columns and the arguments supply 26 values, {0} to
                    // {25}, in that order. Result and state fields start at 1, and FLAUTYPE is 3.
                    sqlList.Add(string.Format(codeList, Guid.NewGuid()
                        ,
                        bodyId,
                        createId,
                        code,
                        materialDetailId,
                        dno - 1,
                        qcBillNo,
                        SqlLiteral(entry.FMATERIALID),
                        SqlLiteral(entry.FLOT),
                        SqlLiteral(entry.FAUXPROPID),
                        entry.FQTY.ToDecimal(),
                        1,
                        1,
                        1,
                        3,
                        SqlLiteral(request.OrgId),
                        DateTime.Now,
                        invokeFormId,
                        SqlLiteral(entry.FUNITID),
                        SqlLiteral(entry.FBASEUNITID),
                        code,
                        dno - 1,
                        createId,
                        materialDetailId,
                        DateTime.Now,
                        LoginInfo.UserID));

                    // Item FENTRYID values start at 1 for each QC order.
                    int FQCTestId = 1;
                    // Test items come from the material's check-item setup, and each one is
                    // written to the QC order with its own AC, RE and sample size, computed
                    // against the entry's summed FQTY.
                    var bodyDs = context.Database.SqlQuery(
                        $@"SELECT T01.* FROM T_BD_MATERIELCHECKPROJECT02 T01
                                                                            LEFT JOIN T_BD_MATERIALCHECKITEM T02 ON T01.FINTERID=T02.FINTERID
                                                                            WHERE T02.FMATERIALID='{SqlLiteral(entry.FMATERIALID.ToStringEx())}'
                                                                            ");
                    // Each check-item row of the material adds one T_BD_QM_CL_ITEM row. A material
                    // with no rows gets a QC order with no items.
                    for (int item = 0; item < bodyDs.Rows.Count; item++)
                    {
                        var row = bodyDs.Rows[item];

                        string FQCLEV = row["FCHECKLEAVEL"].ToStringEx(); //检验水平
                        string FAQL = row["FAQL"].ToStringEx(); //允许接受质量水平
                        // These stay 0 for level codes outside 0–9, and such items are then
                        // written with zero AC, RE and sample size.
                        decimal rFAC = 0; //允收
                        decimal rFRE = 0; //拒收
                        decimal rFSAMPLEQTY = 0; //抽样数

                        List<string> scripts = new List<string>();
                        //检验水平是一般水平或特殊水平的情况,需要查询GB2828配置表
                        if (FQCLEV.ToInt() >= 0 && FQCLEV.ToInt() <= LvlC0)
                        {
                            //先获取所有信息，后面循环用
                            scripts.Add(@"SELECT * FROM T_BD_GB2828SAMPLESIZECODE ORDER BY FRANGESTART;");
                            scripts.Add(@"SELECT * FROM T_BD_GB2828SAMPLINGPLAN ORDER BY FNUMBER;");
                            scripts.Add(@"SELECT * FROM T_DB_C0SAMPLINGPLAN;");
                            // The three GB2828 tables are read again for every test item of every
                            // entry, in the order GetInspectionRule indexes them.
                            var resultDs = context.Database.SqlQuery(scripts);

                            //取水平
                            var data = GetInspectionRule(resultDs, FQCLEV.ToInt32(), FAQL,
                                DecimalExt.ToInt32(entry.FQTY));
                            // The lot size is the entry's summed FQTY as an integer. Three
                            // barcodes of 10, 10 and 5 are evaluated as one lot of 25.
                            rFAC = data.AC.ToDecimal();
                            rFRE = data.RE.ToDecimal();
                            rFSAMPLEQTY = data.SampleSize;
                        }
                        //按检验项目设定的抽样数
                        else if (FQCLEV.ToInt() == 8)
                        {
                            // Level 8 takes all three values from the check-item row. GetTestItems
                            // and GetACRE have no branch for it.
                            rFAC = row["FAC"].ToDecimal();
                            rFRE = row["FRE"].ToDecimal();
                            rFSAMPLEQTY = row["FSAMPLENUM"].ToDecimal();
                        }
                        //全数检验
                        else if (FQCLEV.ToInt() == 9)
                        {
                            rFAC = row["FAC"].ToDecimal(); //允收
                            rFRE = row["FRE"].ToDecimal(); //拒收
                            // Level 9 takes AC and RE from the item row but sets the sample to the
                            // entry's whole lot.
                            rFSAMPLEQTY = entry.FQTY.ToDecimal();
                        }

                        var script =
                            "INSERT INTO T_BD_QM_CL_ITEM (\r\n                                        UID,\r\n                                        FINTERID,\r\n                                        FDETAILID,\r\n                                        FENTRYID,\r\n                                        FQCITEMID,\r\n                                        FQCSTD,\r\n                                        FQCCOUNT,\r\n                                        FQCRESULT,\r\n                                        FSYSQCRESULT,\r\n                                        FQCTOOLID,\r\n                                        FQCLEV,\r\n                                        FQCMETHOD,\r\n                                        FAQL,\r\n                                        FAC,\r\n                                        FRE,\r\n                                        FSAMPLEQTY,\r\n                                        FUNITID) VALUES (\r\n                                        '{0}',\r\n                                        '{1}',\r\n                                        '{2}',\r\n                                        {3},\r\n                                        '{4}',\r\n                                        '{5}',\r\n                                        {6},\r\n                                        '1',\r\n                                        '1',\r\n                                        '{7}',\r\n                                        '{8}',\r\n                                        '{9}',\r\n                                        '{10}',\r\n                                        {11},\r\n                                        {12},\r\n                                        {13},\r\n                                        '{14}');";

                        // FQCRESULT and FSYSQCRESULT are written as the literal '1'. FENTRYID {3},
                        // FQCCOUNT {6} and the three numbers {11} to {13} are unquoted, and
                        // FUNITID is passed straight from the row without SqlLiteral.
                        string script3 = string.Format(script,
                            /*UID*/ Guid.NewGuid().ToString(),
                            /*FINTERID*/ bodyId,
                            /*FDETAILID*/ Guid.NewGuid().ToString(),
                            /*FENTRYID*/ FQCTestId++,
                            /*FQCITEMID*/ row["FCHECKPROJECTID"].ToStringEx(),
                            /*FQCSTD*/ row["FCHECKSTAND"].ToStringEx(),
                            /*FQCCOUNT*/ row["FCHECKCOUNT"].ToInt(),
                            /*FQCTOOLID*/ row["FTOOLID"].ToStringEx(),
                            /*FQCLEV*/ row["FCHECKLEAVEL"].ToStringEx(),
                            /*FQCMETHOD*/ row["FQCMETHOD"].ToStringEx(),
                            /*FAQL*/ row["FAQL"].ToStringEx(),
                            /*FAC*/ rFAC,
                            /*FRE*/ rFRE,
                            /*FSAMPLEQTY*/ rFSAMPLEQTY,
                            /*FUNITID*/ row["FUNITID"]);
                        sqlList.Add(script3);
                    }


                    //扫描的条码子级--物料检验条码子级
                    int FQCBarCodeId = 1;
                    // This picks the barcodes whose FBODYID was set for this entry. Each becomes a
                    // QC barcode row that starts as passed and not bad. Only FKFDATE is optional
                    // in this table.
                    foreach (var p in BarcodeList.Where(o => o.FBODYID == materialDetailId))
                    {
                        // Each QC barcode row gets fresh UID and detail ids, and FQCRESULT '1' and
                        // FISBAD 0 are literals in the VALUES list.
                        string barCodeId = Guid.NewGuid()
                            .ToString();


                        var addbarCodeSql = $@"INSERT INTO T_BD_QM_CL_BARCODE(
                                       UID,
                                       FENTRYID,
                                       FDETAILID,
                                       FINTERID,
                                       FBARCODE,
                                       FMATERIALID,
                                       FSUPPLIERID,
                                       FUNITID,
                                       FQTY,
                                       FQCRESULT,
                                       FISBAD";
                        if (!p.FKFDATE.IsNullOrEmpty())
                        {
                            addbarCodeSql += ",FKFDATE";
                        }

                        addbarCodeSql +=
                            ") VALUES (\r\n                                       '{0}',\r\n                                       '{1}',\r\n                                       '{2}',\r\n                                       '{3}',\r\n                                       '{4}',\r\n                                       '{5}',\r\n                                       '{6}',\r\n                                       '{7}',\r\n                                       '{8}',\r\n                                       '1',\r\n                                       0";
                        // Nine placeholders, {0} to {8}, are used. FSUPPLIERID takes the barcode's
                        // FSUPPLYID, and FQTY is quoted like the rest.
                        string codeScript = string.Format(addbarCodeSql,
                            Guid.NewGuid().ToString(),
                            /*FENTRYID*/ FQCBarCodeId++,
                            /*FDETAILID*/ Guid.NewGuid().ToString(),
                            /*FINTERID*/ bodyId,
                            /*FBARCODE*/ SqlLiteral(p.FBARCODE),
                            /*FMATERIALID*/ SqlLiteral(p.FMATERIALID),
                            /*FSUPPLIERID*/ SqlLiteral(p.FSUPPLYID),
                            /*FUNITID*/ SqlLiteral(p.FUNITID),
                            /*FQYT*/ p.FQTY
                        );
                        if (!p.FKFDATE.IsNullOrEmpty())
                        {
                            codeScript += $", '{p.FKFDATE.ToDateTime()}'";
                        }

                        codeScript += ")";

                        sqlList.Add(codeScript);
                    }
                    //子级条码行结束

                    int FSTKTestId = 1;

                    //获取物料的附件(附件行id，检验附件id)
                    var ds = context.Database.SqlQuery($@"SELECT T01.* FROM T_BD_MCHECKTYPEFILE T01
                                                                        LEFT JOIN T_BD_MATERIALCHECKITEM T02 ON T01.FINTERID=T02.FINTERID
                                                                        WHERE T02.FMATERIALID='{SqlLiteral(entry.FMATERIALID.ToStringEx())}' ");

                    //循环更新入库检验单附件行
                    for (int i = 0; i < ds.Rows.Count; i++)
                    {
                        // Each attachment row of the material's check-item setup is copied with
                        // new ids under the QC order. The copy keeps size, name, URL, description,
                        // stored name and date folder.
                        DataRow dr = ds.Rows[i];

                        //更新入检验单附件行
                        var submitScript =
                            "INSERT INTO T_BD_MCHECKTYPEFILE(\r\n                                       UID,\r\n                                       FENTRYID,\r\n                                       FDETAILID,\r\n                                       FINTERID,\r\n                                       FSIZE,\r\n                                       FNAME,\r\n                                       FURL,\r\n                                       FDESCRIPTION,\r\n                                       FFILENAME,\r\n                                       FDATEFILENAME) VALUES (\r\n                                       '{0}',\r\n                                       '{1}',\r\n                                       '{2}',\r\n                                       '{3}',\r\n                                       '{4}',\r\n                                       '{5}',\r\n                                       '{6}',\r\n                                       '{7}',\r\n                                       '{8}',\r\n                                       '{9}');";

                        // Every value, FSIZE included, is quoted text after SqlLiteral, and
                        // FENTRYID counts from 1 per QC order.
                        string script4 = string.Format(submitScript,
                            Guid.NewGuid().ToString(),
                            /*FENTRYID*/ FSTKTestId++,
                            /*FDETAILID*/ Guid.NewGuid().ToString(),
                            /*FINTERID*/ bodyId,
                            /*FSIZE*/ SqlLiteral(dr["FSIZE"]),
                            /*FNAME*/ SqlLiteral(dr["FNAME"]),
                            /*FURL*/ SqlLiteral(dr["FURL"]),
                            /*FDESCRIPTION*/ SqlLiteral(dr["FDESCRIPTION"]),
                            /*FFILENAME*/ SqlLiteral(dr["FFILENAME"]),
                            /*FDATEFILENAME*/ SqlLiteral(dr["FDATEFILENAME"]));
                        sqlList.Add(script4);
                    }
                }

                // Inventory statements are produced by two calls with the values 2 and then 1.
                // strSql is passed by ref to both, and its content after each call is appended to
                // the batch. Any returned message aborts the submission.
                if (groupEntry.Count > 0)
                {
                    // groupEntry is empty only when no barcodes were sent, and then no inventory
                    // statements are built.
                    List<string> strSql = new List<string>();
                    var errMsg = "";
                    // The function gets the live context and the grouped entries, so it works from
                    // the same summed quantities the entries were written with.
                    errMsg = APPWmsCommonFunc.UpdateStkInventoryByConvertBill(context, groupEntry,
                        request.OrgId, 2, ref strSql);
                    if (!errMsg.IsNullOrEmpty())
                    {
                        // A plain Exception rather than O3AppException carries the message out,
                        // and nothing has been executed yet.
                        throw new Exception(errMsg);
                    }

                    sqlList.AddRange(strSql);
                    errMsg = APPWmsCommonFunc.UpdateStkInventoryByConvertBill(context, groupEntry,
                        request.OrgId, 1, ref strSql);
                    if (!errMsg.IsNullOrEmpty())
                    {
                        throw new Exception(errMsg);
                    }

                    sqlList.AddRange(strSql);
                }

                // Request barcode rows are numbered across the whole request, not per entry.
                // FBODYID links each one to its inspection entry through the value set earlier.
                int fentryId = 1;

                //添加请检单条码明细行
                foreach (var p in BarcodeList)
                {
                    var script = " INSERT INTO T_QM_STKAPPINSPECTENTRY1(\r\n                                       UID,\r\n                                       FENTRYID,\r\n                                       FDETAILID,\r\n                                       FBODYID,\r\n                                       FINTERID,\r\n                                       FBARCODE,\r\n                                       FMATERIALID,\r\n                                       FSTOCKID,\r\n                                       FSTOCKLOCID,\r\n                                       FBASEUNITQTY,\r\n                                       FQTY,\r\n                                       FLOT,\r\n                                       FUNITID,\r\n                                       FBASEUNITID,\r\n                                       FAUXPROPID,\r\n                                       FSTOCKSTATUSID,\r\n                                       C_YMD,\r\n                                       C_USER";
                    if (!p.FKFDATE.IsNullOrEmpty())
                    {
                        script += ",FKFDATE";
                    }

                    if (!p.FUSEFULDATE.IsNullOrEmpty())
                    {
                        script += ",FUSEFULDATE";
                    }

                    // Eighteen placeholders, {0} to {17}, are all quoted, FBASEUNITQTY and FQTY
                    // included. Optional date values are appended after formatting, as in the
                    // entry rows.
                    script +=
                        ") VALUES (\r\n                                       '{0}',\r\n                                       '{1}',\r\n                                       '{2}',\r\n                                       '{3}',\r\n                                       '{4}',\r\n                                       '{5}',\r\n                                       '{6}',\r\n                                       '{7}',\r\n                                       '{8}',\r\n                                       '{9}',\r\n                                       '{10}',\r\n                                       '{11}',\r\n                                       '{12}',\r\n                                       '{13}',\r\n                                       '{14}',\r\n                                       '{15}',\r\n                                       '{16}',\r\n                                       '{17}'";
                    // C_YMD is the short-date text of now, and the last placeholder is the user id
                    // for C_USER.
                    string script5 = string.Format(script, Guid.NewGuid().ToString(), /*FENTRYID*/ fentryId++,
                        Guid.NewGuid().ToString(), /*FBODYID*/ p.FBODYID, /*FINTERID*/ createId,
                        /*FBARCODE*/ SqlLiteral(p.FBARCODE),
                        /*FMATERIALID*/ SqlLiteral(p.FMATERIALID),
                        /*FSTOCKID*/ SqlLiteral(p.FSTOCKID),
                        /*FSTOCKLOCID*/ SqlLiteral(p.FSTOCKLOCID),
                        /*FBASEUNITQTY*/ p.FBASEQTY,
                        /*FQTY*/ p.FQTY,
                        /*FLOT*/ SqlLiteral(p.FLOT),
                        /*FUNITID*/ SqlLiteral(p.FUNITID),
                        /*FBASEUNITID*/ SqlLiteral(p.FBASEUNITID),
                        /*FAUXPROPID*/ SqlLiteral(p.FAUXPROPID),
                        /*FSTOCKSTATUSID*/ SqlLiteral(p.FSTOCKSTATUSID),
                        /*C_YMD*/ now.ToShortDateString(),
                        /*FCHECKERID*/ LoginInfo.UserID);
                    if (!p.FKFDATE.IsNullOrEmpty())
                    {
                        script5 += $", '{p.FKFDATE.ToDateTime()}'";
                    }

                    if (!p.FUSEFULDATE.IsNullOrEmpty())
                    {
                        script5 += $", '{p.FUSEFULDATE.ToDateTime()}'";
                    }

                    script5 += ")";
                    sqlList.Add(script5);
                }

                // A non-positive row count is treated as a failure even though the transaction
                // ran. The caller gets an exception instead of "提交成功".
                int hr = await _stkAppInspectRepository.ExecuteTransactionAsync(sqlList);
                // hr is the count the repository reports for the whole batch.
                if (hr <= 0)
                {
                    throw new O3AppException("事务执行成功但是没有行被影响！");
                }
                // The reply text is the only success signal. The ids and bill numbers made here
                // are not returned to the caller.
                return "提交成功";
            }
        }

        /// <summary>
        /// Single quotes are doubled so a value can sit inside a '...' literal: A'B becomes A''B.
        /// Null becomes an empty string. This gives the right literal only where the placeholder is
        /// wrapped in quotes.
        /// </summary>
        private static string SqlLiteral(object value)
        {
            return (Convert.ToString(value) ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Returns scheme, "://", host with port, then PathBase. File links are built by appending
        /// an absolute path to this base.
        /// </summary>
        private string GetCompleteUrl()
        {
            return new StringBuilder()
                .Append(Context.Request.Scheme)
                .Append("://")
                .Append(Context.Request.Host)
                .Append((string)Context.Request.PathBase).ToString();
        }

        /// <summary>
        /// 提交检验附表文件
        /// </summary>
        /// <param name="SData">请求参数基类</param>
        /// <returns></returns>
        public async Task<string> UploadTestFile(UploadTestFile SData)
        {
            // The context serves the configuration reads, the MAX read and the insert. The file
            // copy itself does not touch it.
            using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                IFormFile file = SData.file;
                // Only a missing file is rejected. SData.FINTERID is not checked before it is used
                // in the queries.
                if (file == null)
                {
                    throw new O3AppException("上传文件为空!!", 400);
                }

                // Local uploads are kept under the working directory in TestFile, not under
                // wwwroot, where InspectionItems keeps its cached test files.
                string webRootPath = Directory.GetCurrentDirectory();

                // Uploads go into one folder per day, named yyyyMMdd. The same name is stored as
                // FDATEFILENAME so the file's path can be rebuilt later.
                string DateFileName = DateTime.Now.ToString("yyyyMMdd");
                //文件目录: TestFile/yyyyMMdd
                string uploadPath = Path.Combine("TestFile", DateFileName);


                string fileDirectory = Path.Combine(webRootPath, uploadPath);
                if (!Directory.Exists(fileDirectory))
                {
                    // CreateDirectory also creates any missing parent folders, so the first upload
                    // of a day needs nothing prepared.
                    Directory.CreateDirectory(fileDirectory);
                }

                //截取的文件名
                var extension = Path.GetExtension(file.FileName).Trim('.');
                // The stored name is a GUID without hyphens plus the original extension, so
                // "report.pdf" becomes 32 hex digits followed by ".pdf". The original name is kept
                // only in FNAME.
                string newFileName = Guid.NewGuid().ToString().Replace("-", "") + "." + extension;

                // FileMode.Create would replace a file of the same name, but the GUID name makes
                // each upload a new file.
                var path = Path.Combine(fileDirectory, newFileName);
                using (FileStream stream = new FileStream(path, FileMode.Create))
                {
                    // The whole upload stream is copied before the using block closes the file, so
                    // the existence test below sees a complete file.
                    await file.CopyToAsync(stream);
                }

                // This is the same path as the one just written, built again from its parts to
                // test that it exists.
                string serverDirectory = Path.Combine(Directory.GetCurrentDirectory(), uploadPath, newFileName);

                string pathWeServer = string.Empty;

                // The file is pushed to the file server only after the local write is confirmed.
                // Otherwise pathWeServer stays empty and FFILEURL starts with a backslash.
                if (File.Exists(serverDirectory))
                {
                    string FS_ADRESSCONFIG =
                        context.Database.SqlQueryString(@"SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");
                    if (FS_ADRESSCONFIG.IsNullOrEmpty())
                    {
                        FS_ADRESSCONFIG = "http://127.0.0.1";
                    }
                    // JYDUpload is the base folder on the file server. The upload target is
                    // JYDUpload combined with TestFile and the date folder, the layout
                    // InspectionItems downloads from.
                    pathWeServer = context.PBValue(@"JYDUpload,C,;")["JYDUpload"].ToStringEx();

                    var upLoadFile = new FileUpDownInfo()
                    {
                        SourceFileName = newFileName,
                        SourceFilePath = Path.Combine(Directory.GetCurrentDirectory(), uploadPath),
                        TargetFileName = newFileName,
                        TargetFilePath = Path.Combine(pathWeServer, uploadPath),
                        ServerIP = FS_ADRESSCONFIG
                    };

                    // The upload's result is not read here, and the database row below is written
                    // either way.
                    FileHelper.WebUpLoadFile(upLoadFile);
                }

                // The new attachment's FENTRYID is one more than the current maximum for this
                // order.
                string fentryid = context.Database.SqlQueryString($@"SELECT MAX(FENTRYID) FROM T_BD_QM_CL_FILE
                                                                    WHERE FINTERID='{SqlLiteral(SData.FINTERID.ToStringEx())}'");
                // FFILENAME is bound as a parameter, while the other values are inlined. FFILEURL
                // joins pathWeServer, TestFile, the date folder and the stored name with
                // backslashes.
                await context.Database.SqlNonQueryAsync(@$" INSERT INTO T_BD_QM_CL_FILE(UID,FINTERID,FDETAILID,FENTRYID,FFILEURL,FNAME,FFILENAME,FDATEFILENAME)
                                                        VALUES('{Guid.NewGuid().ToStringEx()}','{SqlLiteral(SData.FINTERID.ToStringEx())}','{Guid.NewGuid().ToStringEx()}'
                                                        ,{fentryid.ToInt() + 1},'{SqlLiteral(pathWeServer + '\\' + uploadPath + '\\' + newFileName)}','{SqlLiteral(file.FileName.ToStringEx())}'
                                                        ,@FFILENAME,'{DateFileName}')", context.CreateParameter("@FFILENAME", newFileName));

                // The upload is already finished; Task.Run only wraps the reply.
                return await Task.Run(() =>
                {
                    return "上传成功";
                });
            }
        }


        /// <summary>
        /// Level codes 0–6 are GB2828 general and special levels and 7 is C0. Callers route codes
        /// 0–7 here, handle 9 (whole lot) themselves and, in SubmitSTKAPPInspect, also handle 8.
        /// </summary>
        private static readonly List<int> BaseLvl = new List<int> { 0, 1, 2, 3, 4, 5, 6 };//一般水平和特殊水平
        /// <summary>
        /// Every caller tests a level against this upper end before running the GB2828 queries, and
        /// 7 itself takes the C0 branch.
        /// </summary>
        private static readonly int LvlC0 = 7;//特殊水平C0
        /// <summary>
        /// Sampling-plan cells holding this sign send the walk to the row above.
        /// </summary>
        private static readonly string Upward = "↑";
        /// <summary>
        /// Sampling-plan cells holding this sign send the walk to the row below.
        /// </summary>
        private static readonly string Downward = "↓";
        /// <summary>
        /// C0 cells holding this sign mean that the whole lot is inspected.
        /// </summary>
        private static readonly string AllSign = "*";

        /// <summary>
        /// 获取检验规则值，包括抽测数，合格判定值和不合格判定值
        /// </summary>
        /// <param name="ds">一般水平用3表，C0水平用两表</param>
        /// <param name="lvl">水平</param>
        /// <param name="aql">AQL</param>
        /// <param name="inspectionQty">检验数</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static InspectionRuleValueModel GetInspectionRule(DataSet ds, int lvl, string aql, int inspectionQty)
        {
            // A new model is made per call. Inputs that match no branch get it back with its
            // defaults.
            InspectionRuleValueModel result = new InspectionRuleValueModel();

            //检验批产品数为1
            if (inspectionQty == 1)
            {
                // A lot of 1 is decided here without reading ds, whatever the level or the AQL.
                result.SampleSize = 1;
                result.AC = 0;
                result.RE = 1;
            }
            //一般和特殊水平的数据
            else if (BaseLvl.Contains(lvl))
            {
                // General and special levels read Tables[0] and Tables[1] only, so callers must
                // load the size-code query first and the sampling-plan query second. Tables[2] is
                // checked only by the C0 branch.
                if (ds == null || ds.Tables[0] == null || ds.Tables[0].Rows.Count <= 0 || ds.Tables[1] == null || ds.Tables[1].Rows.Count <= 0)
                    throw new Exception("GB2828信息为空！");

                // 获取抽样字码表 FRANGESTART FRANGEEND
                DataTable dt0 = ds.Tables[0];
                // 获取样本量计划表
                DataTable dt1 = ds.Tables[1];

                // 检验批产品数对应的抽样字码
                DataRow rowSampleSize = dt0.AsEnumerable().FirstOrDefault(o => o["FRANGESTART"].ToInt() <= inspectionQty && inspectionQty <= o["FRANGEEND"].ToInt());
                // sizeCode would stay empty for a level outside 0–6, but this branch is entered
                // only for those levels.
                string sizeCode = string.Empty;
                // Levels 0–2 read the three general-level columns and 3–6 read the four
                // special-level columns of the row whose FRANGESTART..FRANGEEND range holds the
                // lot size. Both range ends are inclusive.
                switch (lvl)
                {
                    case 0:
                        sizeCode = rowSampleSize["FGENERALLEVELONE"].ToString();
                        break;
                    case 1:
                        sizeCode = rowSampleSize["FGENERALLEVELTWO"].ToString();
                        break;
                    case 2:
                        sizeCode = rowSampleSize["FGENERALLEVELTHR"].ToString();
                        break;
                    case 3:
                        sizeCode = rowSampleSize["FSPECIALLEVELSONE"].ToString();
                        break;
                    case 4:
                        sizeCode = rowSampleSize["FSPECIALLEVELSTWO"].ToString();
                        break;
                    case 5:
                        sizeCode = rowSampleSize["FSPECIALLEVELSTHR"].ToString();
                        break;
                    case 6:
                        sizeCode = rowSampleSize["FSPECIALLEVELSFOU"].ToString();
                        break;
                }

                //该抽样字码在AQL中的信息
                string aqlStr = string.Empty;
                // Both the plain AQL text and the same text with an "ACRE" suffix select the same
                // column. Matching is exact string comparison, so "1" does not match "1.0".
                switch (aql)
                {
                    case "0.01":
                    case "0.01ACRE":
                        aqlStr = "FACREZEROPOINTZEROONE";//0.01
                        break;
                    case "0.015":
                    case "0.015ACRE":
                        aqlStr = "FACREZEROPOINTZEROONEFIV";//0.015
                        break;
                    case "0.025":
                    case "0.025ACRE":
                        aqlStr = "FACREZEROPOINTZEROTWOFIV";//0.025
                        break;
                    case "0.04":
                    case "0.04ACRE":
                        aqlStr = "FACREZEROPOINTZEROFOU";//0.04
                        break;
                    case "0.065":
                    case "0.065ACRE":
                        aqlStr = "FACREZEROPOINTZEROFOUFIV";//0.065
                        break;
                    case "0.1":
                    case "0.1ACRE":
                        aqlStr = "FACREZEROPOINTONE";//0.1
                        break;
                    case "0.15":
                    case "0.15ACRE":
                        aqlStr = "FACREZEROPOINTONEFIV";//0.15
                        break;
                    case "0.25":
                    case "0.25ACRE":
                        aqlStr = "FACREZEROPOINTTWOFIV";//0.25
                        break;
                    case "0.4":
                    case "0.4ACRE":
                        aqlStr = "FACREZEROPOINTFOU";//0.4
                        break;
                    case "0.65":
                    case "0.65ACRE":
                        aqlStr = "FACREZEROPOINTSIXFIV";//0.65
                        break;
                    case "1.0":
                    case "1.0ACRE":
                        aqlStr = "FACREONE";//1.0
                        break;
                    case "1.5":
                    case "1.5ACRE":
                        aqlStr = "FACREONEPOINTFIV";//1.5
                        break;
                    case "2.5":
                    case "2.5ACRE":
                        aqlStr = "FACRETWOPOINTFIV";//2.5
                        break;
                    case "4.0":
                    case "4.0ACRE":
                        aqlStr = "FACREFOUPOINT";//4.0
                        break;
                    case "6.5":
                    case "6.5ACRE":
                        aqlStr = "FACRESIXPOINTFIV";//6.5
                        break;
                    case "10":
                    case "10ACRE":
                        aqlStr = "FACRETEN";//10
                        break;
                    case "15":
                    case "15ACRE":
                        aqlStr = "FACREFIVTEEN";//15
                        break;
                    case "25":
                    case "25ACRE":
                        aqlStr = "FACRETWFIV";//25
                        break;
                    case "40":
                    case "40ACRE":
                        aqlStr = "FACREFOUTY";//40
                        break;
                    case "65":
                    case "65ACRE":
                        aqlStr = "FACRESIXTYFIV";//65
                        break;
                    case "100":
                    case "100ACRE":
                        aqlStr = "FACREHUNDRED";//100
                        break;
                    case "150":
                    case "150ACRE":
                        aqlStr = "FACREONEHUNDREDFIVTY";//150
                        break;
                    case "250":
                    case "250ACRE":
                        aqlStr = "FACRETWOHUNDREDFIVTY";//250
                        break;
                    case "400":
                    case "400ACRE":
                        aqlStr = "FACREFOUHUNDRED";//400
                        break;
                    case "650":
                    case "650ACRE":
                        aqlStr = "FACRESIXHUNDREDFIVTY";//650
                        break;
                    case "1000":
                    case "1000ACRE":
                        aqlStr = "FACREONETHOUSAND";//1000
                        break;
                }
                // An AQL with no matching column returns the model without setting SampleSize, AC
                // or RE. Callers then store whatever defaults the model carries.
                if (aqlStr.IsNullOrEmpty())
                {
                    return result;
                }

                // This finds the sampling-plan row whose FNUMBER equals the size code, and lineNo
                // is its zero-based index in dt1.
                var indexRow = dt1.AsEnumerable().FirstOrDefault(p => p["FNUMBER"].ToString().Equals(sizeCode));
                int lineNo = dt1.Rows.IndexOf(indexRow);
                // aqlVal is the cell text at that row under the chosen AQL column. It holds either
                // an arrow or an "AC RE" pair.
                string aqlVal = indexRow[aqlStr].ToString();

                // An arrow in a cell means this sample-size row has no plan for the AQL, so the
                // code walks rows until it reaches a real value. "↑" moves to the row before and
                // "↓" to the row after. The walk depends on dt1 keeping the FNUMBER order of the
                // SELECT that built it. For example, a start row at index 5 holding "↓" with "0 1"
                // at index 6 ends at index 6.
                while (aqlVal.Equals(Upward) || aqlVal.Equals(Downward))
                {
                    if (aqlVal.Equals(Upward))
                    {
                        lineNo = lineNo - 1;
                    }

                    else if (aqlVal.Equals(Downward))
                    {
                        lineNo = lineNo + 1;
                    }

                    // Each step reads the same AQL column at the new row, until the text is no
                    // longer an arrow.
                    aqlVal = dt1.Rows[lineNo][aqlStr].ToString();
                }

                // The sample size comes from the row where the arrow walk stopped, not from the
                // row of the size code. In the example above, FSAMPLESIZE is read from index 6.
                result.SampleSize = dt1.Rows[lineNo]["FSAMPLESIZE"].ToInt();
                //如果抽测数大于检验批数据时，抽测数=检验批数量
                if (result.SampleSize > inspectionQty)
                {
                    // Example: a plan sample of 80 on a lot of 50 stores 50, while AC and RE still
                    // come from the plan row.
                    result.SampleSize = inspectionQty;
                }

                //如“1 2”表示2个值，前面为AC，后面为RE
                string[] returnVal = aqlVal.Split(' ');
                // 拆分出来不是2个值，说明规则配置有问题
                if (returnVal.Length != 2)
                {
                    // lineNo is a zero-based row index, so one is added to report the row as the
                    // person maintaining the table counts it.
                    throw new Exception($"第{lineNo + 1}行【{aqlStr}】列的GB2828抽样水平配置有问题");
                }
                // Example: "1 2" gives AC 1 and RE 2. "1  2" with two spaces splits into three
                // parts and ends in the exception above.
                result.AC = returnVal[0].ToInt();
                result.RE = returnVal[1].ToInt();
            }
            //C0水平
            else if (lvl == LvlC0)
            {
                // C0 reads Tables[2] by the lot size, using inclusive FSTART..FEND bounds. Only
                // the plain AQL texts up to "10" are mapped here, with no "ACRE" forms.
                DataRow rowSampleSize = ds.Tables[2].AsEnumerable()
                    .FirstOrDefault(o => o["FSTART"].ToInt() <= inspectionQty && inspectionQty <= o["FEND"].ToInt());
                string aqlStr = string.Empty;
                switch (aql)
                {
                    case "0.01":
                        aqlStr = "FZEROPOINTZEROONE";
                        break;
                    case "0.015":
                        aqlStr = "FZEROPOINTZEROONEFIVE";
                        break;
                    case "0.025":
                        aqlStr = "FZEROPOINTZEROTWOFIVE";
                        break;
                    case "0.04":
                        aqlStr = "FZEROPOINTZEROFOUR";
                        break;
                    case "0.065":
                        aqlStr = "FZEROPOINTZEROSIXFIVE";
                        break;
                    case "0.1":
                        aqlStr = "FZEROPOINTONE";
                        break;
                    case "0.15":
                        aqlStr = "FZEROPOINTONEFIVE";
                        break;
                    case "0.25":
                        aqlStr = "FZEROPOINTTWOFIVE";
                        break;
                    case "0.4":
                        aqlStr = "FZEROPOINTFOUR";
                        break;
                    case "0.65":
                        aqlStr = "FZEROPOINTSIXFIVE";
                        break;
                    case "1.0":
                        aqlStr = "FONE";
                        break;
                    case "1.5":
                        aqlStr = "FONEPOINTFIV";
                        break;
                    case "2.5":
                        aqlStr = "FTWOPOINTFIV";
                        break;
                    case "4.0":
                        aqlStr = "FFOUPOINT";
                        break;
                    case "6.5":
                        aqlStr = "FSIXPOINTFIV";
                        break;
                    case "10":
                        aqlStr = "FTEN";
                        break;
                }
                // s is the cell at the lot's C0 row under the mapped AQL column.
                var s = rowSampleSize[aqlStr];

                // "*" in a C0 cell means the whole lot is inspected. A value above the lot size is
                // also cut to the lot size, so a cell of 32 on a lot of 20 gives 20.
                if (s.ToStringEx().Equals(AllSign) || s.ToInt() > inspectionQty)
                {
                    // Example: "*" on a lot of 20 gives 20, and a cell of 13 on the same lot goes
                    // to the else branch and gives 13.
                    result.SampleSize = inspectionQty;
                }
                else
                {
                    result.SampleSize = s.ToInt();
                }

                // Under C0 the accept and reject numbers are fixed at 0 and 1 whatever the cell
                // holds. One defect rejects the lot.
                result.AC = 0;
                result.RE = 1;
            }

            // Levels above 7 with a lot other than 1 return the model untouched.
            return result;
        }
    }
}

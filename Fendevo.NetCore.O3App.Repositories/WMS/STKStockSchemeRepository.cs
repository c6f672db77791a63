/*
 * Loads a stock-count scheme with its entry lines, and records a submitted batch of counted
 * barcodes against that scheme. QuerySourceInvPrg accepts a scheme only when its status is 20 and
 * then returns the header plus the planned entry lines. SubmitBill checks every submitted barcode
 * and expands box barcodes into their child barcodes. It then merges these with the barcode rows
 * saved by earlier submissions and sums them into per-stock-key totals. Finally it rewrites both
 * the barcode table (ENTRY3) and the summary table (ENTRY1) in one transaction. The static ODK_*
 * builders produce the INSERT statements for that batch, and SqlText doubles single quotes in
 * every quoted text value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// Transient lifetime means each resolution creates a new instance, so the barcode repository
    /// set through Init belongs to that one instance only.
    /// </summary>
    [MapTo(typeof(ISTKStockSchemeRepository), ServiceLifetime.Transient)]//对仓储进行DI注册
    public class STKStockSchemeRepository : RepositoryBase<BaseEntity>, ISTKStockSchemeRepository
    {
        #region 构造
        /// <summary>
        /// Set only by Init; it stays null until Init has been called.
        /// </summary>
        private IBarcodeRepository _barcodeRepository;

        /// <summary>
        /// Takes no dependencies; the barcode repository is supplied afterwards through Init.
        /// </summary>
        public STKStockSchemeRepository()
        { 
        }

        /// <summary>
        /// Must be called after LoginInfo is set on this repository, because it hands the current
        /// LoginInfo on to the barcode repository.
        /// </summary>
        public void Init(
            IBarcodeRepository barcodeRepository
            )
        {
            _barcodeRepository = barcodeRepository;
            // Assigns the LoginInfo value held at call time, so both repositories work with the
            // same login.
            _barcodeRepository.LoginInfo = this.LoginInfo;
        }
        #endregion

        /// <summary>
        /// 查询单据信息
        /// </summary>
        /// <param name="SData">参数</param>
        /// <returns></returns>
        public async Task<QuerySourceInvPrgReturnDto> QuerySourceInvPrg(STKStockScheme SData)
        {

            // A fresh context per call, opened on the login's database and user; the finally block
            // below disposes it on both the success and the exception path.
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                QuerySourceInvPrgReturnDto returnDto = new QuerySourceInvPrgReturnDto();

                string retMsg = string.Empty;
                string orgID = string.Empty;
                string billNO = SData.sourceBillNO.ToString();
                // With an org ID, the filter matches schemes of that company or schemes with an
                // empty company; without one, no company filter is added.
                if (!SData.orgID.IsNullOrEmpty())
                {
                    // The clause is appended after the bill-number condition, giving for example
                    // WHERE FBILLNO='X' AND (T1.FCOMPANYID='C1' OR T1.FCOMPANYID='').
                    orgID = " AND (T1.FCOMPANYID='" + SqlText(SData.orgID) + "' OR T1.FCOMPANYID='')";
                }
                else
                {
                    orgID = "";
                }

                // The two LEFT JOINs on T_BD_STOCK resolve the number and name of both FSTOCKID
                // and FSTOCKIDTO, so a scheme whose stocks are missing still returns a row with
                // null names.
                string SQL = @"SELECT 
                               T1.FINTERID
                               ,T1.FBILLNO
                               ,T1.FSTATUS
                               ,T1.FNAME 
                               ,T1.FSTOCKID
                               ,T1.FSTOCKIDTO
                               ,T1.FLOSEDATE
                               ,T2.FNUMBER AS FSTOCKNUMBER
                               ,T2.FNAME AS FSTOCKNAME
                               ,T3.FNUMBER AS FSTOCKTONUMBER
                               ,T3.FNAME AS FSTOCKTONAME
                               FROM T_STK_STOCKSCHEME T1
                               LEFT JOIN T_BD_STOCK T2 ON T2.FINTERID=T1.FSTOCKID
                               LEFT JOIN T_BD_STOCK T3 ON T3.FINTERID=T1.FSTOCKIDTO
                               WHERE FBILLNO='" + SqlText(billNO) + "'" + orgID;

                // This untyped pass exists only so the status can be read from the first row
                // before the header is mapped into a typed object.
                DataTable cursor = context.Database.SqlQuery(SQL);
                cursor.CaseSensitive = false;
                if (cursor == null || cursor.Rows.Count <= 0)
                {
                    // A missing scheme is reported with code 204; the status errors below carry no
                    // explicit code.
                    throw new  O3AppException("盘点方案【" + billNO + "】信息未找到!!",204);
                }

                //检测状态
                var FStatus = cursor.Rows[0]["FSTATUS"].ToInt();
                // Status 40 is rejected with an "already audited" message, and any other status
                // except 20 is rejected as "not submitted", so only status 20 continues.
                if (FStatus == 40)
                {
                    throw new O3AppException("盘点方案【" + billNO + "】已审核!!");
                }
                else if (FStatus != 20)
                {
                    throw new O3AppException("盘点失败，当前盘点方案【" + billNO + "】未提交!!");
                }

                // The same header SQL is run a second time to map it into STKStockSchemeHead; only
                // the first row is kept when several rows match.
                var headInfo = await context.Database.SqlQueryAsync<STKStockSchemeHead>(SQL);
                returnDto.HeadInfo = headInfo[0];

                //查询明细
                string entrySql = @"SELECT
                               T1.FMATERIALID
                             , T2.FNUMBER AS FMATERIALNUMBER
                             , T2.FNAME AS FMATERIALNAME
                             , T2.FSPECIFICATION
                             , T1.FSTOCKID
                             , T3.FNUMBER AS FSTOCKNUMBER
                             , T3.FNAME AS FSTOCKNAME
                             , T1.FSTOCKLOCID
                             , T4.FNAME AS FSTOCKLOCNAME
                             , T1.FSTOCKORGID
                             , T8.FNAME AS FSTOCKORGNAME
                             , T1.FKEEPERTYPEID
                             , T1.FKEEPERID
                             , T1.FOWNERTYPEID
                             , T1.FOWNERID
                             , T1.FAUXPROPID
                             , T5.FNAME AS FAUXPROPNAME
                             , T1.FSTOCKSTATUSID
                             , T9.FNAME AS FSTOCKSTATUSNAME
                             , T1.FBOMID
                             , T1.FMTONO
                             , T1.FBASEUNITID
                             , T6.FNUMBER AS FBASEUNITNUMBER
                             , T6.FNAME AS FBASEUNITNAME
                             , T1.FBASEUNITQTY
                             , T1.FSTOCKUNITID
                             , T7.FNUMBER AS FSTOCKUNITNUMBER
                             , T7.FNAME AS FSTOCKUNITNAME
                             , T1.FQTY
                             , CONVERT(VARCHAR(10),T1.FKFDATE,111) AS FKFDATE
                             , T1.FLOT
                             , 0 AS FSUMQTY
                           FROM dbo.T_STK_STOCKSCHEMEENTRY T1
                           LEFT JOIN dbo.T_BD_MATERIAL T2
                               ON T2.FINTERID = T1.FMATERIALID
                           LEFT JOIN dbo.T_BD_STOCK T3
                               ON T3.FINTERID = T1.FSTOCKID
                           LEFT JOIN dbo.T_BAS_FLEXVALUESDETAIL T4
                               ON T4.FINTERID = T1.FSTOCKLOCID
                           LEFT JOIN dbo.T_BD_FLEXSITEMDETAILV T5
                               ON T5.FINTERID = T1.FAUXPROPID
                           LEFT JOIN dbo.T_BD_UNIT T6
                               ON T6.FINTERID = T1.FBASEUNITID
                           LEFT JOIN dbo.T_BD_UNIT T7
                               ON T7.FINTERID = T1.FSTOCKUNITID
                           LEFT JOIN dbo.SYS_ORGSTRUCTURE T8
                               ON T8.FINTERID = T1.FSTOCKORGID
                           LEFT JOIN dbo.T_BD_STOCKSTATUS T9
                               ON T9.FNUMBER = T1.FSTOCKSTATUSID
                           WHERE T1.FINTERID='" + returnDto.HeadInfo.FINTERID + "'";

                // Entry lines are selected by the header's FINTERID. FKFDATE is formatted with SQL
                // Server style 111 (yyyy/mm/dd), and FSUMQTY is always returned as 0.
                returnDto.OnBillEntryInfo = await context.Database.SqlQueryAsync<STKStockSchemeEntry>(entrySql);

                // The finally block still disposes the context after the return value has been
                // produced.
                return returnDto;
            }
            finally
            {
                // Also runs when any of the exceptions above is thrown.
                await context.DisposeAsync();
            }
        }


        /// <summary>
        /// 盘点提交
        /// </summary>
        /// <param name="SData">参数</param>
        /// <returns></returns>
        public async Task<string> SubmitBill(Domain.UnitOfWork.WMS.Model.Barcode_Inv SData)
        {

            // The using block disposes the context. The outer catch wraps every failure, including
            // O3AppException, in a plain Exception whose message starts with the count-failure
            // prefix.
            using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                try
                {
                    string retMsg = string.Empty;
                    // Read from the input but not used anywhere below in this method.
                    string orgID = SData.orgid.ToStringEx();

                    var sourceBillNO = SData.sourceBillNO.ToStringEx();
                    // This transaction type is passed to CheckBill.CheckBarCodeStatus and is
                    // written into each barcode row as FSRCFORMID.
                    var tranType = "STK_STOCKDIFF";
                    List<Dictionary<string, object>> submitData = SData.submitData;
                    DataTable stkey1 = null;
                    var isbox = false;
                    // Placeholder only: the branch below either overwrites it with the scheme's
                    // FInterID or throws, so the generated GUID never reaches the database.
                    var interID = Guid.NewGuid().ToString();
                    var isadd = false;
                    // Looks the scheme up by bill number only, without the company filter used by
                    // QuerySourceInvPrg.
                    DataTable cursor = context.Database.SqlQuery(@"SELECT FINTERID,FSTATUS,FALLOWADDMATERIAL FROM T_STK_STOCKSCHEME
                                                            WHERE FBILLNO='" + SqlText(sourceBillNO) + "'");
                    // Exactly one matching scheme is required. Zero rows throws "does not exist",
                    // more than one throws, and status 40 throws as already audited.
                    if (cursor != null && cursor.Rows.Count > 0)
                    {
                        // Duplicate bill numbers are rejected because the code could not otherwise
                        // decide which FInterID to write under.
                        if (cursor.Rows.Count > 1)
                        {
                            throw new O3AppException("盘点方案【" + sourceBillNO + "】信息已存在多条记录!");
                        }
                        else if (cursor.Rows[0]["FSTATUS"].ToInt() == 40)
                        {
                            throw new O3AppException("盘点方案【" + sourceBillNO + "】已审核!");
                        }
                        else if (cursor.Rows[0]["FALLOWADDMATERIAL"].ToStringEx() == "0")
                        {
                            // When FALLOWADDMATERIAL is "0", stkey1 collects the material IDs
                            // planned in the scheme, and checkmaterialid later restricts counted
                            // materials to this list.
                            stkey1 = context.Database.SqlQuery(@"select FMATERIALID from  T_STK_STOCKSCHEMEENTRY WHERE FINTERID='"+ cursor.Rows[0]["FInterID"].ToStringEx() + "'");
                        }
                        else
                        {
                            // Any other FALLOWADDMATERIAL value lets unplanned materials be
                            // counted, so no material list is loaded. isadd is false exactly when
                            // stkey1 has been loaded.
                            isadd = true;
                        }
                        // From here on, every delete and insert is keyed on this scheme's
                        // FInterID.
                        interID = cursor.Rows[0]["FInterID"].ToStringEx();
                    }
                    else
                    {
                        // Thrown inside the try, so it reaches the caller wrapped by the outer
                        // catch.
                        throw new O3AppException("盘点方案【" + sourceBillNO + "】信息不存在!");
                    }
                    // table_zt holds the barcode rows saved by earlier submissions of this scheme.
                    // It is used both to reject barcodes that were already counted and to carry
                    // those earlier rows into the rewrite.
                    DataTable table_zt = context.Database.SqlQuery(@"select * from  T_STK_STOCKSCHEMEENTRY3 WHERE FINTERID='" + interID + "'");

                    // Accumulates one row per counted single barcode, one row per child of each
                    // box barcode, and finally every earlier row from table_zt.
                    List<BarCodeMsg<object>> barcodeEntry2 = new List<BarCodeMsg<object>>();
                    // Each submitted item is a dictionary that must contain FBARCODE, FQTY,
                    // FADJUSTQTY, FSCSTOCKID and FSCSTOCKPLACEID; the stock and location come from
                    // the submission, not from the barcode record.
                    for (int i = 0; i < submitData.Count; i++)
                    {
                        // Reads the barcode master row together with its material; exactly one row
                        // is required, otherwise an error is thrown.
                        DataTable dtCusor = context.Database.SqlQuery(@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FLOT--批号
                                                                    ,S.FKFDATE--保质日期
																					,S.FUNITID--基本单位
																					,S.FAUXPROPID--辅助属性
																					,S.FBASEQTY--基本数量
                                                                    ,S.FBASEUNITID--基本单位
                                                                    ,S.FSTOCKSTATUS
                                                                    ,S.FSTOCKSTATUS
																					,S1.FINTERID AS FITEMID
																					,S1.FNUMBER AS FITEMNUMBER
																					,S1.FNAME AS FITEMNAME
                                                                    ,S1.FDELETED AS FITEMDELETED
                                                                    ,S1.FISKFPERIOD
                                                                    FROM T_BD_BARCODERS S
																					LEFT JOIN T_BD_MATERIAL S1 ON S1.FINTERID=S.FMATERIALID
                                                                    WHERE S.FBARCODE='" + SqlText(submitData[i]["FBARCODE"].ToStringEx()) + "'");
                        dtCusor.CaseSensitive = false;
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            throw new O3AppException(string.Format("条码【{0}】信息未找到!", submitData[i]["FBARCODE"]));
                        }
                        else if (dtCusor.Rows.Count > 1)
                        {
                            throw new O3AppException(string.Format("条码【{0}】信息存在多条记录!", submitData[i]["FBARCODE"]));
                        }
                        // From here on, the checks use this single barcode row.
                        DataRow selectDr = dtCusor.Rows[0];
                        // A barcode whose FDELETED is true is rejected as disabled.
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            throw new O3AppException(string.Format("条码【{0}】已禁用!", submitData[i]["FBARCODE"]));
                        }
                        // A disabled material is rejected only when FALLOWADDMATERIAL converts to
                        // false; otherwise a barcode of a disabled material passes this check.
                        if (!cursor.Rows[0]["FALLOWADDMATERIAL"].ToBoolean())
                        {
                            if (selectDr["FITEMDELETED"].ToBoolean())
                            {
                                throw new O3AppException(string.Format("条码对应物料【{0}】已禁用!", selectDr["FITEMNUMBER"]));
                            }
                        }
                        // Barcodes whose type is below BarcodeType.Box must not already be packed
                        // in a box and must pass the status check for this transaction type;
                        // box-type barcodes skip both checks.
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                throw new O3AppException(string.Format("条码【{0}】不符规则，原因:已入箱!", submitData[i]["FBARCODE"]));
                            }
                            // A non-empty message from CheckBarCodeStatus is thrown at once, so
                            // retMsg is always empty once the loop has finished.
                            retMsg = CheckBill.CheckBarCodeStatus(tranType, selectDr["FSTOCKSTATUS"].ToInt(), submitData[i]["FBARCODE"].ToStringEx(), "");
                            if (!string.IsNullOrEmpty(retMsg))
                            {
                                throw new O3AppException(retMsg);
                            }
                        }
                        // The material restriction applies only when stkey1 was loaded, and it is
                        // checked before the row is built.
                        if (isadd == false)
                        {
                            
                            // For example, if stkey1 holds materials A and B and the barcode's
                            // material is C, this throws. If stkey1 has no rows, any material
                            // passes.
                            checkmaterialid(selectDr["FITEMID"].ToString(), stkey1);
                        }
                        // Throws if this barcode already appears in an earlier submission of the
                        // scheme, so the same barcode cannot be counted twice.
                        checkbarcode(submitData[i]["FBARCODE"].ToStringEx(), table_zt);
                        //构建条码单据实体
                        BarCodeMsg<object> newClass = new BarCodeMsg<object>()
                        {
                            FBARCODE = submitData[i]["FBARCODE"].ToStringEx(),
                            FSRCFORMID = tranType,
                            FSRCBILLNO = sourceBillNO,

                            FQTY = submitData[i]["FQTY"].ToDecimal(),
                            FADJUSTQTY= submitData[i]["FADJUSTQTY"].ToDecimal(),

                            FSTOCKID = submitData[i]["FSCSTOCKID"].ToStringEx(),
                            FSTOCKLOCID = submitData[i]["FSCSTOCKPLACEID"].ToStringEx(),


                            FMATERIALID = selectDr["FITEMID"].ToString(),
                            FLOT = selectDr["FLOT"].ToString(),
                            FISBOX = selectDr["FISBOX"].ToInt(),
                            FISKFPERIOD = selectDr["FISKFPERIOD"].ToBoolean(),
                            FKFDATE = selectDr["FKFDATE"].ToStringEx(),
                            FUNITID = selectDr["FUNITID"].ToString(),
                            FAUXPROPID = selectDr["FAUXPROPID"].ToString(),
                            FBASEQTY = selectDr["FBASEQTY"].ToDecimal(),
                            FBASEUNITID = selectDr["FBASEUNITID"].ToString(),
                        };
                        // The branch is chosen by FISBOX on the barcode row, not by FBARTYPE.
                        if (selectDr["FISBOX"].ToBoolean() == false)//非箱条码
                        {
                            // A single barcode is added as one row that keeps the submitted FQTY
                            // and FADJUSTQTY.
                            barcodeEntry2.Add(newClass);
                        }
                        else
                        {
                            // Set here but not read later in the method.
                            isbox = true;
                            // The box's FBOXINFO XML is parsed with sp_xml_preparedocument.
                            // OPENXML reads the FBARCODE and FQTY attributes of each /BARCODE/DATA
                            // element, and each child is joined back to T_BD_BARCODERS for its
                            // material, lot, units and quantities. The XML handle is then freed
                            // with sp_xml_removedocument.
                            DataTable dtCusor2 = context.Database.SqlQuery(@"
                                           DECLARE @idoc int;
	                                        DECLARE @doc xml;
	                                        SELECT @doc=FBOXINFO FROM T_BD_BARCODERS4 WHERE FBARCODE='" + SqlText(submitData[i]["FBARCODE"].ToStringEx()) + @"'

                                            EXEC sp_xml_preparedocument @idoc OUTPUT, @doc
	                                        SELECT
	                                         S.FBARCODE--条码
	                                        ,S.FKFDATE--保质日期
	                                        ,S3.FKFPERIOD--保质天数
	                                        ,S3.FKFUNIT--保质期单位
	                                        ,S.FAUXPROPID--辅助属性
	                                        ,S.FINBOX--被装箱
	                                        ,S.FQTY--数量
	                                        ,S.FBASEQTY--基本数量
	                                        ,S.FUNITID--单位内码
	                                        ,S.FBARTYPE--条码类型
	                                        ,S.FBARCODESTATUS--条码状态(1=初始;2=收料)
	                                        ,S.FSTOCKSTATUS--库存状态(0.未入库 1.已入库  2.生产领料出库 3.销售出库 4.其他出库 5.委外调拨 8.已折分 9.已合并 10.已废弃)
	                                        ,S.FKID --打印来源(1=采购订单;2=生产订单;3=委外订单;4=库存;5=物料)
	                                        ,S.FLOT--批次
	                                        ,S.FMATERIALID--物料内码
	                                        ,S3.FNUMBER AS FITEMNUMBER --物料代码
	                                        ,S3.FNAME AS FITEMNAME--物料名称
	                                        ,S3.FISBATCHMANAGE--启用批次管理
	                                        ,S3.FISKFPERIOD--启用保质期管理
	                                        ,S3.FSPECIFICATION --规格型号
	                                        ,S4.FNAME AS  FUNITNAME--单位名称
	                                        ,S.FBASEUNITID--辅助单位
	                                        ,S5.FNAME AS FBASEUNITNAME--辅助单位名称
	                                        ,S6.FINTERID AS FSUPPLYID  --供应商
	                                        ,S6.FNUMBER AS FSUPPLYNUMBER--供应商代码
	                                        ,S6.FNAME AS FSUPPLYNAME --供应商名称
	                                        ,S.FSTOCKID--仓库
	                                        ,S.FSTOCKLOCID--仓位
	                                        ,S7.FNUMBER AS FSCSTOCKNUMBER--仓库代码
	                                        ,S7.FISOPENLOCATION --启用仓位管理
	                                        ,S8.FNUMBER AS FSCSPNUMBER --仓位代码
	                                        FROM (
		                                        SELECT *
		                                        FROM OPENXML(@idoc, '/BARCODE/DATA',0)
		                                        WITH (
		                                        FBARCODE         varchar(50) '@FBARCODE', 
		                                        FQTY             decimal(24,8)  '@FQTY'
		                                         )
	                                        ) A
	                                        LEFT JOIN T_BD_BARCODERS S(nolock) on S.FBARCODE =A.FBARCODE 
	                                        LEFT JOIN T_BD_MATERIAL S3(nolock) on S.FMATERIALID =S3.FINTERID 
	                                        LEFT JOIN T_BD_UNIT S4 on S.FUNITID = S4.FINTERID 
	                                        LEFT JOIN T_BD_UNIT S5 on S.FBASEUNITID = S5.FINTERID 
	                                        LEFT JOIN T_BD_SUPPLIER S6 on S.FSUPPLYID=S6.FINTERID
	                                        LEFT JOIN T_BD_STOCK S7 on S.FSTOCKID = S7.FINTERID 
	                                        LEFT JOIN T_BAS_FLEXVALUESDETAIL S8 on S.FSTOCKLOCID = S8.FINTERID;
	
	                                        EXEC sp_xml_removedocument @idoc --释放指针
                                            ");
                            // A box that has no XML, or whose XML lists no children, is rejected
                            // below as "box barcode not found".
                            dtCusor2.CaseSensitive = false;
                            if (dtCusor2 == null || dtCusor2.Rows.Count <= 0)
                            {
                                throw new O3AppException("箱码【" + submitData[i]["FBARCODE"].ToStringEx() + "】信息未找到!");
                            }
                            // Child rows take the quantity from the barcode master, but the stock
                            // and location from the submitted box entry.
                            foreach (DataRow selectDr2 in dtCusor2.Rows)
                            {
                                // Every child's material must pass the same planned-material check
                                // as a single barcode.
                                if (isadd == false)
                                {
                                    checkmaterialid(selectDr2["FMATERIALID"].ToString(), stkey1);
                                }
                                // The submitted FADJUSTQTY goes only to the first child so the
                                // box's adjustment is counted once. For example, a box of 3
                                // children with FADJUSTQTY 5 yields 5, 0 and 0, which still sum to
                                // 5 after grouping.
                                barcodeEntry2.Add(new BarCodeMsg<object>()
                                {
                                    FBOXBARCODE = submitData[i]["FBARCODE"].ToStringEx(),
                                    FBARCODE = selectDr2["FBARCODE"].ToString(),
                                    FSRCFORMID = tranType,
                                    FSRCBILLNO = sourceBillNO,
                                    FQTY = selectDr2["FQTY"].ToDecimal(),
                                    FSTOCKID = submitData[i]["FSCSTOCKID"].ToStringEx(),
                                    FSTOCKLOCID = submitData[i]["FSCSTOCKPLACEID"].ToStringEx(),
                                    FMATERIALID = selectDr2["FMATERIALID"].ToString(),
                                    FLOT = selectDr2["FLOT"].ToString(),
                                    FISBOX = 0,
                                    FKFDATE = selectDr2["FKFDATE"].ToStringEx(),
                                    FUNITID = selectDr2["FUNITID"].ToString(),
                                    FAUXPROPID = selectDr2["FAUXPROPID"].ToString(),
                                    FBASEQTY = selectDr2["FBASEQTY"].ToDecimal(),
                                    FBASEUNITID = selectDr2["FBASEUNITID"].ToString(),
                                    FADJUSTQTY= selectDr2 == dtCusor2.Rows[0] ? submitData[i]["FADJUSTQTY"].ToDecimal() : 0m
                                });
                            }
                        }
                    }
                    // Earlier rows from ENTRY3 are added back because both tables are deleted and
                    // rewritten below, so each submission produces the cumulative result of all
                    // submissions so far.
                    foreach (DataRow selectDr3 in table_zt.Rows)
                    {
                        barcodeEntry2.Add(new BarCodeMsg<object>()
                        {
                            FBOXBARCODE = selectDr3["FBOXBARCODE"].ToStringEx(),
                            FBARCODE = selectDr3["FBARCODE"].ToString(),
                            FISBOX = selectDr3["FISBOX"].ToInt(),
                            FMATERIALID = selectDr3["FMATERIALID"].ToString(),
                            FSTOCKID = selectDr3["FSTOCKID"].ToStringEx(),
                            FSTOCKLOCID = selectDr3["FSTOCKLOCID"].ToStringEx(),
                            FAUXPROPID = selectDr3["FAUXPROPID"].ToString(),
                            FLOT = selectDr3["FLOT"].ToString(),
                            FKFDATE = selectDr3["FKFDATE"].ToStringEx(),
                            FUNITID = selectDr3["FUNITID"].ToString(),
                            FQTY = selectDr3["FQTY"].ToDecimal(),
                            FBASEUNITID = selectDr3["FBASEUNITID"].ToString(),
                            FBASEQTY = selectDr3["FBASEUNITQTY"].ToDecimal(),
                            FADJUSTQTY = selectDr3["FADJUSTQTY"].ToDecimal()
                        });
                    }

                    // Every row, new or carried over, gets its adjustment quantity converted
                    // through GetMaterQty2 from its FUNITID to its FBASEUNITID, passing 6 as the
                    // final argument.
                    barcodeEntry2.ForEach(o=> {
                        // Rows are then grouped by material, lot, auxiliary property, stock,
                        // location, FKFDATE and base unit, and the base and adjusted base
                        // quantities are summed. FUNITID is blanked and FQTY and FADJUSTQTY are
                        // set to 0 until the loop below fills them.
                        o.FADJUSTBASEQTY= GetMaterQty2(context, o.FMATERIALID, o.FUNITID, o.FBASEUNITID, o.FADJUSTQTY, 6);

                    });

                    //合并
                    List<BarCodeMsg<object>> myInBillList = barcodeEntry2.GroupBy(o => new {FMATERIALID =o.FMATERIALID,FLOT =o.FLOT,FAUXPROPID =o.FAUXPROPID,FSTOCKID=o.FSTOCKID,FSTOCKLOCID =o.FSTOCKLOCID,FKFDATE =o.FKFDATE,FBASEUNITID =o.FBASEUNITID })
                    .Select(p => new  BarCodeMsg<object>()
                    {
                        FMATERIALID= p.Key.FMATERIALID,
                        FSTOCKID = p.Key.FSTOCKID,
                        FSTOCKLOCID = p.Key.FSTOCKLOCID,
                        FLOT = p.Key.FLOT,
                        FKFDATE = p.Key.FKFDATE,
                        FAUXPROPID = p.Key.FAUXPROPID,
                        FUNITID = string.Empty,
                        FBASEUNITID = p.Key.FBASEUNITID,
                        FQTY = 0,
                        FADJUSTQTY= 0,
                        FADJUSTBASEQTY = p.Sum(z => z.FADJUSTBASEQTY),
                        FBASEQTY = p.Sum(z => z.FBASEQTY)
                    }).ToList();





                    // All SQL is collected into one batch and executed later inside a single
                    // transaction, so nothing is written until every line has been validated and
                    // converted.
                    StringBuilder exeSql = new StringBuilder();
                    // The deletes come first in the batch so the inserts below replace, rather
                    // than duplicate, this scheme's barcode and summary rows.
                    exeSql.AppendLine("DELETE FROM T_STK_STOCKSCHEMEENTRY3 WHERE FINTERID='"+ interID + "';");
                    exeSql.AppendLine("DELETE FROM T_STK_STOCKSCHEMEENTRY1 WHERE FINTERID='" + interID + "';");
                    // The lambdas capture entryID and increment it, so barcode rows are numbered
                    // 1, 2, 3 and so on in the order of barcodeEntry2.
                    int entryID = 1;
                    // Writes each row of barcodeEntry2 as it is, using the quantities, units and
                    // FADJUSTQTY set above.
                    barcodeEntry2.ForEach(o => {
                        exeSql.AppendLine(ODK_InventoryPrgEntry3(interID, entryID++, o));
                    });

                    // Summary rows restart their numbering at 1, independent of the barcode rows.
                    entryID = 1;
                    myInBillList.ForEach(o => {

                        // This lookup runs once per grouped row. A missing material, or one with
                        // no stock unit (FSTOREUNITID), throws before the transaction starts,
                        // leaving both tables untouched.
                        DataTable dtCusor = context.Database.SqlQuery(@" SELECT 
                                                                    FNAME
                                                                   ,FSTOREUNITID
                                                                   ,FISBATCHMANAGE
                                                                   ,FISKFPERIOD
                                                                   ,FISSECUNIT 
                                                                   FROM T_BD_MATERIAL 
                                                                   WHERE FINTERID='" + o.FMATERIALID+"'");
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            throw new Exception("物料【" + o.FMATERIALID + "】信息未找到");
                        }
                        string matername = dtCusor.Rows[0]["FNAME"].ToStringEx();
                        
                        // The stock unit becomes the unit of the summary row, replacing the empty
                        // FUNITID set during grouping.
                        string FUNITID = dtCusor.Rows[0]["FSTOREUNITID"].ToStringEx();
                        if (StringExtensions.IsNullOrEmpty(FUNITID))
                        {
                            throw new Exception("物料【" + matername + "】库存单位未设置");
                        }
                        o.FUNITID = FUNITID;
                        // The summed base quantity is passed to GetMaterQty2 from the base unit to
                        // the stock unit. For example, a group with base quantities 4 and 6 yields
                        // FBASEQTY 10 before this call.
                        o.FQTY = GetMaterQty2(context, o.FMATERIALID, o.FBASEUNITID, FUNITID, o.FBASEQTY, 6);

                        // The summed adjusted base quantity is passed to GetMaterQty2 with the
                        // same units and the same final argument 6.
                        o.FADJUSTQTY = GetMaterQty2(context, o.FMATERIALID, o.FBASEUNITID, FUNITID, o.FADJUSTBASEQTY, 6);

                        // Each grouped row becomes one summary INSERT, numbered in group order.
                        exeSql.AppendLine(ODK_InventoryPrgEntry(interID, entryID++, o));
                    });
                    // The deletes and all inserts run as one statement batch, so either the whole
                    // rewrite commits or it is rolled back.
                    try
                    {
                        // This inner catch wraps the failure once, and the outer catch wraps it
                        // again, so the caller sees both prefixes on the message.
                        context.Database.BeginTransaction();
                        await context.Database.SqlNonQueryAsync(exeSql.ToString());
                        context.Database.CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        // The rollback leaves the scheme's earlier ENTRY1 and ENTRY3 rows in
                        // place, because the deletes were part of the same transaction.
                        context.Database.RollbackTransaction();
                        throw new Exception("执行事务操作异常," + ex.Message, ex);
                    }

                    // retMsg is always empty here, so the result is just the success text.
                    return await Task.Run(() => { return  "盘点成功" + retMsg; });
                }
                catch (Exception ex)
                {
                    // Every exception above, including O3AppException and its code, reaches the
                    // caller as a plain Exception; the original is kept as InnerException.
                    throw new Exception("盘点异常," + ex.Message, ex);
                }
            }

        }


        /// <summary>
        /// 生成条码盘点子项数据
        /// </summary>
        public static string ODK_InventoryPrgEntry(
                                         string interid
                                       , int entryID
                                       , BarCodeMsg<object> data)
        {
            // FKFDATE is added to the column list and to the value list under the same IsDate
            // check, so the two lists always have the same length. When FKFDATE is not a date,
            // both are left out and the column gets no value from this INSERT.
            string sql = @"INSERT INTO T_STK_STOCKSCHEMEENTRY1(
         FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FMATERIALID
        ,FLOT
        ,FSTOCKUNITID
        ,FBASEUNITID
        ,FQTY
        ,FADJUSTQTY
        ,FBASEUNITQTY
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FAUXPROPID
" + (CheckDateTime.IsDate(data.FKFDATE.ToStringEx()) ? @"   ,FKFDATE
" : "") + @"        ,UID
         )
VALUES(
      '" + SqlText(interid)+@"',
      " + entryID.ToString()+@",
      '" + Guid.NewGuid().ToString()+@"',
      '" + SqlText(data.FMATERIALID)+@"',
      '" + SqlText(data.FLOT)+@"',
      '" + SqlText(data.FUNITID)+@"',
      '" + SqlText(data.FBASEUNITID)+@"',
      " + data.FQTY.ToString()+@",
      " + data.FADJUSTQTY.ToString() + @",
      " + data.FBASEQTY.ToString() + @",
      '" + SqlText(data.FSTOCKID)+@"',
      '" + SqlText(data.FSTOCKLOCID)+@"',
      '" + SqlText(data.FAUXPROPID)+@"',
" + (CheckDateTime.IsDate(data.FKFDATE.ToStringEx()) ? @"'" + SqlText(data.FKFDATE) + @"' ,
" : "") + @"      '" + Guid.NewGuid()+@"'
       );
";

            // Each call generates a new FDETAILID and a new UID from fresh GUIDs, so every row
            // written is distinct even when the input is identical.
            return sql;
        }


        /// <summary>
        /// 生成条码盘点子项数据
        /// </summary>
        public static string ODK_InventoryPrgEntry3(
                                         string interid
                                       , int entryID
                                       , BarCodeMsg<object> data)
        {
            // Same shape as the summary INSERT, with barcode, box barcode and FISBOX added.
            // FENTRYID and FISBOX are written as quoted text here, whereas ODK_InventoryPrgEntry
            // writes FENTRYID unquoted.
            string sql = @"INSERT INTO T_STK_STOCKSCHEMEENTRY3(
         FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FBOXBARCODE
        ,FBARCODE
        ,FISBOX
        ,FMATERIALID
        ,FLOT
        ,FUNITID
        ,FBASEUNITID
        ,FQTY
        ,FADJUSTQTY
        ,FBASEUNITQTY
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FAUXPROPID
" + (CheckDateTime.IsDate(data.FKFDATE.ToStringEx()) ? @"   ,FKFDATE
" : "") + @"        ,UID
         )
VALUES(
      '" + SqlText(interid) + @"',
      '" + entryID.ToString() + @"',
      '" + Guid.NewGuid().ToString() + @"',
      '" + SqlText(data.FBOXBARCODE) + @"',
      '" + SqlText(data.FBARCODE) + @"',
      '" + data.FISBOX.ToString() + @"',
      '" + SqlText(data.FMATERIALID) + @"',
      '" + SqlText(data.FLOT) + @"',
      '" + SqlText(data.FUNITID) + @"',
      '" + SqlText(data.FBASEUNITID) + @"',
      " + data.FQTY.ToString() + @",
      " + data.FADJUSTQTY.ToString() + @",
      " + data.FBASEQTY.ToString() + @",
      '" + SqlText(data.FSTOCKID) + @"',
      '" + SqlText(data.FSTOCKLOCID) + @"',
      '" + SqlText(data.FAUXPROPID) + @"',
" + (CheckDateTime.IsDate(data.FKFDATE.ToStringEx()) ? @"'" + SqlText(data.FKFDATE) + @"' ,
" : "") + @"      '" + Guid.NewGuid() + @"'
       );
";

            // A null text value becomes '' in the SQL, because SqlText returns null and C#
            // concatenation treats null as an empty string.
            return sql;
        }

        /// <summary>
        /// 生成条码拆零子项数据
        /// </summary>
        public static string ODK_InventoryPrgEntry4(
                                         string interid
                                       , BarCodeMsg<object> data)
        {
            // Builds a row for T_STK_STOCKSCHEMEENTRY4. It has no FENTRYID, unit or adjustment
            // columns, and FKFDATE is added only when it parses as a date.
            string sql = @"INSERT INTO T_STK_STOCKSCHEMEENTRY4(
         FINTERID
        ,FDETAILID
        ,FBARCODE
        ,FBOXBARCODE
        ,FMATERIALID
        ,FLOT
        ,FBASEUNITID
        ,FQTY
        ,FBASEUNITQTY
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FAUXPROPID
" + (CheckDateTime.IsDate(data.FKFDATE.ToStringEx()) ? @"   ,FKFDATE
" : "") + @"        ,UID
         )
VALUES(
      '" + SqlText(interid) + @"',
      '" + Guid.NewGuid().ToString() + @"',
      '" + SqlText(data.FBARCODE) + @"',
      '" + SqlText(data.FBOXBARCODE) + @"',
      '" + SqlText(data.FMATERIALID) + @"',
      '" + SqlText(data.FLOT) + @"',
      '" + SqlText(data.FBASEUNITID) + @"',
      " + data.FQTY.ToString() + @",
      " + data.FBASEQTY.ToString() + @",
      '" + SqlText(data.FSTOCKID) + @"',
      '" + SqlText(data.FSTOCKLOCID) + @"',
      '" + SqlText(data.FAUXPROPID) + @"',
" + (CheckDateTime.IsDate(data.FKFDATE.ToStringEx()) ? @"'" + SqlText(data.FKFDATE) + @"' ,
" : "") + @"      '" + Guid.NewGuid() + @"'
       );
";

            return sql;
        }

        /// <summary>
        /// Throws unless MATERIALID matches the FMATERIALID of some row in table. The comparison is
        /// ordinal and case-sensitive, because it uses the == operator on strings.
        /// </summary>
        public void checkmaterialid(string MATERIALID, DataTable table)
        {
            // An empty table counts as a match, so an empty planned list restricts nothing; table
            // itself must not be null.
            bool found = table.Rows.Count == 0;
            foreach (DataRow selectDr in table.Rows)
            {
                if (MATERIALID == selectDr["FMATERIALID"].ToStringEx())
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                throw new Exception(MATERIALID + "该物料不在待盘点数据中，请确认！");
            }
        }

        /// <summary>
        /// Throws as soon as FBARCODE equals the FBARCODE of any row; an empty table never throws.
        /// </summary>
        public void checkbarcode(string FBARCODE, DataTable table)
        {
            foreach (DataRow selectDr in table.Rows)
            {
                if (FBARCODE == selectDr["FBARCODE"].ToStringEx())
                {
                    throw new Exception(FBARCODE + "已经在盘点数据中，请确认！");
                }
            }
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(string value)
        {
            // Only single quotes are doubled, so O'K becomes O''K; a null input returns null.
            return value?.Replace("'", "''");
        }
    }
}

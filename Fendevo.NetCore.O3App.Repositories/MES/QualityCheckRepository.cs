/*
 * Loads, searches, saves and completes quality-check bills, and serves lookup ("open window")
 * data. Reads wrap the SQL text fields as derived tables and attach child lists in memory. Saves
 * and completions collect many statements and their named parameters into one batch, run in one
 * call; this only works because every parameter name in a batch is kept distinct. Each public
 * method opens its own APPServerContext from LoginInfo. QualityBillInspectionCompleted must call
 * InspectionCompleted before SaveBill, because InspectionCompleted writes the generated barcodes
 * onto the bill's rows that SaveBill then stores.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.Model;
using Fendevo.NetCore.O3App.Shared;
using MapToAttribute = Fendevo.NetCore.O3App.Shared.MapToAttribute;

namespace Fendevo.NetCore.O3App.Repositories.MES
{
	/// <summary>
	/// 质检单
	/// </summary>
	[MapTo(typeof(IQualityCheckRepository), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient)]
	public class QualityCheckRepository : RepositoryBase<Domain.Interface.BaseEntity>, IQualityCheckRepository
	{
		/// <summary>
		/// Head query for bills. Every lookup is a LEFT JOIN, so a bill row is returned even when a
		/// referenced record is missing; its joined name columns are then null. Callers wrap this
		/// text as derived table T, so filters can use aliases such as FRESOURCENUMBER, FPROCESSID
		/// and FCOMPANYNAME.
		/// </summary>
		private string headSQL = @" select  T01.*,
                             T02.FNUMBER as FDEPTNO , T02.FNAME as FDEPTNAME ,
                             T03.FNUMBER as FINSPECTNO , T03.FNAME as FINSPECTNAME ,
                             T04.FNUMBER as FMATERIALNUMBER , T04.FNAME as FMATERIALNAME , T04.FSPECIFICATION as FSPECIFICATION ,
                             T05.FNUMBER as FFILEAUXPROPNUMBER , T05.FDATAVALUE as FFILEAUXPROPNAME ,
                             T06.USER_NAME as CUSERNAME ,
                             T07.USER_NAME as MUSERNAME ,
                             T08.USER_NAME as FCHECKERNAME ,
                             T09.FNAME as FSTATUSNAME ,
                             T10.FNUMBER as FRESOURCENUMBER , T10.FNAME as FRESOURCENAME,
							 T11.FNAME as FCOMPANYNAME,
							 T12.FPROCESSID,T12.FREPORTMODE,
							 T13.FNUMBER AS FPROCESSNUMBER,T13.FNAME AS FPROCESSNAME
                             from T_SFC_QUALITY T01
                             LEFT JOIN T_BD_DEPARTMENT T02 on T01.FDEPTID = T02.FINTERID 
                             LEFT JOIN T_BD_OPERATORENTRY T03 on T01.FINSPECTID = T03.FDETAILID  
                             LEFT JOIN T_BD_MATERIAL T04 on T01.FMATERIALID = T04.FINTERID 
                             LEFT JOIN T_BAS_ASSISTANTDATAENTRY T05 on T01.FFILEAUXPROPID = T05.FINTERID 
                             LEFT JOIN SYS_LOGINUSER T06 on T01.C_USER = T06.USER_ID 
                             LEFT JOIN SYS_LOGINUSER T07 on T01.M_USER = T07.USER_ID 
                             LEFT JOIN SYS_LOGINUSER T08 on T01.FCHECKERID = T08.USER_ID 
                             LEFT JOIN SYS_STATUS T09 on T01.FSTATUS = T09.FITEMID 
                             LEFT JOIN T_ENG_RESOURCE T10 on T01.FRESOURCEID = T10.FINTERID
							 LEFT JOIN SYS_ORGSTRUCTURE T11 ON T01.FCOMPANYID = T11.FINTERID
							 LEFT JOIN T_SFC_FLOWCARDENTRY T12 ON T01.FSRCDETAILID = T12.FDETAILID
							 LEFT JOIN T_SFC_PROCESS T13 ON T12.FPROCESSID = T13.FINTERID";

		/// <summary>
		/// Inspection lines of a bill. T05 is reached through the instrument's own FUNITID, so the
		/// tool's unit (FTOOLUNIT*) is separate from the line's unit (FUNIT*, via T04).
		/// </summary>
		private string entrySQL = @" select  T01.*,
                              T02.FNUMBER as FQCITEMNUMBER , T02.FNAME as FQCITEMNAME ,
                               T03.FNUMBER as FTOOLNUMBER , T03.FNAME as FTOOLNAME , T03.FUNITID as FTOOLUNITID ,
                               T05.FNUMBER as FTOOLUNITNUMBER , T05.FNAME as FTOOLUNITNAME ,
                               T04.FNUMBER as FUNITNUMBER , T04.FNAME as FUNITNAME ,
                               T06.FNUMBER as FINSPECTNO , T06.FNAME as FINSPECTNAME 
                               from T_SFC_QUALITY_ENTRY T01
                               LEFT JOIN T_QM_INSPECTITEM T02 on T01.FQCITEMID = T02.FINTERID 
                               LEFT JOIN T_QM_INSPECTINSTRUMENT T03 on T01.FTOOLID = T03.FINTERID 
                               LEFT JOIN T_BD_UNIT T05 on T03.FUNITID = T05.FINTERID 
                               LEFT JOIN T_BD_UNIT T04 on T01.FUNITID = T04.FINTERID 
                               LEFT JOIN T_BD_OPERATORENTRY T06 on T01.FINSPERSONID = T06.FDETAILID ";

		/// <summary>
		/// Sub-lines under each inspection line. FCOLOR is computed from FQCRESULT: '2' gives '1',
		/// '1' gives '4', and any other value gives an empty string. GetQualityBills fetches these
		/// by bill FINTERID and attaches them to lines by FBODYID.
		/// </summary>
		private string entryAndEntrySQL = @" select  T01.*,
                              case FQCRESULT when '2' then '1' when '1' then '4' else '' end as FCOLOR ,
                               T02.FNUMBER as FQCITEMNUMBER , T02.FNAME as FQCITEMNAME ,
                               T03.FNUMBER as FTOOLUNITNUMBER , T03.FNAME as FTOOLUNITNAME ,
                               T04.FNUMBER as FUNITNUMBER , T04.FNAME as FUNITNAME 
                               from T_SFC_QUALITY_ENTRY_ENTRY T01
                               LEFT JOIN T_QM_INSPECTITEM T02 on T01.FQCITEMID = T02.FINTERID 
                               LEFT JOIN T_BD_UNIT T03 on T01.FTOOLUNITID = T03.FINTERID 
                               LEFT JOIN T_BD_UNIT T04 on T01.FUNITID = T04.FINTERID ";

		/// <summary>
		/// Bad-item rows of a bill, with unit, material and bad-reason codes and names joined in.
		/// </summary>
		private string badBarcodeSQL = @" select  T01.*,
                               T02.FNUMBER as FUNITNUMBER , T02.FNAME as FUNITNAME ,
                               T03.FNUMBER as FMATERIALNUMBER , T03.FNAME as FMATERIALNAME ,
                               T04.FNUMBER as FBADRSONNUMBER , T04.FNAME as FBADRSONNAME 
                               from T_SFC_QUALITY_BADNESS T01
                               LEFT JOIN T_BD_UNIT T02 on T01.FUNITID = T02.FINTERID 
                               LEFT JOIN T_BD_MATERIAL T03 on T01.FMATERIALID = T03.FINTERID 
                               LEFT JOIN T_QM_BADREASONS T04 on T01.FBADRSONID = T04.FINTERID ";

		/// <summary>
		/// Destroyed-item rows of a bill, with material and unit codes and names joined in.
		/// </summary>
		private string destroyBarcodeSQL = @" select  T01.*,
                               T02.FNUMBER as FMATERIALNUMBER , T02.FNAME as FMATERIALNAME ,
                               T03.FNUMBER as FUNITNUMBER , T03.FNAME as FUNITNAME 
                               from T_SFC_QUALITY_DESTROY T01
                               LEFT JOIN T_BD_MATERIAL T02 on T01.FMATERIALID = T02.FINTERID 
                               LEFT JOIN T_BD_UNIT T03 on T01.FUNITID = T03.FINTERID ";
		/// <summary>
		/// Has no filter; GetQualityBills loads the whole table and matches rows to each head's
		/// FINSSOLUID in memory.
		/// </summary>
		private string standardFileSQL =  @" select  T01.*
                               from T_BD_MCHECKTYPEFILE T01";
		/// <summary>
		/// Inspection file rows of a bill; they are filtered by FINTERID when used.
		/// </summary>
		private string checkFileSQL = @" select  T01.*
                               from T_SFC_QUALITY_ENTRY2 T01";

		public QualityCheckRepository()
		{

		}

		/// <summary>
		/// Returns a JObject holding QualityData, an array of head rows only (child lists are not
		/// loaded), and DelayDay, a setting chosen by FLAUTYPE. Each non-empty filter in the
		/// request adds one AND condition with its own named parameter. Any failure is rethrown as
		/// O3AppException with code 500 and the original exception text.
		/// </summary>
		public async Task<object> SearchQualityBill(JObject request)
		{
			JObject jsonObject = new JObject();
			try
			{
				using (var context = new APPServerContext(this.LoginInfo.DBAias, this.LoginInfo.UserID))
				{
					string FCOMPANYID = TypeExtend.ToStringEx(request["FCOMPANYID"]);
					string FMATERIALID = TypeExtend.ToStringEx(request["FMATERIALID"]);
					string RESOURCENUMBER = TypeExtend.ToStringEx(request["RESOURCENUMBER"]);
					string FPROCESSID = TypeExtend.ToStringEx(request["FPROCESSID"]);
					string FFLOWCARDNUMBER = TypeExtend.ToStringEx(request["FFLOWCARDNUMBER"]);
					DateTime? FSTARTTIME = TypeExtend.ToDateTime(request["FSTARTTIME"]);
					DateTime? FENDTIME = TypeExtend.ToDateTime(request["FENDTIME"]);
					string FLAUTYPE = TypeExtend.ToStringEx(request["FLAUTYPE"]);
					string sqlWhere = string.Empty;
					// WHERE 1=1 lets every optional filter below begin with AND, whichever filters
					// are present.
					string sql = string.Format(@"SELECT * FROM ({0}) T WHERE 1=1 ", headSQL);
					List<DbParameter> parameters = new List<DbParameter>();

					//过滤条件
					if (!StringExtensions.IsNullOrEmpty(FCOMPANYID))
					{
						// The same name from GetDBParName goes into both the SQL text and the
						// parameter, so the placeholder and its value always match.
						sql = $" {sql} AND FCOMPANYID={context.GetDBParName("@FCOMPANYID")} ";
						parameters.Add(context.CreateParameter(context.GetDBParName("@FCOMPANYID"), FCOMPANYID));
					}
					if (!StringExtensions.IsNullOrEmpty(FMATERIALID))
					{
						sql = $" {sql} AND FMATERIALID={context.GetDBParName("@FMATERIALID")} ";
						parameters.Add(context.CreateParameter(context.GetDBParName("@FMATERIALID"), FMATERIALID));
					}
					// Compares against the joined resource code FRESOURCENUMBER, not an id column.
					if (!StringExtensions.IsNullOrEmpty(RESOURCENUMBER))
					{
						sql = $" {sql} AND FRESOURCENUMBER={context.GetDBParName("@RESOURCENUMBER")} ";
						parameters.Add(context.CreateParameter(context.GetDBParName("@RESOURCENUMBER"), RESOURCENUMBER));
					}
					if (!StringExtensions.IsNullOrEmpty(FPROCESSID))
					{
						sql = $" {sql} AND FPROCESSID={context.GetDBParName("@FPROCESSID")} ";
						parameters.Add(context.CreateParameter(context.GetDBParName("@FPROCESSID"), FPROCESSID));
					}
					// The flow-card number from the request is matched against the bill's
					// FSRCBILLNO column.
					if (!StringExtensions.IsNullOrEmpty(FFLOWCARDNUMBER))
					{
						sql = $" {sql} AND FSRCBILLNO={context.GetDBParName("@FFLOWCARDNUMBER")} ";
						parameters.Add(context.CreateParameter(context.GetDBParName("@FFLOWCARDNUMBER"), FFLOWCARDNUMBER));
					}
					// Both date bounds on C_YMD are inclusive, and each is applied only when its
					// request value converts to a DateTime.
					if (FSTARTTIME.HasValue)
					{
						sql = $" {sql} AND C_YMD>={context.GetDBParName("@FSTARTTIME")} ";
						parameters.Add(context.CreateParameter(context.GetDBParName("@FSTARTTIME"), FSTARTTIME.Value));
					}
					if (FENDTIME.HasValue)
					{
						sql = $" {sql} AND C_YMD<={context.GetDBParName("@FENDTIME")} ";
						parameters.Add(context.CreateParameter(context.GetDBParName("@FENDTIME"), FENDTIME.Value));
					}
					// FLAUTYPE filters the bills and also picks the delay setting in the switch
					// below.
					if (!StringExtensions.IsNullOrEmpty(FLAUTYPE))
					{
						sql = $" {sql} AND FLAUTYPE={context.GetDBParName("@FLAUTYPE")} ";
						parameters.Add(context.CreateParameter(context.GetDBParName("@FLAUTYPE"), FLAUTYPE));
					}

					Hashtable result;
					decimal delayDay;
					// "1", "3" and "5" each read their own setting. Any other value, including an
					// empty FLAUTYPE, falls back to FirstInsDelay. The Hashtable is read under the
					// same key that starts the string passed to PBValue.
					switch (FLAUTYPE)
					{
						case "1":
							result = context.PBValue("FirstInsDelay,C,;");
							delayDay = TypeExtend.ToDecimal(result["FirstInsDelay"]);
							break;
						case "3":
							result = context.PBValue("PatrolInsDelay,C,;");
							delayDay = TypeExtend.ToDecimal(result["PatrolInsDelay"]);
							break;
						case "5":
							result = context.PBValue("SpotInsDelay,C,;");
							delayDay = TypeExtend.ToDecimal(result["SpotInsDelay"]);
							break;
						default:
							result = context.PBValue("FirstInsDelay,C,;");
							delayDay = TypeExtend.ToDecimal(result["FirstInsDelay"]);
							break;
					}

					// 获取质检单
					List<T_SFC_QUALITY> qualityBills = await context.Database.SqlQueryAsync<T_SFC_QUALITY>(sql, parameters.ToArray());

					JArray resultQualitys = new JArray();
					foreach (T_SFC_QUALITY bill in qualityBills)
					{
						// Each bill is serialized with Json.NET and parsed back, giving one
						// JObject per bill for the JArray.
						resultQualitys.Add(JObject.Parse(JsonConvert.SerializeObject(bill)));
					}

					jsonObject.Add("QualityData", resultQualitys);
					jsonObject.Add("DelayDay", delayDay);

					// The return happens inside the using block, so the context is disposed after
					// the JObject is built.
					return jsonObject;
				}
			}
			catch (Exception ex)
			{
				throw new O3AppException($"查询质检单出错\n{TypeExtend.ToStringEx(ex)}", 500);
			}
		}

		/// <summary>
		/// Loads one bill by the request's FINTERID, with all child lists attached. The method has
		/// no await, so it runs synchronously and returns a completed task. The result is the list
		/// from GetQualityBills, which is empty when no head matches.
		/// </summary>
		public async Task<object> GetQualityBill(JObject request)
		{
			try
			{
				using (var context = new APPServerContext(this.LoginInfo.DBAias, this.LoginInfo.UserID))
				{
					List<string> finterids = new List<string>()
					{
						TypeExtend.ToStringEx(request["FINTERID"]),
					};
					return this.GetQualityBills(finterids,context);
				}
			}
			catch (Exception ex)
			{
				throw new O3AppException($"获取质检单出错\n{TypeExtend.ToStringEx(ex)}", 500);
			}

		}

		/// <summary>
		/// Runs SaveBill inside a transaction. The commit is reached only if SaveBill finishes; any
		/// exception skips it and is rethrown as O3AppException with code 500.
		/// </summary>
		public async Task<object> SaveQualityBill(T_SFC_QUALITY bill)
		{
			try
			{
				using (var context = new APPServerContext(this.LoginInfo.DBAias, this.LoginInfo.UserID))
				{
					await context.Database.BeginTransactionAsync().ConfigureAwait(false);

					await this.SaveBill(bill, context);

					await context.Database.CommitTransactionAsync().ConfigureAwait(false);

					return true;
				}
			}
			catch (Exception ex)
			{
				throw new O3AppException($"保存质检单出错\n{TypeExtend.ToStringEx(ex)}", 500);
			}
		}

		/// <summary>
		/// Marks the bill complete, stamping the current user as submitter, confirmer and checker,
		/// with DateTime.Now read separately for each date. InspectionCompleted then creates the
		/// barcode rows and fills missing barcodes on the bad and destroy rows. SaveBill stores the
		/// head and all children, both in one transaction. Exceptions are not wrapped here; the
		/// finally block only disposes the context.
		/// </summary>
		public async Task<object> QualityBillInspectionCompleted(T_SFC_QUALITY bill)
		{
			APPServerContext context = new APPServerContext(this.LoginInfo.DBAias, this.LoginInfo.UserID);

			try
			{
				bill.FQCSTATE = "3";
				bill.FSUBMITID = this.LoginInfo.UserID;
				bill.FSUBMITDATE = DateTime.Now;
				bill.FSUREID = this.LoginInfo.UserID;
				bill.FSUREDATE = DateTime.Now;
				bill.FCHECKERID = this.LoginInfo.UserID;
				bill.FCHECKDATE = DateTime.Now;
				bill.FSTATUS = 40;

				// The transaction starts after the in-memory stamping, so both database steps
				// below are committed together or not at all.
				await context.Database.BeginTransactionAsync().ConfigureAwait(false);

				await this.InspectionCompleted(bill, context);
				await this.SaveBill(bill, context);

				await context.Database.CommitTransactionAsync().ConfigureAwait(false);

				return true;
			}
			finally
			{
				context?.Dispose();
			}
		}

		/// <summary>
		/// Returns lookup data for one field of a form. Three field names map to fixed lookup forms
		/// and fixed write-back maps. Any other field is resolved from the form's template rows
		/// whose FLOOKUPCTLTYPE is 3, taking FLOOKUPCLASSID and FWINSETVAR. An empty filterValue is
		/// passed on as null, which means no filter.
		/// </summary>
		public async Task<object> OpenWin(JObject request)
		{
			APPServerContext context = new APPServerContext(this.LoginInfo.DBAias, this.LoginInfo.UserID);

			try
			{
				// This template query runs for every call, though only the default branch reads
				// its rows.
				DataTable SYS_BILLTEMPLATE3 = context.Database.SqlQuery($@"SELECT T01.* FROM SYS_BILLTEMPLATEENTRY2 T01 LEFT JOIN SYS_BILLTEMPLATE T02 ON T01.FINTERID=T02.FINTERID WHERE T02.FNUMBER={context.GetDBParName("@PrgKey")} AND FLOOKUPCTLTYPE=3 ORDER BY T01.FSHOWINDEX", context.CreateParameter(context.GetDBParName("@PrgKey"), TypeExtend.ToStringEx(request["PrgKey"])));

				string openWinPrgKey = TypeExtend.ToStringEx(request["PrgKey"]);
				switch (TypeExtend.ToStringEx(request["openWinNumber"]))
				{
					case "FPROCESSNUMBER":
						{
							openWinPrgKey = "SFC_PROCESS";
							// The write-back map has the form billField=lookupColumn separated by
							// ';'. Here a search on FPROCESSNUMBER filters the lookup's FNUMBER
							// column, and on selection FINTERID, FNUMBER and FNAME fill
							// FPROCESSID, FPROCESSNUMBER and FPROCESSNAME.
							string winSetVar = "FPROCESSID=FINTERID;FPROCESSNUMBER=FNUMBER;FPROCESSNAME=FNAME";
							return OpenWin(openWinPrgKey, context, TypeExtend.ToStringEx(request["openWinNumber"]), StringExtensions.IsNullOrEmpty(TypeExtend.ToStringEx(request["filterValue"])) ? null : TypeExtend.ToStringEx(request["filterValue"]), winSetVar);
						}
					case "FCOMPANYNAME":
						{
							openWinPrgKey = "ORG_Organizations";
							string winSetVar = "FCOMPANYID=FINTERID;FCOMPANYNAME=FNAME";
							return OpenWin(openWinPrgKey, context, TypeExtend.ToStringEx(request["openWinNumber"]), StringExtensions.IsNullOrEmpty(TypeExtend.ToStringEx(request["filterValue"])) ? null : TypeExtend.ToStringEx(request["filterValue"]), winSetVar);
						}
					case "FRESOURCENUMBER":
						{
							openWinPrgKey = "ENG_Resource";
							string winSetVar = "FRESOURCEID=FINTERID;FRESOURCENUMBER=FNUMBER;FRESOURCENAME=FNAME";
							return OpenWin(openWinPrgKey, context, TypeExtend.ToStringEx(request["openWinNumber"]), StringExtensions.IsNullOrEmpty(TypeExtend.ToStringEx(request["filterValue"])) ? null : TypeExtend.ToStringEx(request["filterValue"]), winSetVar);
						}
					default:
						// string.Equals is ordinal and case-sensitive, so openWinNumber must match
						// FFIELDNAMEAS exactly.
						DataRow para = SYS_BILLTEMPLATE3.Rows.Cast<DataRow>().FirstOrDefault(o => TypeExtend.ToStringEx(o["FFIELDNAMEAS"]).Equals(TypeExtend.ToStringEx(request["openWinNumber"])));
						if (para == null)
						{
							// Raised when the requested field has no lookup template row; the
							// finally block still disposes the context.
							throw new Exception("开窗参数不存在");
						}
						openWinPrgKey = TypeExtend.ToStringEx(para["FLOOKUPCLASSID"]);

						return OpenWin(openWinPrgKey, context, TypeExtend.ToStringEx(request["openWinNumber"]), StringExtensions.IsNullOrEmpty(TypeExtend.ToStringEx(request["filterValue"])) ? null : TypeExtend.ToStringEx(request["filterValue"]), TypeExtend.ToStringEx(para["FWINSETVAR"]));
				}
			}
			finally
			{
				context?.Dispose();
			}
		}
		#region private method
		private List<T_SFC_QUALITY> GetQualityBills(List<string> finterids, APPServerContext context)
		{
			string idNames = string.Join(",", finterids.Select((o, i) => context.GetDBParName("@FINTERID" + i)));
			Func<object[]> idParameters = () => finterids.Select((o, i) => (object)context.CreateParameter(context.GetDBParName("@FINTERID" + i), o ?? string.Empty)).ToArray();

			List<T_SFC_QUALITY> heads = context.Database.SqlQuery<T_SFC_QUALITY>("SELECT * FROM (" + headSQL + ") T WHERE FINTERID IN (" + idNames + ")", idParameters());
			// Lines, sub-lines, bad, destroy and file rows are ordered by FENTRYID. The Where
			// calls below keep that order in each attached list.
			List<T_SFC_QUALITY_ENTRY> entrys = context.Database.SqlQuery<T_SFC_QUALITY_ENTRY>("SELECT * FROM (" + entrySQL + ") T WHERE FINTERID IN (" + idNames + ") ORDER BY FENTRYID", idParameters());
			List<T_SFC_QUALITY_ENTRY_ENTRY> entryAndEntrys = context.Database.SqlQuery<T_SFC_QUALITY_ENTRY_ENTRY>("SELECT * FROM (" + entryAndEntrySQL + ") T WHERE FINTERID IN (" + idNames + ") ORDER BY FENTRYID", idParameters());

			List<T_SFC_QUALITY_BADNESS> badBarcodes = context.Database.SqlQuery<T_SFC_QUALITY_BADNESS>("SELECT * FROM (" + badBarcodeSQL + ") T WHERE FINTERID IN (" + idNames + ") ORDER BY FENTRYID", idParameters());
			List<T_SFC_QUALITY_DESTROY> destroyBarcodes = context.Database.SqlQuery<T_SFC_QUALITY_DESTROY>("SELECT * FROM (" + destroyBarcodeSQL + ") T WHERE FINTERID IN (" + idNames + ") ORDER BY FENTRYID", idParameters());

			// Fetched without a filter and matched to each head by FINSSOLUID rather than by
			// FINTERID.
			List<T_BD_MCHECKTYPEFILE> standardFiles = context.Database.SqlQuery<T_BD_MCHECKTYPEFILE>(standardFileSQL);
			List<T_SFC_QUALITY_ENTRY2> insfiles = context.Database.SqlQuery<T_SFC_QUALITY_ENTRY2>("SELECT * FROM (" + checkFileSQL + ") T WHERE FINTERID IN (" + idNames + ") ORDER BY FENTRYID", idParameters());
			foreach (T_SFC_QUALITY head in heads)
			{
				// Children are grouped in memory: most lists by the head's FINTERID, and sub-lines
				// by FBODYID equal to their line's FDETAILID.
				head.ENTRYS = entrys.Where(o => o.FINTERID.Equals(head.FINTERID)).ToList();
				foreach (T_SFC_QUALITY_ENTRY entry in head.ENTRYS)
				{
					entry.ENTRYANDENTRYS= entryAndEntrys.Where(o => o.FBODYID.Equals(entry.FDETAILID)).ToList();
				}
				head.BADBARCODES= badBarcodes.Where(o => o.FINTERID.Equals(head.FINTERID)).ToList();
				head.DESTROYBARCODES = destroyBarcodes.Where(o => o.FINTERID.Equals(head.FINTERID)).ToList();
				head.STANDARDFILES = standardFiles.Where(o => o.FINTERID.Equals(head.FINSSOLUID)).ToList();
				head.INSFILES = insfiles.Where(o => o.FINTERID.Equals(head.FINTERID)).ToList();
			}
			return heads;
		}

		/// <summary>
		/// Overwrites a stored bill in one batch. It deletes all five child tables' rows for the
		/// bill, updates the head row and re-inserts every child, so children removed on the client
		/// are gone afterwards. The head is only updated, never inserted. The caller supplies the
		/// transaction.
		/// </summary>
		private async Task<bool> SaveBill(T_SFC_QUALITY bill, APPServerContext context)
		{
			try
			{
				// Stamps the current time and user on the bill. UpdateSQL writes every head
				// property that matches a column, so these values are saved too.
				bill.M_YMD = DateTime.Now;
				bill.M_USER = this.LoginInfo.UserID;

				string FINTERID = bill.FINTERID;
				// A line without FDETAILID gets a new GUID string, also copied to UID. This must
				// happen before its sub-lines are visited, because they take FBODYID from it.
				// Lines themselves keep whatever FINTERID they arrived with.
				foreach (T_SFC_QUALITY_ENTRY entry in bill.ENTRYS)
				{
					string FDETAILID = entry.FDETAILID;
					if (StringExtensions.IsNullOrEmpty(entry.FDETAILID))
					{
						FDETAILID = Guid.NewGuid().ToString();
						entry.FDETAILID = FDETAILID;
						entry.UID = FDETAILID;
					}
					foreach (T_SFC_QUALITY_ENTRY_ENTRY entryAndEntry in entry.ENTRYANDENTRYS)
					{
						// Sub-lines always get the bill's FINTERID and their parent line's
						// FDETAILID as FBODYID. GetQualityBills relies on both: it fetches
						// sub-lines by FINTERID and groups them by FBODYID.
						entryAndEntry.FINTERID = FINTERID;
						if (StringExtensions.IsNullOrEmpty(entryAndEntry.FDETAILID))
						{
							string entryAndEntryDetailid = Guid.NewGuid().ToString();
							entryAndEntry.FDETAILID = entryAndEntryDetailid;
							entryAndEntry.UID = entryAndEntryDetailid;
						}
						entryAndEntry.FBODYID = FDETAILID;
					}
				}
				// Bad, destroy and file rows only get an id when they lack one; their FINTERID is
				// left as supplied.
				foreach (T_SFC_QUALITY_BADNESS bad in bill.BADBARCODES)
				{
					string FDETAILID = string.Empty;
					if (StringExtensions.IsNullOrEmpty(bad.FDETAILID))
					{
						FDETAILID = Guid.NewGuid().ToString();
						bad.FDETAILID = FDETAILID;
						bad.UID = FDETAILID;
					}
				}
				foreach (T_SFC_QUALITY_DESTROY destroy in bill.DESTROYBARCODES)
				{
					string FDETAILID = string.Empty;
					if (StringExtensions.IsNullOrEmpty(destroy.FDETAILID))
					{
						FDETAILID = Guid.NewGuid().ToString();
						destroy.FDETAILID = FDETAILID;
						destroy.UID = FDETAILID;
					}
				}
				foreach (T_SFC_QUALITY_ENTRY2 file in bill.INSFILES)
				{
					string FDETAILID = string.Empty;
					if (StringExtensions.IsNullOrEmpty(file.FDETAILID))
					{
						FDETAILID = Guid.NewGuid().ToString();
						file.FDETAILID = FDETAILID;
						file.UID = FDETAILID;
					}
				}
				// WHERE 1=0 returns no rows, only each table's column list. These lists decide
				// which properties UpdateSQL and InsertSQL write.
				List<string> sqls = new List<string>()
				{
					"SELECT * FROM T_SFC_QUALITY WHERE 1=0;",
					"SELECT * FROM T_SFC_QUALITY_ENTRY WHERE 1=0;",
					"SELECT * FROM T_SFC_QUALITY_BADNESS WHERE 1=0;",
					"SELECT * FROM T_SFC_QUALITY_DESTROY WHERE 1=0;",
					"SELECT * FROM T_SFC_QUALITY_ENTRY2 WHERE 1=0;",
					"SELECT * FROM T_SFC_QUALITY_ENTRY_ENTRY WHERE 1=0;"
				};
				// Tables come back in list order, and the indexes 0 to 5 used below depend on that
				// order.
				DataSet templateSet = context.Database.SqlQuery(sqls);
				List<BaseQuality> bills = new List<BaseQuality>();
				bills.Add(bill);

				List<System.Data.Common.DbParameter> paramers = new List<System.Data.Common.DbParameter>();

				StringBuilder sqlBuilder = new StringBuilder();
				string headKey = "FINTERID";

				// A single @FINTERID parameter is shared by all five DELETE statements.
				paramers.Add(context.CreateParameter(context.GetDBParName("@FINTERID"), bill.FINTERID));

				sqlBuilder.Append("DELETE FROM T_SFC_QUALITY_ENTRY WHERE FINTERID = " + context.GetDBParName("@FINTERID") + ";");
				sqlBuilder.Append("DELETE FROM T_SFC_QUALITY_ENTRY_ENTRY WHERE FINTERID = " + context.GetDBParName("@FINTERID") + ";");
				sqlBuilder.Append("DELETE FROM T_SFC_QUALITY_BADNESS WHERE FINTERID = " + context.GetDBParName("@FINTERID") + ";");
				sqlBuilder.Append("DELETE FROM T_SFC_QUALITY_DESTROY WHERE FINTERID = " + context.GetDBParName("@FINTERID") + ";");
				sqlBuilder.Append("DELETE FROM T_SFC_QUALITY_ENTRY2 WHERE FINTERID = " + context.GetDBParName("@FINTERID") + ";");


				// The head update is appended after the deletes, and the inserts follow it in the
				// same batch.
				sqlBuilder.Append(this.UpdateSQL(templateSet.Tables[0], headKey, bills, context, paramers));
				// For these three tables the parameter prefix is the table name itself, e.g.
				// @T_SFC_QUALITY_BADNESS2_5 for row 2, column 5.
				sqlBuilder.Append(this.InsertSQL(templateSet.Tables[1], "T_SFC_QUALITY_ENTRY", "T_SFC_QUALITY_ENTRY", bill.ENTRYS.Cast<BaseQuality>().ToList(), context, paramers));
				sqlBuilder.Append(this.InsertSQL(templateSet.Tables[2], "T_SFC_QUALITY_BADNESS", "T_SFC_QUALITY_BADNESS", bill.BADBARCODES.Cast<BaseQuality>().ToList(), context, paramers));
				sqlBuilder.Append(this.InsertSQL(templateSet.Tables[3], "T_SFC_QUALITY_DESTROY", "T_SFC_QUALITY_DESTROY", bill.DESTROYBARCODES.Cast<BaseQuality>().ToList(), context, paramers));
				// The parameter prefix differs from the table name for the same reason:
				// @T_SFC_QUALITY_ENTRY2 plus 0_0 would equal @T_SFC_QUALITY_ENTRY plus row 20,
				// column 0.
				sqlBuilder.Append(this.InsertSQL(templateSet.Tables[4], "T_SFC_QUALITY_ENTRY2", "T_SFC_QUALITY_INSFILES", bill.INSFILES.Cast<BaseQuality>().ToList(), context, paramers));

				for (int i = 0; i < bill.ENTRYS.Count; i++)
				{
					sqlBuilder.Append(this.InsertSQL(templateSet.Tables[5], "T_SFC_QUALITY_ENTRY_ENTRY", $@"T_SFC_QUALITY_ENTRY_ENTRY{i}_", bill.ENTRYS[i].ENTRYANDENTRYS.Cast<BaseQuality>().ToList(), context, paramers));
				}
				if (!StringExtensions.IsNullOrEmpty(TypeExtend.ToStringEx(sqlBuilder)))
				{
					// The whole batch of deletes, update and inserts runs as one command with the
					// collected parameters.
					await context.Database.SqlNonQueryAsync(sqlBuilder.ToString(), paramers.ToArray());
				}

			}
			catch (Exception ex)
			{
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Creates barcode records for the bill's bad and destroyed items, using the source
		/// flow-card entry joined to its flow card, production order line, sales order and
		/// material. Rows without a barcode get a generated work-in-process code, written back onto
		/// the bill row. Rows that already have a barcode instead get FQUALITYSTATUS set to '1' in
		/// T_SFC_BARCODESN. Every destroy row also gets a barcode master row and a linked entry
		/// row.
		/// </summary>
		private async Task<bool> InspectionCompleted(T_SFC_QUALITY bill, APPServerContext context)
		{
			DataTable flowcardEntryTable = context.Database.SqlQuery(@"SELECT T01.*,T01.FUNITID ,T02.FUNITID AS FPRODUCTUNITID,T02.*,t02.FAUXQTY AS FHEADQTY ,T02.FCOMPANYID AS FHEADCOMPANYID        
                                                                                 ,T03.FBASEUNITID,T03.FAUXPROPID,T03.FORDERDETAILID,T03.FORDERENTRYID,T03.FORDERINTERID         
                                                                                ,T04.FCUSTOMERID,T05.FBARTYPE  FROM T_SFC_FLOWCARDENTRY T01                            
                                                                                LEFT JOIN T_SFC_FLOWCARD T02 ON T01.FINTERID = T02.FINTERID                           
                                                                                LEFT JOIN T_PRD_MOENTRY T03 ON T02.FMODETAILID = T03.FDETAILID                                
                                                                                LEFT JOIN T_SAL_ORDER T04 ON T04.FINTERID = T03.FORDERINTERID
                                                                                LEFT JOIN T_BD_MATERIAL T05 ON T05.FINTERID = T01.FPRODUCTID
                                                                                WHERE t01.FDETAILID=" + context.GetDBParName("@FSRCDETAILID") + @";", context.CreateParameter(context.GetDBParName("@FSRCDETAILID"), TypeExtend.ToStringEx(bill.FSRCDETAILID)));

			// Empty queries give the three target tables' schemas. New rows are added to these
			// tables and inserted with every column at the end.
			DataTable T_SFC_BARCODEWIP = context.Database.SqlQuery("SELECT * FROM T_SFC_BARCODEWIP WHERE 1=0");

			DataTable T_BD_BARCODERS = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS WHERE 1=0");

			DataTable T_BD_BARCODERS2 = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS2 WHERE 1=0");


			// Stays null when FSRCDETAILID matches no flow-card entry. The branches below index it
			// directly, so they need a match.
			DataRow flowcardEntryRow = null;
			if (flowcardEntryTable != null && flowcardEntryTable.Rows.Count > 0)
			{
				flowcardEntryRow = flowcardEntryTable.Rows[0];
			}

			StringBuilder sqlBuilder = new StringBuilder();
			List<DbParameter> parameters = new List<DbParameter>();
			int i = 0;

			// FSTOCKSTATUS on new barcode master rows is 1 when DefaultInStock is present and
			// true, and 0 otherwise.
			int stockStatus = 0;
			Hashtable hashtable = context.PBValue("DefaultInStock, L, N; ");
			if (hashtable.ContainsKey("DefaultInStock"))
			{
				if (TypeExtend.ToBoolean(hashtable["DefaultInStock"]))
				{
					stockStatus = 1;
				}
			}

			#region 不良品类条码处理
			decimal sumBadQty = 0;
			for (i = 0; i < bill.BADBARCODES.Count; i++)
			{
				#region 非条码生成在制条码
				sumBadQty += bill.BADBARCODES[i].FQTY;

				string barcode = bill.BADBARCODES[i].FBARCODE;

				// No barcode: a WIP row with FBARTYPE 2 is built from the flow-card entry, and its
				// code comes from CreateBarCodeNo.
				if (StringExtensions.IsNullOrEmpty(bill.BADBARCODES[i].FBARCODE))
				{
					DataRow wipRow = T_SFC_BARCODEWIP.NewRow();
					T_SFC_BARCODEWIP.Rows.Add(wipRow);
					wipRow["FINTERID"] = Guid.NewGuid();
					wipRow["FBARSTATUS"] = 1;
					wipRow["FREPORTNO"] = "";
					wipRow["FDATE"] = DateTime.Now.Date;
					wipRow["FFLOWCARDID"] = flowcardEntryRow["FINTERID"];
					wipRow["FFLOWCARDDETAILID"] = flowcardEntryRow["FDETAILID"];
					wipRow["FBARTYPE"] = 2;
					wipRow["FMOID"] = flowcardEntryRow["FMOID"];
					wipRow["FMOBILLNO"] = flowcardEntryRow["FMOBILLNO"];
					wipRow["FMODETAILID"] = flowcardEntryRow["FMODETAILID"];
					wipRow["FQTY"] = bill.BADBARCODES[i].FQTY;
					wipRow["FBADQTY"] = "";
					wipRow["FEMPID"] = "";
					wipRow["FPROCESSID"] = flowcardEntryRow["FPROCESSID"];
					wipRow["FCODE"] = flowcardEntryRow["FCODE"];
					wipRow["FNEXTPROCESSID"] = "";
					wipRow["FNEXTCODE"] = "";
					wipRow["FMATERIALID"] = flowcardEntryRow["FPRODUCTID"];
					wipRow["FUNITID"] = flowcardEntryRow["FBASEUNITID"];
					wipRow["FBATCHNO"] = flowcardEntryRow["FBATCHNO"];
					wipRow["FNOTE"] = "质检单拆分";
					wipRow["FISREPORTED"] = 0;
					wipRow["FISCHECK"] = 1;
					wipRow["FCOMPANYID"] = flowcardEntryRow["FHEADCOMPANYID"];
					barcode = CreateBarCodeNo(context, JsonOperator.JsonSerialize(new { FDATE = DateTime.Now }), "SFC_WipCode", "T_SFC_BARCODEWIP", "FWIPCODE", "", "");
					wipRow["FWIPCODE"] = barcode;
					wipRow["FQUALITYSTATUS"] = "1";
                    // Writing the code back lets the later SaveBill call store it on the bad-item
                    // row.
                    bill.BADBARCODES[i].FBARCODE = barcode;
				}
				#endregion
				else
				{
					// The prefix BADSNCODE, with the loop index, keeps these names distinct from
					// the DESTROYSNCODE names, since both loops add to one parameter list.
					string snCodeParameter = context.GetDBParName("@BADSNCODE" + TypeExtend.ToStringEx(i));
					sqlBuilder.AppendLine("UPDATE T_SFC_BARCODESN SET FQUALITYSTATUS='1' WHERE FSNCODE=" + snCodeParameter + ";");
					parameters.Add(context.CreateParameter(snCodeParameter, barcode));
				}
			}
			#endregion

			#region 不良报废类条码处理
			i = 0;
			decimal sumDestroyQty = 0;
			// Destroy rows follow the bad-row pattern, but every destroy row, with or without a
			// barcode, also gets a T_BD_BARCODERS row and a T_BD_BARCODERS2 row.
			for (i = 0; i < bill.DESTROYBARCODES.Count; i++)
			{
				#region 1非条码生成在制条码 2生成条码
				sumDestroyQty += bill.DESTROYBARCODES[i].FQTY;

				string barcode = bill.DESTROYBARCODES[i].FBARCODE;

				if (StringExtensions.IsNullOrEmpty(bill.DESTROYBARCODES[i].FBARCODE))
				{
					DataRow wipRow = T_SFC_BARCODEWIP.NewRow();
					T_SFC_BARCODEWIP.Rows.Add(wipRow);
					wipRow["FINTERID"] = Guid.NewGuid();
					wipRow["FBARSTATUS"] = 1;
					wipRow["FREPORTNO"] = "";
					wipRow["FDATE"] = DateTime.Now.Date;
					wipRow["FFLOWCARDID"] = flowcardEntryRow["FINTERID"];
					wipRow["FFLOWCARDDETAILID"] = flowcardEntryRow["FDETAILID"];
					wipRow["FBARTYPE"] = 2;
					wipRow["FMOID"] = flowcardEntryRow["FMOID"];
					wipRow["FMOBILLNO"] = flowcardEntryRow["FMOBILLNO"];
					wipRow["FMODETAILID"] = flowcardEntryRow["FMODETAILID"];
					wipRow["FQTY"] = bill.DESTROYBARCODES[i].FQTY;
					wipRow["FBADQTY"] = "";
					wipRow["FEMPID"] = "";
					wipRow["FPROCESSID"] = flowcardEntryRow["FPROCESSID"];
					wipRow["FCODE"] = flowcardEntryRow["FCODE"];
					wipRow["FNEXTPROCESSID"] = "";
					wipRow["FNEXTCODE"] = "";
					wipRow["FMATERIALID"] = flowcardEntryRow["FPRODUCTID"];
					wipRow["FUNITID"] = flowcardEntryRow["FBASEUNITID"];
					wipRow["FBATCHNO"] = flowcardEntryRow["FBATCHNO"];
					wipRow["FNOTE"] = "质检单拆分";
					wipRow["FISREPORTED"] = 0;
					wipRow["FISCHECK"] = 1;
					wipRow["FCOMPANYID"] = flowcardEntryRow["FHEADCOMPANYID"];
					barcode = CreateBarCodeNo(context, JsonOperator.JsonSerialize(new { FDATE = DateTime.Now }), "SFC_WipCode", "T_SFC_BARCODEWIP", "FWIPCODE", "", "");
					wipRow["FWIPCODE"] = barcode;
					// Unlike a bad-item WIP row, this row sets FWIPSTATUS to 4 and leaves
					// FQUALITYSTATUS unset.
					wipRow["FWIPSTATUS"] = 4;
                    bill.DESTROYBARCODES[i].FBARCODE = barcode;

					// FID is the FINTERID shared by the master row and its T_BD_BARCODERS2 row,
					// which links the two.
					string FID = TypeExtend.ToStringEx(Guid.NewGuid());

					// Rounds up to a whole quantity: FQTY 10 with FUNITCONVERT 4 gives 2.5, stored
					// as 3. A zero FUNITCONVERT makes the decimal division throw
					// DivideByZeroException.
					decimal fqty = Math.Ceiling(bill.DESTROYBARCODES[i].FQTY / TypeExtend.ToDecimal(flowcardEntryRow["FUNITCONVERT"]));

					DataRow barcodes = T_BD_BARCODERS.NewRow();
					T_BD_BARCODERS.Rows.Add(barcodes);
					barcodes["FINTERID"] = FID;
					barcodes["FQTY"] = fqty;
					barcodes["FKFDATE"] = DateTime.Now;
					barcodes["FUSEFULDATE"] = DateTime.Now;
					barcodes["FBARCODE"] = barcode;
					barcodes["FMATERIALID"] = flowcardEntryRow["FPRODUCTID"];
					barcodes["FBARTYPE"] = flowcardEntryRow["FBARTYPE"];
					barcodes["FISBOX"] = 0;
					barcodes["FLOT"] = flowcardEntryRow["FBATCHNO"].ToString();
					barcodes["FSTOCKSTATUS"] = stockStatus;
					// Computed by GetMaterQty2 from the material, the flow card's unit
					// (FPRODUCTUNITID), the base unit and fqty, with 6 as its last argument.
					barcodes["FBASEQTY"] = this.GetMaterQty2(context, TypeExtend.ToStringEx(barcodes["FMATERIALID"]), flowcardEntryRow["FPRODUCTUNITID"].ToString(), flowcardEntryRow["FBASEUNITID"].ToString(), fqty, 6);
					barcodes["FAUXPROPID"] = flowcardEntryRow["FAUXPROPID"].ToString();
					barcodes["FBASEUNITID"] = flowcardEntryRow["FBASEUNITID"].ToString();
					barcodes["FKID"] = "2";
					barcodes["FUNITID"] = flowcardEntryRow["FPRODUCTUNITID"].ToString();
					barcodes["FCOMPANYID"] = flowcardEntryRow["FHEADCOMPANYID"].ToString();
					barcodes["FKEEPERTYPEID"] = "ORG_Organizations";
					barcodes["FKEEPERID"] = flowcardEntryRow["FHEADCOMPANYID"].ToString();
					barcodes["FOWNERTYPEID"] = "ORG_Organizations";
					barcodes["FOWNERID"] = flowcardEntryRow["FHEADCOMPANYID"].ToString();
					barcodes["FINBOX"] = 0;


					DataRow barcodes2 = T_BD_BARCODERS2.NewRow();
					T_BD_BARCODERS2.Rows.Add(barcodes2);
					barcodes2["UID"] = TypeExtend.ToStringEx(Guid.NewGuid());
					barcodes2["FINTERID"] = FID;
					barcodes2["FBARCODE"] = barcode;
					barcodes2["FMOID"] = flowcardEntryRow["FMOID"].ToString();
					barcodes2["FMOBILLNO"] = flowcardEntryRow["FMOBILLNO"].ToString();
					barcodes2["FMODETAILID"] = flowcardEntryRow["FMODETAILID"].ToString();
					barcodes2["FCUSTID"] = flowcardEntryRow["FCUSTOMERID"].ToString();
					barcodes2["FODID"] = TypeExtend.ToStringEx(flowcardEntryRow["FORDERINTERID"]);
					barcodes2["FODDETAILID"] = TypeExtend.ToStringEx(flowcardEntryRow["FORDERDETAILID"]);
					barcodes2["FODENTRYID"] = TypeExtend.ToStringEx(flowcardEntryRow["FORDERENTRYID"]);
					barcodes2["FCOMPANYID"] = flowcardEntryRow["FCOMPANYID"].ToString();
				}
				#endregion
				else
				{
					// An existing barcode is marked with FQUALITYSTATUS '1' and then reused as-is
					// for the new master rows below; no WIP row is created.
					string snCodeParameter = context.GetDBParName("@DESTROYSNCODE" + TypeExtend.ToStringEx(i));
					sqlBuilder.AppendLine("UPDATE T_SFC_BARCODESN SET FQUALITYSTATUS='1' WHERE FSNCODE=" + snCodeParameter + ";");
					parameters.Add(context.CreateParameter(snCodeParameter, barcode));

					string FID = TypeExtend.ToStringEx(Guid.NewGuid());

					decimal fqty = Math.Ceiling(bill.DESTROYBARCODES[i].FQTY / TypeExtend.ToDecimal(flowcardEntryRow["FUNITCONVERT"]));

					DataRow barcodes = T_BD_BARCODERS.NewRow();
					T_BD_BARCODERS.Rows.Add(barcodes);
					barcodes["FINTERID"] = FID;
					barcodes["FQTY"] = fqty;
					barcodes["FKFDATE"] = DateTime.Now;
					barcodes["FUSEFULDATE"] = DateTime.Now;
					barcodes["FBARCODE"] = barcode;
					barcodes["FMATERIALID"] = flowcardEntryRow["FPRODUCTID"];
					barcodes["FBARTYPE"] = flowcardEntryRow["FBARTYPE"];
					barcodes["FISBOX"] = 0;
					barcodes["FLOT"] = flowcardEntryRow["FBATCHNO"].ToString();
					barcodes["FSTOCKSTATUS"] = stockStatus;
					barcodes["FBASEQTY"] = this.GetMaterQty2(context, TypeExtend.ToStringEx(barcodes["FMATERIALID"]), flowcardEntryRow["FPRODUCTUNITID"].ToString(), flowcardEntryRow["FBASEUNITID"].ToString(), fqty, 6);
					barcodes["FAUXPROPID"] = flowcardEntryRow["FAUXPROPID"].ToString();
					barcodes["FBASEUNITID"] = flowcardEntryRow["FBASEUNITID"].ToString();
					barcodes["FKID"] = "2";
					barcodes["FUNITID"] = flowcardEntryRow["FPRODUCTUNITID"].ToString();
					barcodes["FCOMPANYID"] = flowcardEntryRow["FHEADCOMPANYID"].ToString();
					barcodes["FKEEPERTYPEID"] = "ORG_Organizations";
					barcodes["FKEEPERID"] = flowcardEntryRow["FHEADCOMPANYID"].ToString();
					barcodes["FOWNERTYPEID"] = "ORG_Organizations";
					barcodes["FOWNERID"] = flowcardEntryRow["FHEADCOMPANYID"].ToString();
					barcodes["FINBOX"] = 0;


					DataRow barcodes2 = T_BD_BARCODERS2.NewRow();
					T_BD_BARCODERS2.Rows.Add(barcodes2);
					barcodes2["UID"] = TypeExtend.ToStringEx(Guid.NewGuid());
					barcodes2["FINTERID"] = FID;
					barcodes2["FBARCODE"] = barcode;
					barcodes2["FMOID"] = flowcardEntryRow["FMOID"].ToString();
					barcodes2["FMOBILLNO"] = flowcardEntryRow["FMOBILLNO"].ToString();
					barcodes2["FMODETAILID"] = flowcardEntryRow["FMODETAILID"].ToString();
					barcodes2["FCUSTID"] = flowcardEntryRow["FCUSTOMERID"].ToString();
					barcodes2["FODID"] = TypeExtend.ToStringEx(flowcardEntryRow["FORDERINTERID"]);
					barcodes2["FODDETAILID"] = TypeExtend.ToStringEx(flowcardEntryRow["FORDERDETAILID"]);
					barcodes2["FODENTRYID"] = TypeExtend.ToStringEx(flowcardEntryRow["FORDERENTRYID"]);
					barcodes2["FCOMPANYID"] = flowcardEntryRow["FCOMPANYID"].ToString();
				}

			}
			#endregion

			// Rows are inserted in this order: WIP rows, master rows, then master entry rows. A
			// table with no new rows adds no SQL.
			sqlBuilder.Append(this.InsertSQL(T_SFC_BARCODEWIP, "T_SFC_BARCODEWIP", "T_SFC_BARCODEWIP", context, parameters));
			sqlBuilder.Append(this.InsertSQL(T_BD_BARCODERS, "T_BD_BARCODERS", "T_BD_BARCODERS", context, parameters));
			// T_BD_BARCODERS2 rows get the prefix T_BD_BARCODERSENTRY because T_BD_BARCODERS2 plus
			// row 0, column 0 gives @T_BD_BARCODERS20_0, the same name as T_BD_BARCODERS row 20,
			// column 0. Each prefix in one batch must stay distinct this way.
			sqlBuilder.Append(this.InsertSQL(T_BD_BARCODERS2, "T_BD_BARCODERS2", "T_BD_BARCODERSENTRY", context, parameters));
			// With no bad and no destroy rows nothing is appended, so no command runs.
			if (!StringExtensions.IsNullOrEmpty(TypeExtend.ToStringEx(sqlBuilder)))
			{
				await context.Database.SqlNonQueryAsync(sqlBuilder.ToString(), parameters.ToArray());
			}
			return true;
		}

		private string UpdateSQL(DataTable table, string tableKey, List<BaseQuality> qualities, APPServerContext context, List<System.Data.Common.DbParameter> paramers)
		{

			StringBuilder sqlBuilder = new StringBuilder();

			for (int i = 0; i < qualities.Count; i++)
			{
				string headKeyName = context.GetDBParName("@headKey" + TypeExtend.ToStringEx(i));

				paramers.Add(context.CreateParameter(headKeyName, qualities[i].GetValue(tableKey)));

				sqlBuilder.Append("UPDATE T_SFC_QUALITY SET " + tableKey + "=" + headKeyName + "");

				for (int j = 0; j < table.Columns.Count; j++)
				{
					if (qualities[i].IsProperty(table.Columns[j].ColumnName) && !table.Columns[j].ColumnName.Equals(tableKey))
					{
						string parameter = context.GetDBParName("@filed" + TypeExtend.ToStringEx(i) + TypeExtend.ToStringEx(j));

						paramers.Add(context.CreateParameter(parameter, qualities[i].GetValue(table.Columns[j].ColumnName) == null ? DBNull.Value : qualities[i].GetValue(table.Columns[j].ColumnName)));

						sqlBuilder.Append(" ," + table.Columns[j].ColumnName + "=" + parameter + " ");
					}
				}

				sqlBuilder.Append(" WHERE " + tableKey + "=" + headKeyName + ";");

			}
			return TypeExtend.ToStringEx(sqlBuilder);
		}

		/// <summary>
		/// Builds a single multi-row INSERT … VALUES (…),(…) from objects, or an empty string for
		/// an empty list. The column list is collected from the first object only, so every object
		/// must expose the same properties for each tuple to line up with the columns. Names are
		/// @{prePara}{i}_{j}, with j the template column index, so skipped columns leave gaps.
		/// </summary>
		private string InsertSQL(DataTable table, string tableName, string prePara, List<BaseQuality> qualities, APPServerContext context, List<System.Data.Common.DbParameter> paramers)
		{
			if (qualities.Count > 0)
			{
				StringBuilder sqlBuilder = new StringBuilder();

				List<string> lines = new List<string>();
				List<string> columnNames = new List<string>();

				for (int i = 0; i < qualities.Count; i++)
				{
					List<string> values = new List<string>();
					for (int j = 0; j < table.Columns.Count; j++)
					{
						if (qualities[i].IsProperty(table.Columns[j].ColumnName))
						{
							string parameter = context.GetDBParName($@"@{prePara}{i}_{j}");

							paramers.Add(context.CreateParameter(parameter, qualities[i].GetValue(table.Columns[j].ColumnName) == null ? DBNull.Value : qualities[i].GetValue(table.Columns[j].ColumnName)));

							values.Add(parameter);

							if (i == 0)
							{
								columnNames.Add(table.Columns[j].ColumnName);
							}
						}
					}
					lines.Add("(" + string.Join(",", values) + ")");
				}
				sqlBuilder.Append("INSERT INTO " + tableName + "(" + string.Join(",", columnNames) + ")  VALUES " + string.Join(",", lines) + ";");
				return TypeExtend.ToStringEx(sqlBuilder);
			}
			else
			{
				return string.Empty;
			}

		}

		/// <summary>
		/// DataTable form of InsertSQL. Every column of every row is written as stored in the
		/// DataRow, with no property check. Names follow the same @{prePara}{i}_{j} pattern, so
		/// each prefix in one batch must stay distinct, as the calls in InspectionCompleted
		/// arrange.
		/// </summary>
		private string InsertSQL(DataTable dataTable, string tableName, string prePara, APPServerContext context, List<System.Data.Common.DbParameter> paramers)
		{
			if (dataTable.Rows.Count > 0)
			{
				StringBuilder sqlBuilder = new StringBuilder();

				List<string> lines = new List<string>();
				List<string> columnNames = new List<string>();

				for (int i = 0; i < dataTable.Rows.Count; i++)
				{
					List<string> values = new List<string>();
					for (int j = 0; j < dataTable.Columns.Count; j++)
					{
						string parameter = context.GetDBParName($@"@{prePara}{i}_{j}");

						paramers.Add(context.CreateParameter(parameter, dataTable.Rows[i][dataTable.Columns[j].ColumnName]));

						values.Add(parameter);

						if (i == 0)
						{
							columnNames.Add(dataTable.Columns[j].ColumnName);
						}
					}
					lines.Add("(" + string.Join(",", values) + ")");
				}
				sqlBuilder.Append("INSERT INTO " + tableName + "(" + string.Join(",", columnNames) + ")  VALUES " + string.Join(",", lines) + ";");
				return TypeExtend.ToStringEx(sqlBuilder);
			}
			else
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Reads the lookup form's header template row (FSTYPE 2), then its visible body columns
		/// ordered by FSHOWINDEX. It runs the template's stored FSQL as derived table T, adding the
		/// filter and any FORDERKEY ordering. It returns table, MappingRelation and setValue. It
		/// throws when the form or its visible column list is missing.
		/// </summary>
		private JObject OpenWin(string openWinPrgKey, APPServerContext context, string openWinNumber, string filterValue = null, string winSetVar = null)
		{
			JObject jObject = new JObject();

			DataRow SYS_BILLTEMPLATE1 = context.Database.SqlQuery("SELECT T01.* FROM SYS_BILLTEMPLATEENTRY T01 LEFT JOIN SYS_BILLTEMPLATE T02 ON T01.FINTERID=T02.FINTERID WHERE T02.FNUMBER=" + context.GetDBParName("@PrgKey") + " AND FSTYPE=2 ;", context.CreateParameter(context.GetDBParName("@PrgKey"), openWinPrgKey ?? string.Empty)).Rows.Cast<DataRow>().FirstOrDefault();

			if (SYS_BILLTEMPLATE1 == null)
			{
				throw new Exception("表单" + openWinPrgKey + "不存在");
			}

			//获取表格列名称
			DataTable SYS_BILLTEMPLATE2 = context.Database.SqlQuery("SELECT T01.* FROM SYS_BILLTEMPLATEENTRY2 T01 LEFT JOIN SYS_BILLTEMPLATE T02 ON T01.FINTERID=T02.FINTERID WHERE  T01.FBODYID=" + context.GetDBParName("@FBODYID") + " AND T01.FISVISIBLE=1 ORDER BY FSHOWINDEX;", context.CreateParameter(context.GetDBParName("@FBODYID"), TypeExtend.ToStringEx(SYS_BILLTEMPLATE1["FDETAILID"])));

			if (SYS_BILLTEMPLATE2 != null && SYS_BILLTEMPLATE2.Rows.Count > 0)
			{
				JArray headers = new JArray();
				jObject.Add("MappingRelation", headers);
				foreach (DataRow row in SYS_BILLTEMPLATE2.Rows)
				{
					JObject header = new JObject();

					// Each entry is a one-property object mapping caption to field name, so
					// duplicate captions cannot clash as keys.
					header.Add(TypeExtend.ToStringEx(row["FHEADCAPTION"]), TypeExtend.ToStringEx(row["FFIELDNAMEAS"]));
					headers.Add(header);
				}

				//设置Order
				string FORDERKEY = StringExtensions.IsNullOrEmpty(TypeExtend.ToStringEx(SYS_BILLTEMPLATE1["FORDERKEY"])) ? string.Empty : ("order by " + TypeExtend.ToStringEx(SYS_BILLTEMPLATE1["FORDERKEY"]));

				//设置where
				List<DbParameter> filterParameters = new List<DbParameter>();
				string filter = this.GetWhere(openWinNumber, filterValue, winSetVar, context, filterParameters);

				DataTable data = context.Database.SqlQuery("SELECT * FROM (" + TypeExtend.ToStringEx(SYS_BILLTEMPLATE1["FSQL"]) + ")T " + filter + " " + FORDERKEY, filterParameters.ToArray());
				// Json.NET turns the DataTable into an array of row objects, which is parsed back
				// into a JArray.
				jObject.Add("table", JArray.Parse(JsonConvert.SerializeObject(data)));

				jObject.Add("setValue", this.SetValue(winSetVar));
				return jObject;
			}
			else
			{
				throw new Exception("开窗字段列表不存在");
			}
		}

		/// <summary>
		/// Turns a write-back map into objects. For example,
		/// "FCOMPANYID=FINTERID;FCOMPANYNAME=FNAME" gives [{billObject:FCOMPANYID,
		/// tableObject:FINTERID}, {billObject:FCOMPANYNAME, tableObject:FNAME}]. Segments with no
		/// '=' or more than one are skipped, including the empty one after a trailing ';'.
		/// </summary>
		private JArray SetValue(string winSetVar)
		{

			string[] settings = winSetVar.Split(';');
			JArray setValues = new JArray();

			foreach (var columns in settings)
			{
				string[] pair = columns.Split(new string[] { "=" }, StringSplitOptions.None);

				if (pair.Length == 2)
				{
					JObject setValue = new JObject();
					setValues.Add(setValue);
					setValue.Add("billObject", pair[0]);
					setValue.Add("tableObject", pair[1]);
				}
			}
			return setValues;
		}


		private string GetWhere(string openWinNumber, string value, string winSetVar, APPServerContext context, List<DbParameter> parameters)
		{
			string strWhere = "WHERE 1=1";

			if (value != null)
			{
				string[] settings = winSetVar.Split(';');

				Dictionary<string, string> winSetVarDict = new Dictionary<string, string>();

				foreach (var columns in settings)
				{
					string[] pair = columns.Split(new string[] { "=" }, StringSplitOptions.None);

					if (pair.Length == 2)
					{
						// Dictionary.Add throws ArgumentException if the map names the same bill
						// field twice.
						winSetVarDict.Add(pair[0], pair[1]);
					}
				}
				// The indexer throws KeyNotFoundException when openWinNumber has no entry in the
				// map.
				strWhere = strWhere + " AND " + winSetVarDict[openWinNumber] + "=" + context.GetDBParName("@filterValue");
				parameters.Add(context.CreateParameter(context.GetDBParName("@filterValue"), value));
			}
			return strWhere;
		}

		#endregion
	}
}

/*
 * Handles one production report sent from a handheld device. It checks the JSON request, resolves
 * the team and shift records from the memory cache or the config service, and loads the device's
 * cached report state for the resource. It then validates the flow card and runs the report writes
 * inside one database transaction, with the path chosen by report mode. After the commit, if any
 * AutoProcessAllCancel call returned true, it reloads that resource's report from the database. On
 * success it logs and re-caches the device state; on any failure it logs the error message and
 * rethrows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Enums.ReportCodes;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
	public partial class ReportProduceService : ServiceBase<BaseEntity, IReportProduceRepository>, IReportProduceService, IService<BaseEntity>
	{
		/// <summary>
		/// Returns the ProductionAct for the reported resource, either the cached entry (with team
		/// and shift filled in) or a fresh copy reloaded from the database.
		/// </summary>
		public async Task<ProductionAct> ProcessReportServices(JObject paramaters)
		{
			// Both are created up front so the outer catch can still write a log entry when
			// validation fails before they are assigned.
			ProductionAct reportMsg = new ProductionAct();
			ReportClass reportClass = new ReportClass();
			try
			{
				// Each required key is checked in two steps, first present and then non-empty, and
				// each failure throws a 400 O3AppException with its own message.
				if (!paramaters.ContainsKey("phoneID"))
				{
					throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
				}
				if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
				{
					throw new O3AppException("【手机ID】信息为空", 400);
				}
				if (!paramaters.ContainsKey("resource"))
				{
					throw new O3AppException("【资源】传参信息错误，未定义", 400);
				}
				if (paramaters["resource"].ToStringEx().IsNullOrEmpty())
				{
					throw new O3AppException("【资源】信息为空", 400);
				}
				string teamNO = string.Empty;
				string shiftNO = string.Empty;
				if (!paramaters.ContainsKey("team"))
				{
					throw new O3AppException("【班组】传参信息错误，未定义", 400);
				}
				if (paramaters["team"].ToStringEx().IsNullOrEmpty())
				{
					throw new O3AppException("【班组】信息为空", 400);
				}
				teamNO = paramaters["team"].ToStringEx();
				if (!paramaters.ContainsKey("shift"))
				{
					throw new O3AppException("【班次】传参信息错误，未定义", 400);
				}
				if (paramaters["shift"].ToStringEx().IsNullOrEmpty())
				{
					throw new O3AppException("【班次】信息为空", 400);
				}
				shiftNO = paramaters["shift"].ToStringEx();
				if (!paramaters.ContainsKey("isClose"))
				{
					throw new O3AppException("【汇报状态】传参信息错误，未定义", 400);
				}
				int result;
				// isClose only has to parse as an integer; non-numeric text is rejected with 400.
				if (!int.TryParse(paramaters["isClose"].ToStringEx(), out result))
				{
					throw new O3AppException("【汇报状态】传参类型错误，值设定有误", 400);
				}
				// submitData and data only need to exist; data is deserialized only in report mode
				// 3.
				if (!paramaters.ContainsKey("submitData"))
				{
					throw new O3AppException("【汇报信息】传参信息错误，未定义", 400);
				}
				if (!paramaters.ContainsKey("data"))
				{
					throw new O3AppException("【汇报不良信息】传参信息错误，未定义", 400);
				}
				reportClass = paramaters["submitData"].ToObject<ReportClass>();
				List<Basic> basicDataList = null;
				if (!ReportParams.IsIni)
				{
					throw new O3AppException("系统参数加载已失效,请重新登录", 500);
				}
				// The returned dictionary must hold both the resourceID and reportID keys, since
				// the indexer throws if either is missing; the submitted FReportID must match the
				// system's report ID exactly.
				Dictionary<string, string> dictionary = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
				string resourceID = dictionary["resourceID"];
				string reportID = dictionary["reportID"];
				if (!reportID.Equals(reportClass.FReportID))
				{
					throw new O3AppException("当前资源中汇报ID和系统中汇报ID不同", 500);
				}
				Basic teamData = null;
				// teamNO was already checked non-empty above, so this branch always runs.
				if (!teamNO.IsNullOrEmpty())
				{
					// The cache key is the database alias plus the table name; on a cache miss
					// TryGetValue leaves the list null, which is replaced by an empty list.
					_cache.TryGetValue(LoginInfo.DBAias + BasicTableName.T_PRD_SHIFTGROUP.ToString(), out basicDataList);
					if (basicDataList == null)
					{
						basicDataList = new List<Basic>();
					}
					// When the cached list lacks this team code, the config service is queried
					// with basicType 8; its result replaces the local list but is not written back
					// to the cache.
					if (basicDataList.Count <= 0 || !basicDataList.Exists((Basic o) => o.FNO.Equals(teamNO)))
					{
						Dictionary<string, string> paramaters3 = new Dictionary<string, string>
						{
							{
								"basicType",
								"8"
							},
							{
								"basicNO",
								teamNO
							}
						};
						basicDataList = await _iSysConfigData.QueryALLResource(paramaters3);
					}
					// The check is repeated after the query, using an exact ordinal match on FNO,
					// so a code missing from both sources gives 404.
					if (basicDataList.Count <= 0 || !basicDataList.Exists((Basic o) => o.FNO.Equals(teamNO)))
					{
						throw new O3AppException("班组信息【" + teamNO + "】未找到", 404);
					}
					teamData = basicDataList.First((Basic o) => o.FNO.Equals(teamNO));
				}
				Basic shiftData = null;
				if (!shiftNO.IsNullOrEmpty())
				{
					// Same lookup as for the team, but against the shift table key and basicType
					// 9.
					_cache.TryGetValue(LoginInfo.DBAias + BasicTableName.T_ENG_SHIFTSLICE.ToString(), out basicDataList);
					if (basicDataList == null)
					{
						basicDataList = new List<Basic>();
					}
					if (basicDataList.Count <= 0 || !basicDataList.Exists((Basic o) => o.FNO.Equals(shiftNO)))
					{
						Dictionary<string, string> paramaters3 = new Dictionary<string, string>
						{
							{
								"basicType",
								"9"
							},
							{
								"basicNO",
								shiftNO
							}
						};
						basicDataList = await _iSysConfigData.QueryALLResource(paramaters3);
					}
					if (basicDataList.Count <= 0 || !basicDataList.Exists((Basic o) => o.FNO.Equals(shiftNO)))
					{
						throw new O3AppException("班次信息【" + shiftNO + "】未找到", 404);
					}
					shiftData = basicDataList.First((Basic o) => o.FNO.Equals(shiftNO));
				}
				// Report state is cached per device under the database alias plus phoneID; a miss
				// starts a new ReportData for the current user and time.
				string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
				if (!_cache.TryGetValue<ReportData>(cacheName, out var reportData))
				{
					reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, System.DateTime.Now);
				}
				// If the device state has no entry for this resource, only the first row loaded
				// from the database is added.
				if (!reportData.AllReport.Exists((ProductionAct o) => o.ResourcesID.Equals(resourceID)))
				{
					List<ProductionAct> nowData = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
					if (nowData == null || nowData.Count == 0)
					{
						throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
					}
					reportData.AllReport.Add(nowData[0]);
				}
				reportMsg = reportData.AllReport.FirstOrDefault((ProductionAct o) => o.ResourcesID.Equals(resourceID));
				if (reportMsg == null)
				{
					throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
				}
				// A second check that compares the system report ID with the one carried by the
				// cached entry.
				if (!reportID.IsNullOrEmpty() && !reportID.Equals(reportMsg.FReportID))
				{
					throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
				}
				// Every later read of the flow card uses row 0, so this table must come back with
				// at least one row.
				DataTable dtFlowCard = _iReportCheck.CheckFlowCardInfo(reportMsg.FCode, 0, paramaters["resource"].ToStringEx(), IsReport: true, reportClass);
				// reportMsg is the object held in reportData.AllReport, so these assignments
				// change the entry that is cached at the end.
				if (teamData != null)
				{
					reportMsg.TeamID = teamData.FID;
					reportMsg.TeamNO = teamData.FNO;
					reportMsg.TeamName = teamData.FNAME;
				}
				if (shiftData != null)
				{
					reportMsg.ShiftID = shiftData.FID;
					reportMsg.ShiftNO = shiftData.FNO;
					reportMsg.ShiftName = shiftData.FNAME;
				}
				// Flow-card report mode 4 is accepted only when work was started with input bar
				// type 3.
				if (dtFlowCard.Rows[0]["FREPORTMODE"].ToInt() == 4 && reportMsg.FInputBarType != 3)
				{
					throw new O3AppException("当前为周转码汇报，但不是以周转码开工的，请确认！", 500);
				}
				{
					// Set from AutoProcessAllCancel's result; after the commit it decides whether
					// the cached entry is reloaded from the database.
					bool isNeedRollback = false;
					using APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
					try
					{
						// All repository writes below share this transaction, so a failure in any
						// step rolls back the whole report.
						context.Database.BeginTransaction();
						// basicType 2 only creates a first-inspection bill, and only when the flow
						// card's FISHEADQC flag is set. Any other type needs a non-zero total
						// (pass 0 plus bad 0 is rejected) and an inspection status check.
						if (paramaters["basicType"].ToInt() == 2)
						{
							if (dtFlowCard.Rows[0]["FISHEADQC"].ToBoolean())
							{
								await repository.CreateFirstInspectionBillRepository(context, dtFlowCard, reportMsg, reportClass);
							}
						}
						else
						{
							if (reportClass.FPassQty + reportClass.FBadQty == 0m)
							{
								throw new O3AppException("【汇报数据】合格数+不合格数为0，不能汇报", 400);
							}
							_iReportCheck.CheckInspectionStatus(reportMsg);
						}
						Dictionary<string, object> outParam = new Dictionary<string, object>();
						DataTable snQtyInfo = new DataTable();
						// Modes 1 and 2 go to batch reporting, 3 to SN reporting and 4 to TC
						// reporting. For start modes 3 and 4 the matching pre-check fills
						// snQtyInfo; otherwise it stays an empty table.
						switch (reportMsg.FReportMode)
						{
						case 1:
						case 2:
							if (dtFlowCard.Rows[0]["FSTARTMODE"].ToInt() == 3)
							{
								snQtyInfo = _iReportCheck.DoCheckTCBeforeReport(reportMsg, reportClass, paramaters["basicType"].ToInt());
							}
							if (dtFlowCard.Rows[0]["FSTARTMODE"].ToInt() == 4)
							{
								snQtyInfo = _iReportCheck.DoCheckWipBeforeReport(reportMsg, reportClass, paramaters["basicType"].ToInt());
							}
							outParam = await repository.ProcessBatchReportRepository(context, paramaters, dtFlowCard, reportMsg, snQtyInfo, paramaters["basicType"].ToInt());
							break;
						case 3:
						{
							if (dtFlowCard.Rows[0]["FSTARTMODE"].ToInt() == 3)
							{
								snQtyInfo = _iReportCheck.DoCheckTCBeforeReport(reportMsg, reportClass, paramaters["basicType"].ToInt());
							}
							if (dtFlowCard.Rows[0]["FSTARTMODE"].ToInt() == 4)
							{
								snQtyInfo = _iReportCheck.DoCheckWipBeforeReport(reportMsg, reportClass, paramaters["basicType"].ToInt());
							}
							// In SN mode every bad-item entry's FSNCode is checked against the
							// report before anything is written.
							List<ReportBad> reportBadList = paramaters["data"].ToObject<List<ReportBad>>();
							foreach (ReportBad item2 in reportBadList)
							{
								_iReportCheck.CheckSnReport(reportMsg, reportClass, dtFlowCard, item2.FSNCode, paramaters["basicType"].ToInt());
							}
							outParam = await repository.ProcessSNReportRepository(context, paramaters, dtFlowCard, reportMsg, snQtyInfo, paramaters["basicType"].ToInt());
							break;
						}
						case 4:
							snQtyInfo = _iReportCheck.DoCheckTCBeforeReport(reportMsg, reportClass, paramaters["basicType"].ToInt());
							outParam = await repository.ProcessTCReportRepository(context, paramaters, dtFlowCard, reportMsg, snQtyInfo, paramaters["basicType"].ToInt());
							break;
						}
						// This step runs for every mode, inside the same transaction, and receives
						// the output parameters of the mode-specific step.
						await repository.CommonAfterReportRepository(context, paramaters, dtFlowCard, reportMsg, outParam);
						// Checks whether this report brings the total up to the required quantity.
						// For example, with FTOTQUAQTY 8, pass 1, bad 1 and FQTY 10, the sum is 10
						// = FQTY, so AutoProcessAllCancel runs.
						switch (reportMsg.FReportMode)
						{
						case 1:
						case 2:
							if ((dtFlowCard.Rows[0]["FSTARTMODE"].ToInt() == 3 && snQtyInfo.Rows[0]["FTOTQUAQTY"].ToDecimal() + reportClass.FPassQty + reportClass.FBadQty == snQtyInfo.Rows[0]["FQTY"].ToDecimal()) || (dtFlowCard.Rows[0]["FSTARTMODE"].ToInt() == 4 && snQtyInfo.Rows[0]["FTOTQTY"].ToDecimal() + reportClass.FPassQty + reportClass.FBadQty == snQtyInfo.Rows[0]["FQTY"].ToDecimal()))
							{
								isNeedRollback = await repository.AutoProcessAllCancel(context, dtFlowCard, reportMsg);
							}
							// Start mode 1 has no snQtyInfo, so completion comes from the
							// repository's isComplete output and needs the FIsCloseAfterReport
							// setting as well.
							if (dtFlowCard.Rows[0]["FSTARTMODE"].ToInt() == 1 && outParam["isComplete"].ToBoolean() && ReportParams.FIsCloseAfterReport)
							{
								isNeedRollback = await repository.AutoProcessAllCancel(context, dtFlowCard, reportMsg);
							}
							break;
						case 3:
							// SN mode adds start mode 2, which completes when exactly one unit is
							// reported (pass plus bad equal to 1).
							if ((dtFlowCard.Rows[0]["FSTARTMODE"].ToInt() == 2 && reportClass.FPassQty + reportClass.FBadQty == 1m) || (dtFlowCard.Rows[0]["FSTARTMODE"].ToInt() == 3 && snQtyInfo.Rows[0]["FTOTQUAQTY"].ToDecimal() + reportClass.FPassQty + reportClass.FBadQty == snQtyInfo.Rows[0]["FQTY"].ToDecimal()) || (dtFlowCard.Rows[0]["FSTARTMODE"].ToInt() == 4 && snQtyInfo.Rows[0]["FTOTQTY"].ToDecimal() + reportClass.FPassQty + reportClass.FBadQty == snQtyInfo.Rows[0]["FQTY"].ToDecimal()))
							{
								isNeedRollback = await repository.AutoProcessAllCancel(context, dtFlowCard, reportMsg);
							}
							if (dtFlowCard.Rows[0]["FSTARTMODE"].ToInt() == 1 && outParam["isComplete"].ToBoolean() && ReportParams.FIsCloseAfterReport)
							{
								isNeedRollback = await repository.AutoProcessAllCancel(context, dtFlowCard, reportMsg);
							}
							break;
						case 4:
							// TC mode always filled snQtyInfo from the TC pre-check, so only
							// FTOTQUAQTY is compared here.
							if (snQtyInfo.Rows[0]["FTOTQUAQTY"].ToDecimal() + reportClass.FPassQty + reportClass.FBadQty == snQtyInfo.Rows[0]["FQTY"].ToDecimal())
							{
								isNeedRollback = await repository.AutoProcessAllCancel(context, dtFlowCard, reportMsg);
							}
							break;
						}
						// The commit comes before the reload, so the reload reads the data this
						// report has just written.
						context.Database.CommitTransaction();
						if (isNeedRollback)
						{
							// The resource's cached entry is swapped for the reloaded row, so both
							// the returned object and the cache match the database; an empty
							// reload throws 404 even though the commit has already happened.
							List<ProductionAct> nowData2 = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
							if (nowData2 == null || nowData2.Count == 0)
							{
								throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
							}
							reportMsg = nowData2[0];
							reportData.AllReport.RemoveAll((ProductionAct o) => o.ResourcesID.Equals(resourceID));
							reportData.AllReport.Add(reportMsg);
						}
					}
					catch (System.Exception ex)
					{
						// Roll back only while a transaction is still open; the exception is then
						// rethrown to the outer catch, which logs it.
						if (context.Database.CurrentTransaction != null)
						{
							context.Database.RollbackTransaction();
						}
						throw ex;
					}
					// The success log uses an empty error text; the message records the pass and
					// bad quantities.
					await repository.ProcessLogRepository(reportMsg, "汇报（合格数：" + reportClass.FPassQty + "不良数：" + reportClass.FBadQty + "）", "", paramaters["phoneID"].ToStringEx());
					_cache.Remove(cacheName);
					// The device state is stored again with a 60-minute expiry counted from now.
					_cache.Set(cacheName, reportData, System.TimeSpan.FromMinutes(60.0));
				}
			}
			catch (System.Exception ex3)
			{
				// If the failure happened before the resource entry was found, reportMsg is still
				// the empty object created at the start.
				await repository.ProcessLogRepository(reportMsg, "汇报（合格数：" + reportClass.FPassQty + "不良数：" + reportClass.FBadQty + "）", ex3.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
				throw;
			}
			return reportMsg;
		}
	}
}

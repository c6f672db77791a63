/*
 * Holds the barcode and stock rules for warehouse bills as static helpers, each chosen by a
 * transaction type string normalised with ToUpperEx. CheckBarCodeStatus decides whether a
 * barcode's current status lets it onto a target bill. GetSoureBillData routes to the APP class
 * that loads that bill's source data. UpdateBarStatus builds the UPDATE statements that give each
 * barcode the status the bill leaves it in, using the same status codes the check reads.
 * UpdateInventoryQty validates one stock movement and builds a single INSERT or UPDATE for
 * T_STK_INVENTORY, converting units through GetMaterQty. The write SQL is returned as text for the
 * caller to run, and text values pass through EscapeSql before being concatenated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Repositories;

using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Shared.Utils;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
	/// <summary>
	/// Stateless holder of static helpers; no fields, so calls need no order and share nothing but
	/// the database reached through the context passed in.
	/// </summary>
	public class CheckBill
	{
		/// <summary>
		/// 是否可以用虚仓
		/// </summary>
		/// <param name="tranType"></param>
		/// <returns></returns>
		public static bool IsUsedVirtual(string tranType)
		{
			// The match is exact and case-sensitive because, unlike the other methods, tranType is
			// not normalised here; only STK_TRANSFERVIRTUAL yields true.
			bool flag = false;
			switch (tranType)
			{
				case "STK_TRANSFERVIRTUAL":
					flag = true;
					break;
				default:
					break;
			}

			return flag;
		}
		/// <summary>
		/// 目标单据条码状态检查
		/// 条码状态(0为待入库，1为已入库,2为生产领料出库,3为销售出库,4为其他出库,5为已复核,6为委外领料出库,7为受托加工补料出库)
		/// </summary>
		/// <param name="tranType"></param>
		/// <param name="barcodeStatus"></param>
		/// <param name="barcode"></param>
		/// <param name="sourceTranType"></param>
		/// <returns></returns>
		public static string CheckBarCodeStatus(string tranType, int barcodeStatus, string barcode, string sourceTranType = "")
		{
			// An empty result means the barcode passes; any text is the rejection message to show,
			// and only the last message set in a branch is returned.
			string barMess = string.Empty;
			// Normalised so callers may pass any casing of the bill type; the Chinese labels used
			// elsewhere have no case and pass through unchanged.
			tranType = tranType.ToUpperEx();

			switch (tranType)
			{
				// An empty bill type still gets a rule: the barcode must be in stock (1) or
				// rechecked (5).
				case "":
					if (barcodeStatus != 1 && barcodeStatus != 5)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:未处于入库状态!", barcode);
					}
					break;
				// Any status above 0 is rejected, so only a barcode still waiting for receipt (0)
				// may be received again.
				case "STK_INSTOCK":
					if (barcodeStatus > 0)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:已入库!", barcode);
					}
					break;
				// Only statuses 1 and 3 are rejected here; 0, 2, 4, 5, 6 and 7 all pass, so a
				// barcode already issued to production can be received back through this bill.
				case "SP_INSTOCK":
				case "PRD_INSTOCK":
					/* 生产入库 */
					if (barcodeStatus == 1)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:已入库!", barcode);
					}
					if (barcodeStatus == 3)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:条码的库存状态是销售出库!", barcode);
					}
					break;
				// Accepts 0 or 7; 7 is the status UpdateBarStatus writes for SUB_OUTSTKPICKMTL, so
				// a barcode issued that way can be received here.
				case "SUB_INSTKPICKMTL":
					if (barcodeStatus != 0 && barcodeStatus != 7)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:已入库!", barcode);
					}
					break;
				// Only 1 and 5 are rejected, so barcodes in any issued state (2, 3, 4, 6, 7) can
				// be received as miscellaneous stock.
				case "STK_MISCELLANEOUS":
					/* 其他入库 */
					if (barcodeStatus == 1 || barcodeStatus == 5)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:已入库!", barcode);
					}
					break;
				// Issue bills require exactly status 1; a rechecked barcode (5) is refused here
				// even though transfers accept it.
				case "SP_PICKMTRL":
				case "PRD_PICKMTRL"://生产领料出库
				case "PRD_FEEDMTRL":
					if (barcodeStatus != 1)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:尚未入库!", barcode);
					}
					break;
				case "SUB_PICKMTRL":
					if (barcodeStatus != 1)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:尚未入库!", barcode);
					}
					break;
				// Virtual-warehouse moves accept both in stock (1) and rechecked (5).
				case "STK_STOCKDIFF":
					/* 虚仓调拨 */
					if (barcodeStatus != 1 && barcodeStatus != 5)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:尚未入库!", barcode);
					}
					break;
				case "SP_OUTSTOCK":
				case "PRD_RESTOCK":
					if (barcodeStatus != 1)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:尚未入库!", barcode);
					}
					break;

				// The rule flips on the source bill: from a purchase receipt the barcode must not
				// yet be in stock (0 or lower), otherwise it must be in stock (1). sourceTranType
				// must not be null, since ToUpper is called on it.
				case "PUR_MRB":
					/* 采购退料   */
					if (sourceTranType.ToUpper() == "PUR_RECEIVEBILL")
					{

						if (barcodeStatus > 0)
						{
							barMess = string.Format("条码【{0}】不符规则，原因:已入库!", barcode);
						}
					}
					else
					{
						if (barcodeStatus != 1)
						{
							barMess = string.Format("条码【{0}】不符规则，原因:尚未入库!", barcode);
						}
					}
					break;

				// Outsourced top-up issue needs stock status 1; afterwards UpdateBarStatus sets 7,
				// which SUB_INSTKPICKMTL accepts.
				case "SUB_OUTSTKPICKMTL":
					/* 委外补料出库  */
					if (barcodeStatus != 1)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:尚未入库!", barcode);
					}
					break;
				// Same test as STK_INSTOCK: only barcodes at 0 or below may be received.
				case "STK_OEMINSTOCK":
					if (barcodeStatus > 0)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:已入库!", barcode);
					}
					break;
				case "STK_OEMPICK":
					/* 受托加工出库 */
					if (barcodeStatus != 1)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:尚未入库!", barcode);
					}

					break;
				// Sales returns, with or without the suit suffix, only take barcodes whose status
				// is sold out (3).
				case "SAL_RETURNSTOCK":
				case "SAL_RETURNSTOCK_SUIT":
					if (barcodeStatus != 3)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:尚未销售出库!", barcode);
					}
					break;
				// Outsourced returns only take barcodes that left through an outsourced issue (6).
				case "SUB_RETURNMTRL":
					if (barcodeStatus != 6)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:尚未委外领料出库!", barcode);
					}
					break;
				// Production returns require status 2, which the production and OEM picking bills
				// write.
				case "SP_RETURNMTRL":
				case "PRD_RETURNMTRL":
					if (barcodeStatus != 2)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:尚未生产领料出库!", barcode);
					}
					break;
				case "SAL_OUTSTOCK":
				case "SAL_OUTSTOCK_SUIT":
					if (barcodeStatus != 1)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:未处于入库状态!", barcode);
					}
					break;
				// When the source is itself a miscellaneous issue the barcode must already be
				// issued that way (4); otherwise it must be in stock (1 or 5).
				case "STK_MISDELIVERY":
					if (sourceTranType.ToUpper() == "STK_MISDELIVERY")
					{
						if (barcodeStatus != 4)
						{
							barMess = string.Format("条码【{0}】不符规则，原因:未处于其他出库状态!", barcode);
						}
					}
					else
					{
						if (barcodeStatus != 1 && barcodeStatus != 5)
						{
							barMess = string.Format("条码【{0}】不符规则，原因:未处于入库状态!", barcode);
						}
					}

					break;
				case "STK_TRANSFERMANAGE":
					if (barcodeStatus != 1 && barcodeStatus != 5)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:未处于入库状态!", barcode);
					}
					break;
				case "STK_OEMOUTSTOCK":
					if (barcodeStatus != 1 && barcodeStatus != 5)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:未处于入库状态!", barcode);
					}
					break;
				// Requires 2, the status STK_OEMPICK writes in UpdateBarStatus, so the return must
				// follow that pick.
				case "STK_OEMRETURNSTOCK":
					if (barcodeStatus != 2)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:尚未受托加工领料出库!", barcode);
					}

					break;
				// Sales recheck needs a barcode already sold out (3).
				case "SAL_OUTCHECK":
					/* 销售复核 */
					if (barcodeStatus != 3)
					{
						barMess = string.Format("条码【{0}】不符规则，原因:尚未销售出库!", barcode);
					}
					break;
				// Every type not listed, including STK_TRANSFERVIRTUAL, is rejected with a
				// message, so an unknown type can never pass.
				default:
					barMess = string.Format("条码【{0}】目标单据类型未设定!", barcode);
					break;
			}
			return barMess;
		}

		/// <summary>
		/// 获取目标单据数据
		/// </summary>
		/// <param name="orgID"></param>
		/// <param name="tranType"></param>
		/// <param name="sourceTranType"></param>
		/// <param name="sourceBillNO"></param>
		/// <param name="entryID"></param>
		/// <returns></returns>
		public static string GetSoureBillData(string orgID, string tranType, string sourceTranType, string sourceBillNO = "", int entryID = 0)
		{
			// Stays empty when tranType matches no case and for STK_STOCKDIFF and
			// STK_TRANSFERVIRTUAL, which load nothing.
			string data = string.Empty;
			tranType = tranType.ToUpperEx();
			sourceTranType = sourceTranType.ToUpperEx();

			// Bill types come in pairs on one APP class: the receiving side calls InSoureBillData
			// and the reverse side OutSoureBillData, e.g. PRD_INSTOCK and PRD_RESTOCK both go to
			// APP.PRD_INSTOCK.
			switch (tranType)
			{
				case "PRD_INSTOCK":
					data = APP.PRD_INSTOCK.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "PRD_RESTOCK":
					data = APP.PRD_INSTOCK.OutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "PRD_PICKMTRL":
					data = APP.PRD_PICKMTRL.OutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "PRD_FEEDMTRL":
					data = APP.PRD_PICKMTRL.FeedOutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "PRD_RETURNMTRL":
					data = APP.PRD_PICKMTRL.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "SAL_RETURNSTOCK":
					// The last argument is false for plain sales bills and true for the _SUIT
					// variants below; otherwise each pair shares the same call.
					data = APP.SAL_RETURNSTOCK.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID, false);
					break;
				case "SAL_OUTSTOCK":
					data = APP.SAL_RETURNSTOCK.OutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID, false);
					break;
				case "SAL_OUTSTOCK_SUIT":
					data = APP.SAL_RETURNSTOCK.OutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID, true);
					break;
				case "SAL_RETURNSTOCK_SUIT":
					data = APP.SAL_RETURNSTOCK.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID, true);
					break;
				case "STK_INSTOCK":
				// SNINPUT has no barcode rule of its own but loads data the same way as a stock
				// receipt.
				case "SNINPUT":
					{
						data = APP.STK_INSTOCK.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);

						break;
					}
				case "PUR_MRB":
					{
						data = APP.STK_INSTOCK.OutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
						break;
					}

				case "STK_MISCELLANEOUS":
					data = APP.STK_MISCELLANEOUS.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "STK_MISDELIVERY":
					data = APP.STK_MISCELLANEOUS.OutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;

				case "STK_OEMINSTOCK":
					data = APP.STK_OEMINSTOCK.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "STK_OEMOUTSTOCK":
					data = APP.STK_OEMINSTOCK.OutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "STK_OEMPICK":
					data = APP.STK_OEMPICK.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "STK_OEMRETURNSTOCK":
					data = APP.STK_OEMPICK.OutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "STK_STOCKDIFF":
					break;
				case "STK_TRANSFERMANAGE":
					data = APP.STK_TRANSFERMANAGE.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "STK_TRANSFERVIRTUAL":
					break;

				case "SUB_INSTKPICKMTL":
					data = APP.SUB_INSTKPICKMTL.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);

					break;
				case "SUB_OUTSTKPICKMTL":
					data = APP.SUB_INSTKPICKMTL.OutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "SUB_PICKMTRL":
					data = APP.SUB_PICKMTRL.OutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "SUB_RETURNMTRL":
					data = APP.SUB_PICKMTRL.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;

				case "SP_INSTOCK":
					data = APP.SP_INSTOCK.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "SP_OUTSTOCK":
					data = APP.SP_INSTOCK.OutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "SP_PICKMTRL":
					data = APP.SP_PICKMTRL.OutSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
				case "SP_RETURNMTRL":
					data = APP.SP_PICKMTRL.InSoureBillData(orgID, sourceTranType, sourceBillNO, entryID);
					break;
			}

			return data;
		}

		#region append barcode data
		/// <summary>
		/// 单据主表数据建立
		/// </summary>
		/// <param name="data"></param>
		public static string NewDataRow(HEAD data)
		{
			// Builds the bill header as one JSON object with seven fields in a fixed order;
			// Formatting.None yields a single-line string.
			var json = new JObject();
			json.Add("FDATE", data.FDATE);
			json.Add("FSRCFORMID", data.FSRCFORMID);
			json.Add("FSRCBILLNO", data.FSRCBILLNO);
			json.Add("FTRANTYPE", data.FTRANTYPE);
			json.Add("FDEPTNUMBER", data.FDEPTNUMBER);
			json.Add("FSUPPLYIDNUMBER", data.FSUPPLYIDNUMBER);
			json.Add("FCUSTNUMBER", data.FCUSTNUMBER);
			return json.ToString(Newtonsoft.Json.Formatting.None);
		}
		#endregion

		/// <summary>
		/// 更新条码信息
		/// </summary>
		/// <param name="tranType"></param>
		/// <param name="barcodeList"></param>
		/// <returns></returns>
		public static List<string> UpdateBarStatus(string tranType, Dictionary<string, TBarStatus> barcodeList)
		{
			// Starts at 0, so types listed with 0 and any type not listed below write status 0
			// (awaiting receipt).
			int status = 0;
			tranType = tranType.ToUpperEx();

			// Each case writes the status that CheckBarCodeStatus later expects; e.g. PRD_PICKMTRL
			// sets 2, and PRD_RETURNMTRL, which requires 2, sets 1 again.
			switch (tranType)
			{
				case "ST_RETURNSTOCK":
				case "PRD_RESTOCK":
				case "PUR_MRB":
				case "STK_OEMOUTSTOCK":
					status = 0;
					break;
				case "SUB_OUTSTKPICKMTL":
					status = 7;
					break;

				case "STK_INSTOCK":
				case "SP_INSTOCK":
				case "PRD_INSTOCK":
				case "SUB_INSTKPICKMTL":
				case "STK_MISCELLANEOUS":
				case "SAL_RETURNSTOCK":
				case "SAL_RETURNSTOCK_SUIT":
				case "SUB_RETURNMTRL":
				case "SP_RETURNMTRL":
				case "PRD_RETURNMTRL":
				case "STK_TRANSFERMANAGE":
					status = 1;
					break;
				//注：受托加工核总退料后后条码状态为已入库
				case "STK_OEMINSTOCK":
				case "STK_OEMRETURNSTOCK":
					status = 1;
					break;
				// OEM pick shares status 2 with production picks, which is why STK_OEMRETURNSTOCK
				// checks for 2.
				case "STK_OEMPICK":
				case "SP_PICKMTRL":
				case "PRD_PICKMTRL":
				case "PRD_FEEDMTRL":
					status = 2;
					break;
				case "SAL_OUTSTOCK":
				case "SAL_OUTSTOCK_SUIT":
				// Chinese label kept as a case; ToUpperEx leaves it unchanged, so the exact text
				// must be passed.
				case "销售复核":
					status = 3;
					break;
				case "STK_MISDELIVERY":
					status = 4;
					break;
				case "SUB_PICKMTRL":
					status = 6;
					break;
			}

			// One statement per dictionary entry; the key is the barcode and the value supplies
			// the new location fields.
			var list = new List<string>();

			foreach (var item in barcodeList)
			{
				/* 更新条码仓库状态与条码一致 */
				if (tranType == "STK_TRANSFERMANAGE")
				{
					// Transfers rewrite the barcode's stock, location, material, company, keeper
					// and owner, but leave FSTOCKSTATUS unchanged, so the status chosen above is
					// not written on this branch.
					list.Add("UPDATE S SET S.FSTOCKID='" + EscapeSql(item.Value.FSTOCKID) + @"',S.FSTOCKLOCID='" + EscapeSql(item.Value.FSTOCKLOCID) + @"',
                                  S.FSTOCKSTATUSID='" + EscapeSql(item.Value.FSTOCKSTATUSID) + "',FMATERIALID='" + EscapeSql(item.Value.FMATERIALID) + @"',
                                  S.FCOMPANYID='" + EscapeSql(item.Value.FCOMPANYID) + @"',
                                  S.FKEEPERID='" + EscapeSql(item.Value.FKEEPERID) + "',S.FKEEPERTYPEID='" + EscapeSql(item.Value.FKEEPERTYPEID) + @"',
                                  S.FOWNERID='" + EscapeSql(item.Value.FOWNERID) + "',S.FOWNERTYPEID='" + EscapeSql(item.Value.FOWNERTYPEID) + @"'
                                  FROM T_BD_BARCODERS S WHERE S.FBARCODE ='" + EscapeSql(item.Key) + "'");
				}
				else if (tranType == "STK_STOCKDIFF" || tranType == "虚仓调拨")
				{
					// Virtual-warehouse moves change only stock, location and stock status ID;
					// FSTOCKSTATUS stays as it was.
					list.Add("UPDATE S SET S.FSTOCKID='" + EscapeSql(item.Value.FSTOCKID) + @"',S.FSTOCKLOCID='" + EscapeSql(item.Value.FSTOCKLOCID) + @"',
                                S.FSTOCKSTATUSID='" + EscapeSql(item.Value.FSTOCKSTATUSID) + @"' 
                                FROM T_BD_BARCODERS S WHERE S.FBARCODE ='" + EscapeSql(item.Key) + "'");

				}
				else
					list.Add($@"UPDATE S SET S.FSTOCKID='{EscapeSql(item.Value.FSTOCKID)}',S.FSTOCKLOCID='{EscapeSql(item.Value.FSTOCKLOCID)}',
                                  S.FSTOCKSTATUSID='{EscapeSql(item.Value.FSTOCKSTATUSID)}',S.FSTOCKSTATUS={status} 
                                 FROM T_BD_BARCODERS S WHERE S.FBARCODE ='{EscapeSql(item.Key)}'");
			}

			return list;
		}

		/// <summary>
		/// Builds one INSERT that queues a sync task for a bill; the caller runs it.
		/// </summary>
		public static string GetSynTask(string tranType, string billNO, string interID, bool isNow = false)
		{
			string sql = string.Empty;

			// One GUID fills both UID and FINTERID, so the queue row's two keys are equal.
			var id = Guid.NewGuid().ToString();

			// FISNOW stores the bool as a number through ToInt, and FDATE is DateTime.Now in the
			// current culture's default format. The trailing semicolon lets the statement be
			// joined with others into one batch.
			sql = $@"INSERT INTO T_SYN_QUEUE(
         UID
        ,FINTERID
        ,FSRCFORMID
        ,FSRCNO
        ,FSRCID
        ,FISNOW
        ,FDATE
         )
VALUES(
      '{id}',
      '{id}',
      '{EscapeSql(tranType)}',
      '{EscapeSql(billNO)}',
      '{EscapeSql(interID)}',
      {TypeExtend.ToInt(isNow)},
      '{DateTime.Now.ToString()}'
       );
";
			return sql;
		}

		/// <summary>
		/// 供应链接口
		/// </summary>
		/// <param name="context"></param>
		/// <param name="stkInventoryValue"></param>
		/// <param name="stkInventoryControl"></param>
		/// <param name="strSQL"></param>
		/// <returns></returns>
		public static string UpdateInventoryQty(APPServerContext context, STKInventoryValue stkInventoryValue, STKInventoryControl stkInventoryControl, out string strSQL)
		{
			// Returns empty on success or a message on a rule failure; missing master data throws
			// instead. strSQL keeps the lookup SELECT when no write is built, e.g. when
			// FIsUseInventory is true.
			string strWhere = string.Empty;
			strSQL = string.Empty;

			try
			{
				// Each required ID is refused when empty or "0", and the first failing field's
				// message is returned before any query runs.
				if (stkInventoryValue.StockStatusID.IsNullOrEmpty() || (stkInventoryValue.StockStatusID.Equals("0")))
				{
					return "库存状态不能为空.";
				}
				if (stkInventoryValue.KeeperID.IsNullOrEmpty() || (stkInventoryValue.KeeperID.Equals("0")))
				{
					return "保管者不能为空.";
				}
				if (stkInventoryValue.OwerID.IsNullOrEmpty() || (stkInventoryValue.OwerID.Equals("0")))
				{
					return "货主不能为空.";
				}
				if (stkInventoryValue.MaterialID.IsNullOrEmpty() || (stkInventoryValue.MaterialID.Equals("0")))
				{
					return "物料不能为空.";
				}
				if (stkInventoryValue.BaseUnitID.IsNullOrEmpty() || (stkInventoryValue.BaseUnitID.Equals("0")))
				{
					return "基本单位不能为空.";
				}
				if (stkInventoryValue.StockID.IsNullOrEmpty() || (stkInventoryValue.StockID.Equals("0")))
				{
					return "仓库不能为空.";
				}
				string strMetarialSQL = @" SELECT 
                                                                    FNAME
                                                                   ,FSTOREUNITID
                                                                   ,FISBATCHMANAGE
                                                                   ,FISKFPERIOD
                                                                   ,FISSECUNIT 
                                                                   FROM T_BD_MATERIAL 
                                                                   WHERE FINTERID='" + EscapeSql(stkInventoryValue.MaterialID) + "'";
				// The material row supplies the name, stock unit and the three switches that shape
				// the rest of the method; no row throws.
				var dtMetarial = context.Database.SqlQuery(strMetarialSQL);
				if (dtMetarial != null && dtMetarial.Rows.Count > 0)
				{

				}
				else
				{
					throw new Exception("物料【" + stkInventoryValue.MaterialID + "】信息未找到");
				}

				// Auxiliary properties count as enabled when the material has at least one enabled
				// row.
				string strAuxPropSql = "SELECT UID FROM t_BD_MaterialAuxPty WHERE FISENABLE=1 AND FINTERID='" + EscapeSql(stkInventoryValue.MaterialID) + "'";
				var dtAuxProp = context.Database.SqlQuery(strAuxPropSql);

				bool FisAuxProp = dtAuxProp.Rows.Count > 0;//是否启用辅助属性
				var mMetarialName = TypeExtend.ToStringEx(dtMetarial.Rows[0]["FNAME"]);
				var mIsBatchManage = TypeExtend.ToBoolean(dtMetarial.Rows[0]["FISBATCHMANAGE"]);//是否批次管理
				var mIsKFPeriod = TypeExtend.ToBoolean(dtMetarial.Rows[0]["FISKFPERIOD"]);//是否保质期管理
				var mIsSecUnit = TypeExtend.ToBoolean(dtMetarial.Rows[0]["FISSECUNIT"]);//是否开启辅助单位管理
				var mStoreUnitId = TypeExtend.ToStringEx(dtMetarial.Rows[0]["FSTOREUNITID"]);

				// Batch management makes a lot mandatory, and the lot later joins the WHERE
				// clause.
				if (mIsBatchManage)
				{
					if (TypeExtend.IsNullOrEmpty(stkInventoryValue.Lot) || stkInventoryValue.Lot.Equals("0"))
					{
						throw new Exception("物料【" + mMetarialName + "】已启用批次管理，但提交信息中批次存在空值");
					}
				}
				// Shelf-life management needs both dates to parse, because both are matched in the
				// WHERE clause and stored on insert.
				if (mIsKFPeriod)
				{
					if (!CheckDateTime.IsDate(stkInventoryValue.KFDate.ToStringEx()))
					{
						throw new Exception("物料【" + mMetarialName + "】已启用保质期管理，但提交信息中保质日期存在空值");
					}
					if (!CheckDateTime.IsDate(stkInventoryValue.UsefulDate.ToStringEx()))
					{
						throw new Exception("物料【" + mMetarialName + "】已启用保质期管理，但提交信息中有效期至存在空值");
					}

				}
				// Without a stock unit GetMaterQty has no target unit to convert to.
				if (TypeExtend.IsNullOrEmpty(mStoreUnitId))
				{
					throw new Exception("物料【" + mMetarialName + "】库存单位未设置");
				}

				// fQty is BaseQty converted from the base unit into the material's stock unit,
				// rounded to 6 places, keeping its sign on the deduction path. Example: a base
				// rate of 1/1, a stock rate of 12/1 and BaseQty 24 give 24 * 1 / 12 = 2.
				decimal fQty = GetMaterQty(context, stkInventoryValue.MaterialID, stkInventoryValue.BaseUnitID, mStoreUnitId, stkInventoryValue.BaseQty, 6);

				// When secondary units are off, SecUnitQty is zeroed on the caller's object, so
				// the UPDATE and INSERT below add 0 to FSECUNITQTY.
				if (mIsSecUnit)
				{

				}
				else
				{
					stkInventoryValue.SecUnitQty = 0;
				}

				// The WHERE clause identifies the inventory row by status, keeper, owner,
				// material, base unit and stock.
				strWhere += "     AND FSTOCKSTATUSID = '" + EscapeSql(stkInventoryValue.StockStatusID) + "'\r\n";
				strWhere += "     AND FKEEPERID = '" + stkInventoryValue.KeeperID.Replace("'", "''") + "'\r\n";
				strWhere += "     AND FOWNERID = '" + stkInventoryValue.OwerID.Replace("'", "''") + "'\r\n";
				strWhere += "     AND FMATERIALID = '" + stkInventoryValue.MaterialID.Replace("'", "''") + "'\r\n";
				strWhere += "     AND FBASEUNITID = '" + stkInventoryValue.BaseUnitID.Replace("'", "''") + "'\r\n";
				strWhere += "     AND FSTOCKID = '" + EscapeSql(stkInventoryValue.StockID) + "'\r\n";
				// A missing location matches rows stored with '0', empty or NULL, since all three
				// mean no location.
				if (stkInventoryValue.StockPlaceID.IsNullOrEmpty() || (stkInventoryValue.StockPlaceID.Equals("0")))
				{
					strWhere += "     AND (FSTOCKLOCID = '0' OR FSTOCKLOCID = '' OR FSTOCKLOCID IS NULL)\r\n";
				}
				else
				{
					strWhere += "     AND FSTOCKLOCID = '" + stkInventoryValue.StockPlaceID.Replace("'", "''") + "'\r\n";
				}
				// Without auxiliary properties, only rows with no property value match, in the
				// same three forms as the location.
				if (FisAuxProp)
				{
					strWhere += "     AND FAUXPROPID = '" + stkInventoryValue.AuxPropID.Replace("'", "''") + "'\r\n";
				}
				else
				{
					strWhere += "     AND (FAUXPROPID = '0' OR FAUXPROPID = '' OR FAUXPROPID IS NULL)\r\n";
				}
				// Lot and dates are matched only when the material manages them; otherwise rows
				// differing in them all match and the first row returned is used.
				if (mIsBatchManage)
				{
					strWhere += "     AND FLOT = '" + stkInventoryValue.Lot.Replace("'", "''") + "'\r\n";
				}
				//保质期管理
				if (mIsKFPeriod)
				{
					strWhere += "     AND FKFDATE = '" + TypeExtend.ToStringEx(TypeExtend.ToDateTime(stkInventoryValue.KFDate), "yyyy-MM-dd").Replace("'", "''") + "'\r\n";
					strWhere += "     AND FUSEFULDATE = '" + TypeExtend.ToStringEx(TypeExtend.ToDateTime(stkInventoryValue.UsefulDate), "yyyy-MM-dd").Replace("'", "''") + "'\r\n";
				}
				//启用辅助单位管理
				if (mIsSecUnit)
				{
					// The secondary unit narrows the match only when one is given.
					if (!TypeExtend.IsNullOrEmpty(stkInventoryValue.SecUnitID) && !stkInventoryValue.SecUnitID.Equals("0"))
					{
						strWhere += "     AND FSECUNITID = '" + stkInventoryValue.SecUnitID.Replace("'", "''") + "'\r\n";
					}
				}
				// Only virtual lookups add a FISVIRTUAL filter; non-virtual lookups apply no
				// FISVIRTUAL condition.
				if (stkInventoryControl.IsVirtual)
				{
					strWhere += "    AND FISVIRTUAL=1";
				}

				// UPDLOCK on SQL Server keeps update locks on the matched rows until the
				// transaction ends, so another session cannot change them between this read and
				// the later write when both run in one transaction.
				strSQL = @"    SELECT
    S1.FMATERIALID
   ,S1.UID AS FUID
   ,ISNULL(S1.FBASEUNITQTY,0) AS FBASEUNITQTY
   ,ISNULL(S1.FSECUNITQTY,0) AS FSECUNITQTY
FROM T_STK_INVENTORY S1 WITH(UPDLOCK)
WHERE FCOMPANYID = '" + EscapeSql(stkInventoryValue.orgID) + "' " + strWhere;
				var dtInvoentory = context.Database.SqlQuery(strSQL);
				// A positive BaseQty adds stock; zero or negative goes to the deduction branch.
				if (stkInventoryValue.BaseQty > 0)
				{
					//正数累加
					if (!stkInventoryControl.FIsUseInventory)
					{
						if (dtInvoentory != null && dtInvoentory.Rows.Count > 0)
						{
							// An existing row gets the deltas added in place, addressed by the UID
							// read above.
							strSQL = " UPDATE S1\r\n SET S1.FBASEUNITQTY = S1.FBASEUNITQTY+" + stkInventoryValue.BaseQty.ToString()
								+ ",\r\n S1.FQTY = S1.FQTY+" + fQty.ToString() + ",\r\n S1.FSECUNITQTY=S1.FSECUNITQTY+" + stkInventoryValue.SecUnitQty.ToString() + "\r\n FROM T_STK_INVENTORY S1\r\n WHERE S1.UID = '"
								+ dtInvoentory.Rows[0]["FUID"].ToStringEx() + "';";
						}
						else
						{
							// No matching row, so a new one is inserted; the 24 columns line up
							// with placeholders {0} to {23}, and {11} to {14} are unquoted
							// numbers.
							strSQL =
							 "INSERT INTO T_STK_INVENTORY\r\n                               (\r\n                                 UID,\r\n                                 FINTERID,\r\n" +
							 "                                FMATERIALID,\r\n                                 FSTOCKID,\r\n                                 FSTOCKLOCID,\r\n" +
							 "                                FLOT,\r\n                                 FAUXPROPID,\r\n                                 FSUPPLYID,\r\n" +
							 "                                FSTOCKUNITID,\r\n                                 FBASEUNITID,\r\n                                 FSECUNITID,\r\n" +
							 "                                FQTY,\r\n                                 FBASEUNITQTY,\r\n                                 FSECUNITQTY,\r\n" +
							 "                                FISVIRTUAL,\r\n                                 FKEEPERTYPEID,\r\n                                 FKEEPERID,\r\n" +
							 "                                FOWNERTYPEID,\r\n                                 FOWNERID,\r\n                                 FSTOCKORGID,\r\n" +
							 "                                FSTOCKSTATUSID,\r\n                                 FCOMPANYID,\r\n                                 M_YMD,\r\n" +
							 "                                M_USER";
							// The two date columns are appended only for shelf-life materials, and
							// the matching values are appended after the formatted list in the
							// same order.
							if (mIsKFPeriod)
							{
								strSQL += ",FKFDATE";
								strSQL += ",FUSEFULDATE";
							}

							// UID and FINTERID get two separate GUIDs, and orgID fills both
							// FSTOCKORGID and FCOMPANYID.
							strSQL += string.Format(") VALUES\r\n                               (\r\n                                 '{0}',\r\n                                 '{1}',\r\n" +
								"                                 '{2}',\r\n                                 '{3}',\r\n                                 '{4}',\r\n                                 '{5}',\r\n" +
								"                                 '{6}',\r\n                                 '{7}',\r\n                                 '{8}',\r\n                                 '{9}',\r\n" +
								"                                 '{10}',\r\n                                 {11},\r\n                                 {12},\r\n" +
								"                                 {13},\r\n                                  {14},\r\n                                 '{15}',\r\n                                 '{16}',\r\n" +
								"                                 '{17}',\r\n                                 '{18}',\r\n                                 '{19}',\r\n" +
								"                                 '{20}',\r\n                                 '{21}',\r\n                                 '{22}',\r\n" +
								"                                 '{23}'\r\n                               "
								, Guid.NewGuid()
								, Guid.NewGuid()
								, EscapeSql(stkInventoryValue.MaterialID.ToStringEx())
								, EscapeSql(stkInventoryValue.StockID.ToStringEx())
								, EscapeSql(stkInventoryValue.StockPlaceID.ToStringEx())
								, EscapeSql(stkInventoryValue.Lot.ToStringEx())
								, EscapeSql(stkInventoryValue.AuxPropID.ToStringEx())
								, EscapeSql(stkInventoryValue.SupplyID.ToStringEx())
								, mStoreUnitId
								, EscapeSql(stkInventoryValue.BaseUnitID.ToStringEx())
								, EscapeSql(stkInventoryValue.SecUnitID.ToStringEx())
								, fQty
								, stkInventoryValue.BaseQty
								, stkInventoryValue.SecUnitQty
								, stkInventoryControl.IsVirtual.ToInt()
								, EscapeSql(stkInventoryValue.KeeperType)
								, EscapeSql(stkInventoryValue.KeeperID)
								, EscapeSql(stkInventoryValue.OwnType)
								, EscapeSql(stkInventoryValue.OwerID)
								, EscapeSql(stkInventoryValue.orgID)
								, EscapeSql(stkInventoryValue.StockStatusID)
								, EscapeSql(stkInventoryValue.orgID)
								, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
								, context.UserID.Replace("'", "''"));
							// Dates are written as yyyy-MM-dd, the same form used in the WHERE
							// clause, so later lookups find this row.
							if (mIsKFPeriod)
							{
								strSQL += ", '" + TypeExtend.ToStringEx(TypeExtend.ToDateTime(stkInventoryValue.KFDate), "yyyy-MM-dd") + "'";
								strSQL += ", '" + TypeExtend.ToStringEx(TypeExtend.ToDateTime(stkInventoryValue.UsefulDate), "yyyy-MM-dd") + "'";
							}
							strSQL += @")";
						}
					}
				}
				else
				{
					// Deductions touch only an existing row; without one the method returns a
					// message instead of inserting.
					if (dtInvoentory != null && dtInvoentory.Rows.Count > 0)
					{
						//检查单据数量是否大于库存
						if (!stkInventoryControl.FIsUseInventory)
						{
							// With ControlStockQty the absolute request is compared with stock on
							// hand: 5 on hand and BaseQty -8 returns the message and builds no
							// SQL.
							if (stkInventoryControl.ControlStockQty)
							{
								if (Convert.ToDecimal(dtInvoentory.Rows[0]["FBASEUNITQTY"]) < Math.Abs(stkInventoryValue.BaseQty))
								{
									return string.Format("物料[{0}]应处理基本单位数量[{1}]小于库存基本单位数量[{2}]", mMetarialName, Math.Abs(stkInventoryValue.BaseQty), dtInvoentory.Rows[0]["FBASEUNITQTY"]);
								}
								// The secondary quantity is checked only when the material uses
								// secondary units.
								if (mIsSecUnit && Convert.ToDecimal(dtInvoentory.Rows[0]["FSECUNITQTY"]) < Math.Abs(stkInventoryValue.SecUnitQty))
								{
									return string.Format("物料[{0}]应处理辅助单位数量[{1}]小于库存基本单位数量[{2}]", mMetarialName, Math.Abs(stkInventoryValue.SecUnitQty), dtInvoentory.Rows[0]["FSECUNITQTY"]);
								}

							}
						}

						// BaseQty and fQty are added, so their negative values lower the stock,
						// while SecUnitQty is subtracted.
						if (!stkInventoryControl.FIsUseInventory)
						{
							strSQL = " UPDATE S1\r\n SET S1.FBASEUNITQTY = S1.FBASEUNITQTY+" + stkInventoryValue.BaseQty.ToString() + //负数
								",\r\n S1.FQTY = S1.FQTY+" + fQty.ToString() +
								",\r\n S1.FSECUNITQTY=S1.FSECUNITQTY-" + stkInventoryValue.SecUnitQty.ToString() + "\r\n FROM T_STK_INVENTORY S1\r\n WHERE S1.UID = '"
								+ dtInvoentory.Rows[0]["FUID"].ToStringEx() + "';";
						}
					}
					else
					{
						if (!stkInventoryControl.FIsUseInventory)
						{
							// The status name for the message is read from T_BD_STOCKSTATUS by
							// number, using the first row returned.
							var dtStockStatus = context.Database.SqlQuery("SELECT * FROM T_BD_STOCKSTATUS WHERE FNUMBER='" + EscapeSql(stkInventoryValue.StockStatusID) + "'");
							// The message lists the lot, and the dates only for shelf-life
							// materials, so the user can see which stock combination is missing.
							string message = "物料[" + mMetarialName + "]库存状态[" + TypeExtend.ToStringEx(dtStockStatus.Rows[0]["FNAME"]) + "]批号[" + stkInventoryValue.Lot + "]"
								+ (mIsKFPeriod ?
								"保质期["
								+ TypeExtend.ToStringEx(TypeExtend.ToDateTime(stkInventoryValue.KFDate), "yyyy-MM-dd") + "]有效期至["
								+ TypeExtend.ToStringEx(TypeExtend.ToDateTime(stkInventoryValue.UsefulDate), "yyyy-MM-dd")
								+ "]" : "")
								+ "对应的库存信息不存在";
							return message;
						}
					}
				}
				return string.Empty;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Returns Qty * rate(UnitID) / rate(BaseUnitID) rounded to iRand places;
		/// UpdateInventoryQty passes the material's stock unit as BaseUnitID.
		/// </summary>
		protected static decimal GetMaterQty(APPServerContext DBContext, string MaterialID, string UnitID, string BaseUnitID, decimal Qty, int iRand = 4)
		{
			if (TypeExtend.IsNullOrEmpty(MaterialID))
			{
				throw new Exception("数量转换异常：物料为空!");
			}

			if (TypeExtend.IsNullOrEmpty(UnitID))
			{
				throw new Exception("数量转换异常：第一单位为空!");
			}

			if (TypeExtend.IsNullOrEmpty(BaseUnitID))
			{
				throw new Exception("数量转换异常：第二单位为空!");
			}

			// Zero or an unchanged unit returns Qty without querying the database.
			if (Qty == 0)
			{
				return Qty;
			}

			if (UnitID.Equals(BaseUnitID))
			{
				return Qty;
			}

			// Both units must appear as FCURRENTUNITID in the rate table; the two checks run as
			// one batch and each returns its own table.
			var dataSet = DBContext.Database.SqlQuery(new List<string>
			{
				"select 1 from T_BD_UNITCONVERTRATE where FCURRENTUNITID='" + EscapeSql(UnitID) + "'",
				"select 1 from T_BD_UNITCONVERTRATE where FCURRENTUNITID='" + EscapeSql(BaseUnitID) + "'"
			});
			if (dataSet == null || dataSet.Tables.Count != 2)
			{
				throw new Exception("单位转换异常:单位信息未找到!");
			}

			if (dataSet.Tables[0] == null || dataSet.Tables[0].Rows.Count <= 0)
			{
				throw new Exception("单位转换异常:单位转换表中未找到第一单位信息!");
			}

			if (dataSet.Tables[1] == null || dataSet.Tables[1].Rows.Count <= 0)
			{
				throw new Exception("单位转换异常:单位转换表中未找到第二单位信息!");
			}

			// For each unit, a material-specific rate (FUNITID '-1', same material) wins over the
			// generic row keyed by the unit itself. E.g. Qty 3, first rate 1000/1, second 1/1: 3 *
			// 1000 / 1 = 3000.
			string sql = @" select                                                                                                                                                                        
 round(" + DBContext.GetDBParName("@PA5") + @" *                                                                                                                                     
     (case when TU1.FCURRENTUNITID is null then(TU1F.FConvertNumerator / TU1F.FConvertDenominator)                                                                            
         else (TU1.FConvertNumerator / TU1.FConvertDenominator) end ) /                                                                                                        
     (case when TU2.FCURRENTUNITID is null then(TU2F.FConvertNumerator / TU2F.FConvertDenominator)                                                                         
         else (TU2.FConvertNumerator / TU2.FConvertDenominator) end)," + DBContext.GetDBParName("@PA1") + @")                                                                        
 as FQty2                                                                                                                                                                      
 from T_BD_MATERIAL T1                                                                                                                                                         
 left join T_BD_UNITCONVERTRATE TU1 on TU1.FUNITID = '-1' and TU1.FCURRENTUNITID = " + DBContext.GetDBParName("@PA2") + @" and TU1.FMATERIALID = T1.FINTERID                           
 left join T_BD_UNITCONVERTRATE TU1F on TU1F.FUNITID = " + DBContext.GetDBParName("@PA2") + @"                                                                                       
 left join T_BD_UNITCONVERTRATE TU2 on TU2.FUNITID = '-1' and TU2.FCURRENTUNITID = " + DBContext.GetDBParName("@PA3") + @" and TU2.FMATERIALID = T1.FINTERID                           
 left join T_BD_UNITCONVERTRATE TU2F on TU2F.FUNITID = " + DBContext.GetDBParName("@PA3") + @"                                                                                       
 where T1.FINTERID = " + DBContext.GetDBParName("@PA4") + @"                                                                                                                         
";

			// Values are bound as parameters created by the context, not concatenated into the
			// text.
			DataTable dt = DBContext.Database.SqlQuery(sql, new object[]
			{
				DBContext.CreateParameter("@PA1", iRand),
				DBContext.CreateParameter("@PA2", UnitID),
				DBContext.CreateParameter("@PA3", BaseUnitID),
				DBContext.CreateParameter("@PA4", MaterialID),
				DBContext.CreateParameter("@PA5", Qty)
			});

			// Rows come back whenever the material exists; the first column of the first row is
			// the converted quantity.
			if (dt.Rows.Count > 0)
			{
				return TypeExtend.ToDecimal(dt.Rows[0][0]);
			}

			throw new Exception("此物料没有建立相关单位换算关系!");
		}

		/// <summary>
		/// Reads the first conversion row and returns baseQty / numerator / denominator, rounded to
		/// 4 places away from zero: 24 / 12 / 1 = 2. A zero numerator or denominator raises
		/// DivideByZeroException.
		/// </summary>
		public static decimal GetSecQty(APPServerContext dbContext, string materialId, decimal baseQty, int rand = 4)
		{
			string strSQL = "SELECT * FROM T_BD_SECUNITCONVERTRATE WHERE FINTERID='" + EscapeSql(materialId) + "'";
			var dt = dbContext.Database.SqlQuery(strSQL);
			if (dt.Rows.Count > 0)
			{
				var convertNumber = TypeExtend.ToDecimal(dt.Rows[0]["FCONVERTNUMERATOR"]);
				var convertDenominator = TypeExtend.ToDecimal(dt.Rows[0]["FCONVERTDENOMINATOR"]);
				return Math.Round(baseQty / convertNumber / convertDenominator, 4, MidpointRounding.AwayFromZero);
			}

			throw new Exception("此物料没有建立辅助单位换算关系!");
		}

		/// <summary>
		/// SQL 文本值转义
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private static string EscapeSql(object value)
		{
			// Null becomes an empty string and every single quote is doubled, e.g. it's becomes
			// it''s, so the value can sit inside a quoted SQL literal.
			return value == null ? string.Empty : value.ToString().Replace("'", "''");
		}

	}
}

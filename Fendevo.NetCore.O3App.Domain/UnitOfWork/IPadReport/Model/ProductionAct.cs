/*
 * Working state of one report, gathering ids, quantities, flags, times and several child
 * collections into one object. The constructor fills defaults so a fresh instance is ready to use
 * at once. The child collections reuse the other model types in this namespace: MaterialInventory,
 * MouldInfo, plus EmpDuty, Employee, Basic and OperateLog.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System;
    using System.Collections.Generic;

    public class ProductionAct
    {
        /// <summary>
        /// Each new instance gets its own random GUID string as FReportDetailID, sets WorkState and
        /// RunType to 90, and starts all seven lists empty but non-null, so callers can Add to them
        /// without null checks.
        /// </summary>
        public ProductionAct()
        {
            // Any later assignment, such as one made by a deserializer, replaces this generated
            // value.
            FReportDetailID = Guid.NewGuid().ToString();
            WorkState = 90;
            RunType = 90;
            EmpDutys = new List<EmpDuty>();
            EmpReports = new List<Employee>();
            EquipmentBinds = new List<Basic>();
            MatInventorys = new List<MaterialInventory>();
            MouldInfos = new List<MouldInfo>();
            AndonCallInfos = new List<Object>();
            OperateLogs = new List<OperateLog>();
        }


        /// <summary>
        /// Generated in the constructor, so two instances never share a default value.
        /// </summary>
        public string FReportDetailID { get; set; }

        public long ReportStartTimeLength { get; set; }

        public long PauseTimeLength { get; set; }

        /// <summary>
        /// Nullable, so null means not yet set.
        /// </summary>
        public DateTime? WorkBeginTime { get; set; }
        /// <summary>
        /// WorkState and RunType start at 90 from the constructor, not at the int default of 0.
        /// </summary>
        public int WorkState { get; set; }
        public int RunType { get; set; }
        public List<EmpDuty> EmpDutys { get; set; }
        public List<Basic> EquipmentBinds { get; set; }
        public List<Employee> EmpReports { get; set; }
        public List<MaterialInventory> MatInventorys { get; set; }
        public List<MouldInfo> MouldInfos { get; set; }
        /// <summary>
        /// Untyped, so entries may be any object and readers must cast them.
        /// </summary>
        public List<Object> AndonCallInfos { get; set; }
        public List<OperateLog> OperateLogs { get; set; }
        /// <summary>
        /// FMOID and FMODETAILID are public fields, not properties, so binders or serializers that
        /// handle only properties, such as System.Text.Json with default options, will pass over
        /// them.
        /// </summary>
        public string FMOID;
        public string FMODETAILID;

        public string TeamID { get; set; }

        public string TeamNO { get; set; }

        public string TeamName { get; set; }

        public string ShiftID { get; set; }

        public string ShiftNO { get; set; }

        public string ShiftName { get; set; }


        public string WorkCenterID { get; set; }

        public string WorkCenterNO { get; set; }

        public string WorkCenterName { get; set; }


        public string StockID { get; set; }

        public string SPID { get; set; }

        /// <summary>
        /// Decimal, so it defaults to 0 when not assigned.
        /// </summary>
        public decimal StandPro { get; set; }


        public string ResourcesID { get; set; }

        public string ResourcesNO { get; set; }

        public string ResourcesName { get; set; }




        /// <summary>
        /// An int code for the scanned bar type, with the scanned text held in FInputBarCode.
        /// </summary>
        public int FInputBarType { get; set; }
        public string FInputBarCode { get; set; }
        public string FReportID { get; set; }
        public string FReportNO { get; set; }
        /// <summary>
        /// These decimal quantities all default to 0, and nothing here checks them against one
        /// another.
        /// </summary>
        public decimal FPlanQty { get; set; }
        public decimal FTotalFinishQty { get; set; }
        public decimal FReportedQty { get; set; }

        public decimal FLastQty { get; set; }
        public bool FIsFirst { get; set; }
        public string FFlowCardID { get; set; }
        public string FFlowCardDetailID { get; set; }
        public string FFlowCardNO { get; set; }

        public string FCode { get; set; }

        public string FProcessID { get; set; }
        public string FProcessNO { get; set; }
        public string FProcessName { get; set; }
        public string FMONO { get; set; }
        public string ProductNO { get; set; }
        public string ProductName { get; set; }
        public string ProductID { get; set; }
        public string ProductUnitID { get; set; }
        public string FBatchNO { get; set; }
        public bool FIsHeadQC { get; set; }
        public bool FIsUpperMold { get; set; }
        public bool FIsFeed { get; set; }
        public decimal FInspectionCycle { get; set; }
        public int FReportMode { get; set; }
        public int FSnMode { get; set; }
        public int FMouldCount { get; set; }
        public bool FIsMouldAll { get; set; }
        public decimal FQuaQty { get; set; }
        public bool FIsFeeded { get; set; }
        /// <summary>
        /// These times are nullable, unlike the non-nullable timestamps in some other models, so
        /// unset means null.
        /// </summary>
        public DateTime? FPlanStartTime { get; set; }
        public DateTime? FPlanEndTime { get; set; }
        public DateTime? FFirstStartTime { get; set; }
        public DateTime? FThisStartTime { get; set; }
        /// <summary>
        /// Plain string; no allowed values are enforced here.
        /// </summary>
        public string FDataStatus { get; set; }
    }
}

/*
 * Static settings with one copy per process, holding flags, strings, integer timings and an
 * optional dictionary. Every field is public, mutable and static, so a write from any caller is
 * seen by every other reader. There is no per-request copy.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System.Collections.Generic;

    public class ReportParams
    {
        /// <summary>
        /// IsIni starts false.
        /// </summary>
        public static bool IsIni = false;
        public static bool FIsInputForPPbom = true;
        public static bool ShowSetup = true;
        public static bool ShowDebugMachine = true;
        public static bool ShowFirstOff = true;
        public static bool ShowBreakTime = true;
        public static bool ShowMealTime = true;
        public static bool ShowReSetup = true;
        public static bool ShowSkipFirstOff = true;
        /// <summary>
        /// Static string fields with no initializer, such as this one, FileServerIP, wIP, UploadIP
        /// and BarcodeRule, are null until assigned.
        /// </summary>
        public static string CJ_FORMAT1;
        public static string CJ_FORMAT2;
        public static string CJ_FORMAT3;
        public static string FileServerIP;
        public static string CJ_FORMAT4;
        public static string CJ_FORMAT5;
        public static string PB_LINEWAHO;
        /// <summary>
        /// HX_TIMEA, HX_TIMEB, CR_TIME and WA_TIME are plain ints with these starting values; their
        /// units are not fixed by this class.
        /// </summary>
        public static int HX_TIMEA = 60;
        public static int HX_TIMEB = 30;
        public static int CR_TIME = 60;
        public static int WA_TIME = 180;
        /// <summary>
        /// The only decimal setting; it starts at 180.
        /// </summary>
        public static decimal WorkToStopTime = 180;
        public static bool FIsInputAfterStart = false;
        public static bool FIsWipTrack = false;
        public static bool FIsStartWip = false;
        public static bool FIsContrlShift = false;
        public static bool FIsContrlTeam = false;
        public static bool FIsInputloginUser = false;
        public static bool FIsInputTimeForReportBeginTime = false;
        public static bool FIsWorkCenterOnlyLogin = false;
        public static bool FIsCloseAfterReport = false;
        public static string FTradeType;
        public static bool FNeedWorkInProcessYN = true;
        public static bool DefaultInStock = true;
        public static bool FIsCloseToReport = true;
        public static bool FIsCheckProcess = false;
        public static bool FIsPrintLabel = true;
        public static bool FIsMustDule = false;
        public static string wIP;
        /// <summary>
        /// Starts at 0.
        /// </summary>
        public static int wPort = 0;
        public static int FMateralInputWay = 1;
        public static string RT01A1;
        /// <summary>
        /// Starts null, so readers must check for null before looking up keys.
        /// </summary>
        public static Dictionary<string, string> GZList = null;
        public static bool FIsShowOPCErr = false;
        public static bool FIsShowMESInfoServerErr = false;
        public static bool FIsClearLSW = true;
        public static string UploadIP;
        public static string BarcodeRule;
        /// <summary>
        /// Starts at 0.
        /// </summary>
        public static int CheckInspectionTime = 0;
        public static bool FCreateRepair = false;
        /// <summary>
        /// Static field initializers run before this static constructor body, so FIsCheckProcess
        /// and FIsPrintLabel end as false and true, the same values their initializers already
        /// give.
        /// </summary>
        static ReportParams()
        {
            FIsCheckProcess = false;
            FIsPrintLabel = true;
        }
    }
}

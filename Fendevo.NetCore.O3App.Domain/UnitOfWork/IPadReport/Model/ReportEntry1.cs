/*
 * Holds one T_SFC_REPORTENTRY1 record. It repeats the key, work-center, flow-card and process
 * fields of ReportEntry and adds FBODYID, FEMPID and FGZ. It has no behaviour.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System;

    /// <summary>
    /// 报工用工记录(T_SFC_REPORTENTRY1)
    /// </summary>
    public class ReportEntry1
    {
        public string FINTERID { get; set; }
        public string FBODYID { get; set; }
        public string FDETAILID { get; set; }
        public int FENTRYID { get; set; }
        public string FWORKCENTERID { get; set; }
        public string FRESOURCESID { get; set; }
        public string FFLOWCARDID { get; set; }
        public string FFLOWCARDDETAILID { get; set; }
        public string FPROCESSID { get; set; }
        public string FCODE { get; set; }
        public string FEMPID { get; set; }
        /// <summary>
        /// 工种
        /// </summary>
        public string FGZ { get; set; }
        public DateTime? C_YMD { get; set; }
        public string C_USER { get; set; }
    }
}

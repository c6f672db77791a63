/*
 * Holds one T_PRD_OPERATELOG record as settable properties with no behaviour. Both time fields are
 * nullable and stay null until assigned.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System;

    /// <summary>
    /// 操作响应日志(T_PRD_OPERATELOG)
    /// </summary>
    public class OperateLog
    {
        public string FINTERID { get; set; }
        public string FPHONEID { get; set; }
        public string FRESOURCEID { get; set; }
        public string FREPORTID { get; set; }
        public string FEMPID { get; set; }
        public string FEMPNAME { get; set; }
        public DateTime? FOPERATETIME { get; set; }
        public string FDESCRIPTION { get; set; }
        public DateTime? C_YMD { get; set; }
        public string C_USER { get; set; }
    }
}

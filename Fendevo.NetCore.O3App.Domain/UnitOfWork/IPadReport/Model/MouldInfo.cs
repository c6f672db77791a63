/*
 * Row for one mould, whose start and end times may be absent.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System;

    public class MouldInfo
    {
        public string FINTERID { get; set; }

        public string FNUMBER { get; set; }

        public string FNAME { get; set; }

        /// <summary>
        /// Nullable, so a missing time stays null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? FSTARTTIME { get; set; }

        public DateTime? FENDTIME { get; set; }
    }
}

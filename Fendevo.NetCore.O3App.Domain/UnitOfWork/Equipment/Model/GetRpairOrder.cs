/*
 * Flat row for a repair order list, with no logic.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model
{
    using System;

    public class GetRpairOrder
    {
        public string FINTERID { get; set; }
        public string FBILLNO { get; set; }
        public string FNAME { get; set; }

        public bool FISFINISHED { get; set; }

        /// <summary>
        /// Non-nullable: an unset date becomes DateTime.MinValue rather than null.
        /// </summary>
        public DateTime FDATE { get; set; }

        public string FORDERSTATUS { get; set; }


        public string FMACHINENUMBER { get; set; }
        public string FMACHINENAME { get; set; }
        public string FITEMID { get; set; }
    }
}

/*
 * Shapes for maintenance work: one order row read back to a caller, and two update payloads whose
 * detail lines are loose lists of string-keyed dictionaries. Only the order class has typed
 * columns. The payloads leave key names and value types to whoever builds and reads them.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model
{
    using System;
    using System.Collections.Generic;

    public class GetMaintenanceOrder
    {
        public string FINTERID { get; set; }
        public string FBILLNO { get; set; }
        public string FNAME { get; set; }

        public string FORDERFROM { get; set; }

        public string FORDERSTATUS { get; set; }
        public string FORDERTYPE { get; set; }

        public string FSTATUS { get; set; }

        /// <summary>
        /// FDATE, FASTARTTIME and FAENDTIME are non-nullable DateTime, so missing values surface as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime FDATE { get; set; }
        public bool FISSTOPMACHINE { get; set; }

        public DateTime FASTARTTIME { get; set; }

        public DateTime FAENDTIME { get; set; }

        /// <summary>
        /// Kept as strings, unlike the DateTime fields above, so no date parsing happens at this
        /// layer.
        /// </summary>
        public string FMACHINESTOPSTART { get; set; }

        public string FMACHINESTOPEND { get; set; }

        public string FCONDITIONRESUME { get; set; }

        /// <summary>
        /// Decimal, so it defaults to 0 when not supplied.
        /// </summary>
        public decimal FTOTALSCORE { get; set; }

        public bool FFAULTCLEARANCE { get; set; }


        public string FMACHINENUMBER { get; set; }
        public string FMACHINENAME { get; set; }
        public string FITEMID { get; set; }
        public string FEMPNAME { get; set; }
        /// <summary>
        /// Typed as object, so any shape can be attached; readers must cast or serialize it
        /// themselves.
        /// </summary>
        public object Body1 { get; set; }
        public object Body2 { get; set; }
        public object Body3 { get; set; }
    }

    public class UpdateMaintenanceReport
    {
        public string basicType { get; set; }
        /// <summary>
        /// Each dictionary is one line keyed by column name; nothing here enforces which keys
        /// appear.
        /// </summary>
        public List<Dictionary<string, object>> repair { get; set; }

        public List<Dictionary<string, object>> spareParts { get; set; }

        public List<Dictionary<string, object>> empData { get; set; }
    }
    public class UpdatePartReportAcceptance
    {
        public string basicType { get; set; }
        public List<Dictionary<string, object>> SData { get; set; }
    }
}

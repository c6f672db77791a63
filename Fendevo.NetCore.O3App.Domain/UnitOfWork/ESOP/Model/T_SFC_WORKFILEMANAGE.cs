/*
 * Data holder with explicit backing fields for a record's number, name, version, type, two path
 * strings and an effective and expiry date. Nothing is validated or converted, so values pass
 * through exactly as set.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.Model
{
    using System;

    public class T_SFC_WORKFILEMANAGE
    {

        /// <summary>
        /// Each private field backs exactly one public property below; FIPPATH's property is
        /// declared last even though its field sits among the others.
        /// </summary>
        private string _FNUMBER;
        private string _FNAME;
        private string _FVERSION;
        private string _FTYPE;
        private string _FSERVICEFILEPATH;
        private string _FIPPATH;
        /// <summary>
        /// Non-nullable, so an unset date reads as DateTime.MinValue, not null, and an absent date
        /// cannot be told apart from that minimum value.
        /// </summary>
        private DateTime _FEFFECTIVEDATE;
        private DateTime _FEXPIRYDATE;

        public string FNUMBER
        {
            get { return _FNUMBER; }
            set { _FNUMBER = value; }
        }
        public string FNAME
        {
            get { return _FNAME; }
            set { _FNAME = value; }
        }
        public string FVERSION
        {
            get { return _FVERSION; }
            set { _FVERSION = value; }
        }
        public string FTYPE
        {
            get { return _FTYPE; }
            set { _FTYPE = value; }
        }
        public string FSERVICEFILEPATH
        {
            get { return _FSERVICEFILEPATH; }
            set { _FSERVICEFILEPATH = value; }
        }
        public DateTime FEFFECTIVEDATE
        {
            get { return _FEFFECTIVEDATE; }
            set { _FEFFECTIVEDATE = value; }
        }
        public DateTime FEXPIRYDATE
        {
            get { return _FEXPIRYDATE; }
            set { _FEXPIRYDATE = value; }
        }

        public string FIPPATH
        {
            get { return _FIPPATH; }
            set { _FIPPATH = value; }
        }
    }


}

/*
 * Describes a quality inspection document as data: a T_SFC_QUALITY header owns lists of scheme
 * lines, defective barcodes, scrapped barcodes, standard attachment rows and inspection files, and
 * each scheme line in turn owns a list of T_SFC_QUALITY_ENTRY_ENTRY rows. All of these classes
 * except the attachment row derive from BaseQuality, whose two methods look up a public property
 * of the runtime type by name through reflection. Child lists are created with their owner, so a
 * new header can be filled with Add calls straight away.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.Model {
    #region 检验单
    /// <summary>
    /// 质检检验标准附件
    /// </summary>
    public class T_BD_MCHECKTYPEFILE {
        /// <summary>
        /// Rows of this type sit in the header's STANDARDFILES list; unlike the other classes in
        /// this file it has no BaseQuality base, so it has no IsProperty or GetValue and is read
        /// through its properties directly.
        /// </summary>
        public string FINTERID { get; set; }
        public string FDETAILID { get; set; }
        public int FENTRYID { get; set; }
        public string FNAME { get; set; }
        public string FURL { get; set; }
        public string FSIZE { get; set; }
    }
    /// <summary>
    /// 质检检验通知
    /// </summary>
    public class T_SFC_QUALITY : BaseQuality {
        #region from_ref_generate_models
        /// <summary>
        /// Header values are plain auto-properties with no checks; pairs such as FSTATUS and
        /// FSTATUSNAME, or each ID with its number and name, are stored separately and nothing here
        /// keeps them consistent.
        /// </summary>
        public string FINTERID { get; set; }
        public string FBILLNO { get; set; }
        /// <summary>
        /// Dates here are nullable, so an unset date stays null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? FINSPECTDATE { get; set; }
        public string FDEPTID { get; set; }
        public string FDEPTNO { get; set; }
        public string FDEPTNAME { get; set; }
        public string FSRCFORMID { get; set; }
        public string FSRCID { get; set; }
        public string FSRCBILLNO { get; set; }
        public string FSRCDETAILID { get; set; }
        public string FSRCENTRYID { get; set; }
        public string FPROCESSID { get; set; }
        public string FPROCESSNUMBER { get; set; }
        public string FPROCESSNAME { get; set; }
        public string FINSPECTID { get; set; }
        public string FINSPECTNO { get; set; }
        public string FINSPECTNAME { get; set; }
        public string FMATERIALID { get; set; }
        public string FMATERIALNUMBER { get; set; }
        public string FMATERIALNAME { get; set; }
        public string FSPECIFICATION { get; set; }
        /// <summary>
        /// Quantities are decimal and start at 0; no rule between them, such as good plus bad
        /// against another total, is enforced in this class.
        /// </summary>
        public decimal FLOT { get; set; }
        public decimal FMQTY { get; set; }
        public decimal FGOODQTY { get; set; }
        public decimal FBADQTY { get; set; }
        public decimal FSCRAPQTY { get; set; }
        public string FQCSTATE { get; set; }
        public string FQCRESULT { get; set; }
        public string FFILENO { get; set; }
        public string FFILEAUXPROPID { get; set; }
        public string FFILEAUXPROPNUMBER { get; set; }
        public string FFILEAUXPROPNAME { get; set; }
        public string FDRAWNO { get; set; }
        public string FDRAWAUXPROPID { get; set; }
        public string FLAUTYPE { get; set; }
        public string FINSSOLUID { get; set; }
        public string FNOTE { get; set; }
        public string CUSERNAME { get; set; }
        public string C_USER { get; set; }
        public DateTime? C_YMD { get; set; }
        public string MUSERNAME { get; set; }
        public string M_USER { get; set; }
        public DateTime? M_YMD { get; set; }
        public string FCHECKERID { get; set; }
        public string FCHECKERNAME { get; set; }
        public DateTime? FCHECKDATE { get; set; }
        public string FSUBMITID { get; set; }
        public DateTime? FSUBMITDATE { get; set; }
        public string FSUREID { get; set; }
        public DateTime? FSUREDATE { get; set; }
        public int FSTATUS { get; set; }
        public string FSTATUSNAME { get; set; }
        /// <summary>
        /// FDELETED starts false, so a new header is not marked deleted unless a caller sets it.
        /// </summary>
        public bool FDELETED { get; set; }
        public string FCOMPANYID { get; set; }
        public string FRESOURCEID { get; set; }
        public string FRESOURCENUMBER { get; set; }
        public string FRESOURCENAME { get; set; }
        public int FREPORTMODE { get; set; }
        #endregion
        /// <summary>
        /// Each backing list is created with the object, so ENTRYS, BADBARCODES, DESTROYBARCODES,
        /// STANDARDFILES and INSFILES read as empty lists until a setter assigns something else; a
        /// setter stores the given list reference itself, null included.
        /// </summary>
        private List<T_SFC_QUALITY_ENTRY> _ENTRYS = new List<T_SFC_QUALITY_ENTRY>();
        private List<T_SFC_QUALITY_BADNESS> _BADBARCODES = new List<T_SFC_QUALITY_BADNESS>();
        private List<T_SFC_QUALITY_DESTROY> _DESTROYBARCODES = new List<T_SFC_QUALITY_DESTROY>();
        private List<T_BD_MCHECKTYPEFILE> _STANDARDFILES = new List<T_BD_MCHECKTYPEFILE>();
        private List<T_SFC_QUALITY_ENTRY2> _INSFILES = new List<T_SFC_QUALITY_ENTRY2>();
        /// <summary>
        /// T_SFC_QUALITY_ENTRY
        /// </summary>
        public List<T_SFC_QUALITY_ENTRY> ENTRYS { get => _ENTRYS; set => _ENTRYS = value; }
        /// <summary>
        /// T_SFC_QUALITY_BADNESS
        /// </summary>
        public List<T_SFC_QUALITY_BADNESS> BADBARCODES { get => _BADBARCODES; set => _BADBARCODES = value; }
        /// <summary>
        /// T_SFC_QUALITY_DESTROY
        /// </summary>
        public List<T_SFC_QUALITY_DESTROY> DESTROYBARCODES { get => _DESTROYBARCODES; set => _DESTROYBARCODES = value; }
        /// <summary>
        /// T_BD_MCHECKTYPEFILE
        /// </summary>
        public List<T_BD_MCHECKTYPEFILE> STANDARDFILES { get => _STANDARDFILES; set => _STANDARDFILES = value; }
        /// <summary>
        /// T_SFC_QUALITY_ENTRY2
        /// </summary>
        public List<T_SFC_QUALITY_ENTRY2> INSFILES { get => _INSFILES; set => _INSFILES = value; }
    }
    /// <summary>
    /// 质检检验单检验方案
    /// </summary>
    public class T_SFC_QUALITY_ENTRY : BaseQuality {
        #region from_ref_generate_models
        /// <summary>
        /// A scheme line holds no reference to its header object; the header reaches it through its
        /// ENTRYS list.
        /// </summary>
        public string FINTERID { get; set; }
        public string FDETAILID { get; set; }
        public int FENTRYID { get; set; }
        public string FQCITEMID { get; set; }
        public string FQCITEMNUMBER { get; set; }
        public string FQCITEMNAME { get; set; }
        public bool FDESTORYTEST { get; set; }
        public string FQCLEV { get; set; }
        public string FAQL { get; set; }
        /// <summary>
        /// The sample count is an int, while FAC and FRE next to it are decimal and can hold
        /// fractional values.
        /// </summary>
        public int FSAMPLEQTY { get; set; }
        public decimal FAC { get; set; }
        public decimal FRE { get; set; }
        public string FQCMETHOD { get; set; }
        public string FTOOLID { get; set; }
        public string FTOOLNUMBER { get; set; }
        public string FTOOLNAME { get; set; }
        public string FTOOLUNITID { get; set; }
        public string FTOOLUNITNUMBER { get; set; }
        public string FTOOLUNITNAME { get; set; }
        public string FSTDATA { get; set; }
        public int FQCCOUNT { get; set; }
        public string FQCSTD { get; set; }
        public string FUNITID { get; set; }
        public string FUNITNUMBER { get; set; }
        public string FUNITNAME { get; set; }
        /// <summary>
        /// Measured values and both result fields are strings, so comparing them numerically needs
        /// parsing by the caller.
        /// </summary>
        public string FQCVALUE { get; set; }
        public string FSYSQCRESULT { get; set; }
        public string FQCRESULT { get; set; }
        public string FINSPERSONID { get; set; }
        public string FINSPECTNO { get; set; }
        public string FINSPECTNAME { get; set; }
        public DateTime? FINSDATE { get; set; }
        public string UID { get; set; }
        #endregion
        /// <summary>
        /// Starts as an empty list for each scheme line, so sub-rows can be added without a null
        /// check.
        /// </summary>
        private List<T_SFC_QUALITY_ENTRY_ENTRY> _ENTRYANDENTRYS = new List<T_SFC_QUALITY_ENTRY_ENTRY>();
        public List<T_SFC_QUALITY_ENTRY_ENTRY> ENTRYANDENTRYS { get => _ENTRYANDENTRYS; set => _ENTRYANDENTRYS = value; }
    }
    /// <summary>
    /// Rows of this type make up the header's INSFILES list.
    /// </summary>
    public class T_SFC_QUALITY_ENTRY2 : BaseQuality {
        #region from_ref_generate_models
        public string FINTERID { get; set; }
        public string FDETAILID { get; set; }
        public int FENTRYID { get; set; }
        public string FNAME { get; set; }
        public string FFILENAME { get; set; }
        public string FDATEFILENAME { get; set; }
        public string FFILEURL { get; set; }


        #endregion
        public string FNOTE { get; set; }
        public string UID { get; set; }

    }
    /// <summary>
    /// 质检报废条码，检验单报废关联单据
    /// </summary>
    public class T_SFC_QUALITY_DESTROY : BaseQuality {
        #region from_ref_generate_models
        /// <summary>
        /// This class and T_SFC_QUALITY_BADNESS below carry the same fields; rows are told apart by
        /// their type and by which header list holds them, DESTROYBARCODES or BADBARCODES.
        /// </summary>
        public string FINTERID { get; set; }
        public string FDETAILID { get; set; }
        public int FENTRYID { get; set; }
        public string FBARCODE { get; set; }
        public string FMATERIALID { get; set; }
        public string FMATERIALNUMBER { get; set; }
        public string FMATERIALNAME { get; set; }
        public decimal FQTY { get; set; }
        public string FUNITID { get; set; }
        public string FUNITNUMBER { get; set; }
        public string FUNITNAME { get; set; }
        public string FBADRSONID { get; set; }
        public string FBADRSONNUMBER { get; set; }
        public string FBADRSONNAME { get; set; }
        public string UID { get; set; }
        #endregion
    }
    /// <summary>
    /// Held in the header's BADBARCODES list; its fields match T_SFC_QUALITY_DESTROY one for one.
    /// </summary>
    public class T_SFC_QUALITY_BADNESS : BaseQuality {
        #region from_ref_generate_models
        public string FINTERID { get; set; }
        public string FDETAILID { get; set; }
        public int FENTRYID { get; set; }
        public string FBARCODE { get; set; }
        public string FMATERIALID { get; set; }
        public string FMATERIALNUMBER { get; set; }
        public string FMATERIALNAME { get; set; }
        public decimal FQTY { get; set; }
        public string FUNITID { get; set; }
        public string FUNITNUMBER { get; set; }
        public string FUNITNAME { get; set; }
        public string FBADRSONID { get; set; }
        public string FBADRSONNUMBER { get; set; }
        public string FBADRSONNAME { get; set; }
        public string UID { get; set; }
        #endregion
    }
    #endregion
    /// <summary>
    /// Abstract, so it is used only as a base; its methods call GetType() and therefore see the
    /// public properties of the derived class, for example the T_SFC_QUALITY fields when called on
    /// a header.
    /// </summary>
    abstract public class BaseQuality {
        /// <summary>
        /// The name match is exact and case sensitive: on a header, IsProperty("FBILLNO") is true,
        /// while IsProperty("fbillno") and IsProperty("Missing") are false. A null name makes
        /// GetProperty throw ArgumentNullException.
        /// </summary>
        public bool IsProperty(string propertyName) {
            PropertyInfo theProperty = this.GetType().GetProperty(propertyName);
            if (theProperty != null) {
                return true;
            } else {
                return false;
            }
        }
        /// <summary>
        /// Returns the property's value boxed as object; a name that matches no property gives
        /// string.Empty instead of null, so a missing property and a string property holding an
        /// empty string look the same. On a new header, GetValue("FSTATUS") returns a boxed 0 and
        /// GetValue("ENTRYS") returns the list itself.
        /// </summary>
        public object GetValue(string propertyName) {
            PropertyInfo theProperty = this.GetType().GetProperty(propertyName);
            if (theProperty != null) {
                return theProperty.GetValue(this, null);
            } else {
                return string.Empty;
            }
        }
    }

}

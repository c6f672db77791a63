/*
 * Defines several barcode record shapes that overlap in their F-prefixed fields but differ in
 * which fields they carry and in nullability. BarcodeInfoDto1, 3, 4 and 5 expose a read-only
 * string indexer that finds a property by reflection, so a caller can pick a field by name at run
 * time; BarcodeInfoDto2 and SpMeBarcodeInfoDto have no indexer. Most flags and quantities in the
 * numbered classes are nullable, so an unset value stays null, while SpMeBarcodeInfoDto uses plain
 * value types that fall back to false or 0.
 */
using System;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// Adds FBOXCODETYPE, FAUXPROPID, FKFDATE, FUSEFULDATE, FSTOCKSTATUSID, FSTOCKID and
    /// FSTOCKLOCID to the fields it shares with BarcodeInfoDto3, and lacks MIXBOXFACTOR.
    /// </summary>
    public class BarcodeInfoDto1
    {
        /// <summary>
        /// Looks the name up with GetType().GetProperty, which matches public properties exactly
        /// and case-sensitively; for example this["FQTY"] returns the boxed decimal, or null when
        /// unset, while this["fqty"] finds no property and the GetValue call throws a
        /// NullReferenceException instead of returning null.
        /// </summary>
        public object this[string prop]
        {
            get { return GetType().GetProperty(prop).GetValue(this); }
        }
        public string FBARCODE { get; set; }
        public int? FBARTYPE { get; set; }
        public int? FBARCODESTATUS { get; set; }
        public bool? FISBOX { get; set; }
        /// <summary>
        /// Unlike the nullable flags around it this is a plain int, so an unset value reads 0 and
        /// cannot be told apart from an explicit 0.
        /// </summary>
        public int FBOXCODETYPE { get; set; }
        public bool? FISMIX { get; set; }
        public bool? FINBOX { get; set; }
        public string FLOT { get; set; }
        public string FMATERIALID { get; set; }
        public string FMATERIALNUMBER { get; set; }
        public string FMATERIALNAME { get; set; }
        public string FSPECIFICATION { get; set; }
        public decimal? FQTY { get; set; }
        public string FUNITID { get; set; }
        public string FUNITNAME { get; set; }
        public decimal? FBASEQTY { get; set; }
        public string FBASEUNITID { get; set; }
        public string FBASEUNITNAME { get; set; }
        public bool? FDELETED { get; set; }
        public string FCOMPANYID { get; set; }
        public string FDETAILID { get; set; }
        public string FAUXPROPID { get; set; }
        public DateTime? FKFDATE { get; set; }
        public string FSTOCKSTATUSID { get; set; }
        public DateTime? FUSEFULDATE { get; set; }
        public string FSTOCKID { get; set; }
        public string FSTOCKLOCID { get; set; }
    }
    /// <summary>
    /// Keeps only FBARCODE, FBARTYPE, FISBOX, FINBOX, FQTY and FDELETED, and has no string indexer,
    /// so fields are read only through the properties.
    /// </summary>
    public class BarcodeInfoDto2
    {
        public string FBARCODE { get; set; }
        public int? FBARTYPE { get; set; }
        public bool? FISBOX { get; set; }
        public bool? FINBOX { get; set; }
        public decimal? FQTY { get; set; }
        public bool? FDELETED { get; set; }
    }
    /// <summary>
    /// Shares the material, unit and quantity fields of BarcodeInfoDto1 but drops its stock and
    /// date fields, and adds MIXBOXFACTOR stored as a string rather than a number.
    /// </summary>
    public class BarcodeInfoDto3
    {
        /// <summary>
        /// Same reflection lookup as BarcodeInfoDto1; MIXBOXFACTOR comes back as a string, so a
        /// caller needing a number must parse it.
        /// </summary>
        public object this[string prop]
        {
            get { return GetType().GetProperty(prop).GetValue(this); }
        }
        public string FBARCODE { get; set; }
        public int? FBARTYPE { get; set; }
        public int? FBARCODESTATUS { get; set; }
        public bool? FISBOX { get; set; }
        public bool? FISMIX { get; set; }
        public bool? FINBOX { get; set; }
        public string FLOT { get; set; }
        public string FMATERIALID { get; set; }
        public string FMATERIALNUMBER { get; set; }
        public string FMATERIALNAME { get; set; }
        public string FSPECIFICATION { get; set; }
        public decimal? FQTY { get; set; }
        public string FUNITID { get; set; }
        public string FUNITNAME { get; set; }
        public decimal? FBASEQTY { get; set; }
        public string FBASEUNITID { get; set; }
        public string FBASEUNITNAME { get; set; }
        public bool? FDELETED { get; set; }
        public string FCOMPANYID { get; set; }
        public string FDETAILID { get; set; }
        public string MIXBOXFACTOR { get; set; }
    }
    /// <summary>
    /// Carries FMODELNO and the stock fields but no FLOT, unit ids or box flags; FBOXCODETYPE is
    /// again a plain int that defaults to 0.
    /// </summary>
    public class BarcodeInfoDto4
    {
        /// <summary>
        /// The lookup only sees this class's own properties, so asking for a field that exists in
        /// BarcodeInfoDto1 but not here, such as FLOT, throws.
        /// </summary>
        public object this[string prop]
        {
            get { return GetType().GetProperty(prop).GetValue(this); }
        }
        public string FBARCODE { get; set; }
        public int? FBARTYPE { get; set; }
        public int? FBARCODESTATUS { get; set; }
        public int FBOXCODETYPE { get; set; }
        public string FMATERIALID { get; set; }
        public string FMATERIALNUMBER { get; set; }
        public string FMATERIALNAME { get; set; }
        public string FSPECIFICATION { get; set; }
        public string FMODELNO { get; set; }
        public decimal? FQTY { get; set; }
        public decimal? FBASEQTY { get; set; }
        public string FCOMPANYID { get; set; }
        public string FSTOCKSTATUSID { get; set; }
        public string FSTOCKID { get; set; }
        public string FSTOCKLOCID { get; set; }
    }
    /// <summary>
    /// Holds four strings only: FBARCODE, FMODELNO, FSN and FMOBILLNO.
    /// </summary>
    public class BarcodeInfoDto5
    {
        /// <summary>
        /// Every property here is a string, so any successful lookup returns a string or null.
        /// </summary>
        public object this[string prop]
        {
            get { return GetType().GetProperty(prop).GetValue(this); }
        }
        public string FBARCODE { get; set; }

        public string FMODELNO { get; set; }

        public string FSN { get; set; }
        public string FMOBILLNO { get; set; }
    }
    /// <summary>
    /// Has no indexer, and its flags, quantities and status codes are non-nullable, so unset values
    /// read false or 0 and only the date fields can be null; for example a fresh instance has
    /// FISBOX false, FQTY 0 and FBARCODESTATUS 0.
    /// </summary>
    public class SpMeBarcodeInfoDto
    {
        public string FINTERID { get; set; }
        public decimal FTOTALQTY { get; set; }
        public DateTime? FMFGDATE { get; set; }
        public string FOBARCODE { get; set; }
        public string FMATERIALID { get; set; }
        public int FBARCODESTATUS { get; set; }
        public string FBARCODE { get; set; }
        public bool FISBOX { get; set; }
        public bool FISMIX { get; set; }
        public string FLOTID { get; set; }
        public string FLOT { get; set; }
        public int FSTOCKSTATUS { get; set; }
        public DateTime? FINSPECTDATE { get; set; }
        public string FINSPECTID { get; set; }
        public string FSUPPLYID { get; set; }
        public string FAUXPROPID { get; set; }
        public DateTime? FDATE { get; set; }
        public int FKID { get; set; }
        public decimal FQTY { get; set; }
        public string FUNITID { get; set; }
        public string FSTOCKID { get; set; }
        public string FSTOCKLOCID { get; set; }
        public string FCURRID { get; set; }
        public bool FINBOX { get; set; }
        public DateTime? FKFDATE { get; set; }
        public int FKFPERIOD { get; set; }
        public int FSTATUS { get; set; }
        public bool FDELETED { get; set; }
        public int FBARTYPE { get; set; }
        public decimal FBASEQTY { get; set; }
        public string FBASEUNITID { get; set; }
        public string FKFUNIT { get; set; }
        public string FCOMPANYID { get; set; }
        public decimal FSECUNITQTY { get; set; }
        public string FSECUNITID { get; set; }
        public string FKEEPERTYPEID { get; set; }
        public string FKEEPERID { get; set; }
        public string FOWNERTYPEID { get; set; }
        public string FOWNERID { get; set; }
        public string FSTOCKSTATUSID { get; set; }
        public DateTime? FUSEFULDATE { get; set; }
    }
}

/*
 * Defines a barcode record under an energy name whose members match BarcodeInfoDto3 one for one,
 * including the string MIXBOXFACTOR and the reflection indexer; as a distinct type it is not
 * interchangeable with it.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    public class EnergyInfoDto3
    {
        /// <summary>
        /// Finds the property by exact, case-sensitive name, so an unknown name throws instead of
        /// returning null.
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
     
   
}

/*
 * Holds one spare-part row as strings plus a decimal FQTY, which reads 0 when unset.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model
{
    public class GetSparePart
    {
        public string FINTERID { get; set; }
        public string FBILLNO { get; set; }
        public string FNAME { get; set; }
        public string FEQMODEL { get; set; }
        public decimal FQTY { get; set; }
    }
}

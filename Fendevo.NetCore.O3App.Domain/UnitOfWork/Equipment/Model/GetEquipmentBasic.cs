/*
 * Holds four string fields for a piece of equipment, with no behaviour or checks.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model
{
    public class GetEquipmentBasic
    {
        public string FID { get; set; }
        public string FNO { get; set; }
        public string FNAME { get; set; }
        public string FCOMPANYID { get; set; }
    }
}

/*
 * Pairs a basicType string with an fID string, both null until set.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model
{
    public class DeleteBill
    {
        public string basicType { get; set; }
        public string fID { get; set; }
    }
}

/*
 * Carries one string code, with no logic.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    public class ThirdSn
    {
        public string FSNCode { get; set; }
    }
}

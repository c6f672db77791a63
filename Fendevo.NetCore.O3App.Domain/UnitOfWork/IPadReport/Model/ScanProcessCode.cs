/*
 * Carries a single scanned barcode string.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    public class ScanProcessCode
    {
        public string Barcode { get; set; }

    }
}

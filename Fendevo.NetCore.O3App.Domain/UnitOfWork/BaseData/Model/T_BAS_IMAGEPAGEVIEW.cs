/*
 * Two string fields, FIMAGE and FIMAGEBASE64, with no behavior.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{

    public class T_BAS_IMAGEPAGEVIEW
    {
        public string FIMAGE { get; set; }

        public string FIMAGEBASE64 { get; set; }
    }
}

/*
 * Empty class with no members; its instances carry no data.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    public class T_SAL_OUTSTOCK
    {

    }
}

/*
 * Declares an empty class with no members, methods or state.
 */
namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    public class STK_TRANSFERVIRTUAL
    {
    }
}

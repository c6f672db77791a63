
namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    /// <summary>
    /// 虚仓库存调价单
    /// </summary>
    public class STK_STOCKDIFF
    {
    }
}

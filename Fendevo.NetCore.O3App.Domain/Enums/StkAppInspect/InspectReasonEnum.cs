/*
 * Four reason codes numbered one to four; no member has zero, so default(InspectReasonEnum)
 * matches none of them.
 */
namespace Fendevo.NetCore.O3App.Domain.Enums.StkAppInspect
{
    public enum InspectReasonEnum
    {
        StockStatusConvert = 1,//库存状态调整
        StatusConvert = 2,//状态调整
        LotAdjust = 3,//批次调整
        MisDelivery = 4,//误发单
    }
}

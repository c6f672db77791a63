/*
 * Mapping contract: one overload creates a destination from any source, and the other also
 * receives a destination.
 */
namespace Fendevo.NetCore.O3App.Shared
{
    /// <summary>
    /// 对象映射接口
    /// </summary>
    public interface IMapper
    {
        TDestination Map<TDestination>(object source);

        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }
}

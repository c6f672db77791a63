namespace Fendevo.NetCore.O3App.Domain.Interface
{
    /// <summary>定义BaseEntity</summary>
    public class BaseEntity
    {
    }
}

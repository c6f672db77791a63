namespace Fendevo.NetCore.O3App.Domain.Interface
{
    /// <summary>
    /// Base of every service interface, typed by the entity the service works on.
    /// </summary>
    public interface IService<TEntity> where TEntity : BaseEntity
    {
    }
}

namespace Fendevo.NetCore.O3App.Domain
{
    /// <summary>основной интерфейс сущности</summary>
    /// <typeparam name="T">Тип идентификатора сущности</typeparam>
    public interface IEntity<T>
    {
        /// <summary>
        /// The id type is the type parameter, and Id stays settable after construction.
        /// </summary>
        T Id { get; set; }
    }
}

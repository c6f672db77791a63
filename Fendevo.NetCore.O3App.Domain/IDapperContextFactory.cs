namespace Fendevo.NetCore.O3App.Domain
{
    /// <summary>
    /// Defaults to the PDAServerContext key and is not read-only.
    /// </summary>
    public interface IDapperContextFactory
    {
        /// <summary>
        /// 返回一个DapperContext实例
        /// </summary>
        /// <param name="dbName">会话的数据库关键字</param>
        /// <param name="readonly">默认不只读</param>
        /// <returns></returns>
        IDapperContext Create(string dbName = "PDAServerContext", bool @readonly = false);
    }
}

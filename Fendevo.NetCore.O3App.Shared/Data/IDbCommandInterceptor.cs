/*
 * Hook contract that receives the database name and SQL text before a statement executes.
 */
namespace Fendevo.NetCore.O3App.Shared.Data
{
    /// <summary>
    /// 命令执行拦截器：语句执行前收到数据库名和命令文本
    /// </summary>
    public interface IDbCommandInterceptor
    {
        void Executing(string dbName, string sql);
    }
}

/*
 * Creates units of work for a named database, defaulting to PDAServerContext, optionally
 * read-only.
 */
namespace Fendevo.NetCore.O3App.Domain
{
    public interface IDapperUnitOfWorkFactory
    {
        IDapperUnitOfWork Create(string dbName = "PDAServerContext", bool @readonly = false);
    }
}

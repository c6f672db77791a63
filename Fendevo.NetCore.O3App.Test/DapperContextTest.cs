using Fendevo.NetCore.O3App.Domain;
using Xunit;

namespace Fendevo.NetCore.O3App.Test
{
    public class DapperContextTest : TestBase
    {
        public DapperContextTest(TestStartupFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// A context from the factory opens a connection to the database of the DbEndpoints settings
        /// and runs a transaction on it.
        /// </summary>
        [Fact]
        public void A_context_from_the_factory_runs_a_transaction_on_the_database()
        {
            using (var context = GetService<IDapperContextFactory>().Create())
            {
                context.BeginTransaction();
                Assert.True(context.IsTransactionStarted);
                context.Commit();
                Assert.False(context.IsTransactionStarted);
            }
        }
    }
}

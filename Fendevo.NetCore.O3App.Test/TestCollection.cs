/*
 * Makes every "TestCollection" class share one TestStartupFixture instance.
 */
using Xunit;

namespace Fendevo.NetCore.O3App.Test
{
    [CollectionDefinition("TestCollection")]
    public class TestCollection : ICollectionFixture<TestStartupFixture>
    {
    }
}

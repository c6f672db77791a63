using System.IO;
using System.Linq;
using System.Reflection;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Fendevo.NetCore.O3App.Test
{
    public class ServiceRegisterTest : TestBase
    {
        public ServiceRegisterTest(TestStartupFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Every class marked [MapTo] in the loaded Fendevo assemblies is registered in the container
        /// that ServiceRegister fills (services read the login from the request, so they are built
        /// inside requests only).
        /// </summary>
        [Fact]
        public void Every_MapTo_class_is_registered()
        {
            var marked = Directory.EnumerateFiles(Path.GetDirectoryName(typeof(ServiceRegister).Assembly.Location), "Fendevo*.dll")
                .Select(Assembly.LoadFrom)
                .SelectMany(assembly => assembly.GetTypes())
                .Select(type => type.GetCustomAttribute<MapToAttribute>())
                .Where(attribute => attribute != null && !attribute.ServiceType.IsGenericTypeDefinition)
                .ToList();
            Assert.NotEmpty(marked);
            var registered = ServiceProvider.GetRequiredService<IServiceProviderIsService>();
            Assert.All(marked, attribute => Assert.True(registered.IsService(attribute.ServiceType), attribute.ServiceType.FullName));
        }
    }
}

/*
 * Base class for tests in the shared collection; it takes the running host from the fixture and
 * gives subclasses its container and configuration.
 */
using System;
using Serilog;
using Xunit;
using Xunit.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace Fendevo.NetCore.O3App.Test
{
    [Collection("TestCollection")]
    public class TestBase
    {
        protected readonly IServiceProvider ServiceProvider;

        protected readonly IConfiguration Configuration;

        public TestBase(TestStartupFixture fixture)
        {
            ServiceProvider = fixture.Services;
            Configuration = ServiceProvider.GetService<IConfiguration>();
        }

        /// <summary>
        /// Binds the section under key to a new T; nested keys use the colon form, as in
        /// "Section:Child".
        /// </summary>
        protected virtual T GetConfigSection<T>(string key)
        {
            var configs = Configuration.GetSection(key);
            configs = configs ?? throw new ArgumentException("Not Exists Config Key: " + key);
            return configs.Get<T>();
        }
        /// <summary>
        /// Resolves from the host's root provider and yields null when T is not registered.
        /// </summary>
        protected virtual T GetService<T>()
        {
            return ServiceProvider.GetService<T>();
        }
    }
}

using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Fendevo.NetCore.O3App.Shared;
using Serilog;

namespace Fendevo.NetCore.O3App.Infrastructure
{
	public static class SkynetLoggerExtensions
	{
		public static IServiceCollection AddSkynetLogger(this IServiceCollection services)
		{
			// TryAdd keeps any ILogger<> registered earlier; one instance per closed type.
			services.TryAddSingleton(typeof(ILogger<>), typeof(SkynetLogger<>));
			return services;
		}

		/// <summary>
		/// The web host form of Serilog's UseSerilog that Program and the test fixture call: the host's
		/// logging goes to the logger that configure builds.
		/// </summary>
		public static IWebHostBuilder UseSerilog(this IWebHostBuilder builder, Action<WebHostBuilderContext, LoggerConfiguration> configure)
		{
			return builder.ConfigureServices((context, services) =>
				services.AddSerilog(configuration => configure(context, configuration)));
		}
	}
}

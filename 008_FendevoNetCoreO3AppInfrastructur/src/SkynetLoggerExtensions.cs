using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Fendevo.NetCore.O3App.Shared;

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
	}
}

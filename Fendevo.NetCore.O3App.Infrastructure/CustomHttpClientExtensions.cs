/*
 * Registers the open generic FormHttpClient<> and JsonHttpClient<> as transient services, leaving
 * any existing registration for either in place.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Fendevo.NetCore.O3App.Infrastructure
{
	public static class CustomHttpClientExtensions
	{
		public static IServiceCollection AddCustomHttpClient(this IServiceCollection services)
		{
			services.TryAddTransient(typeof(FormHttpClient<>));
			services.TryAddTransient(typeof(JsonHttpClient<>));

			return services;
		}
	}
}

/*
 * Registers the trace services; TryAdd leaves any existing registration in place.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Fendevo.NetCore.O3App.Domain;

namespace Fendevo.NetCore.O3App.Infrastructure
{
    public static class TraceIdServiceExtensions
    {
        public static IServiceCollection AddTraceId(this IServiceCollection serviceCollection)
        {
            // Singleton, so one TransactionSequence counter serves the whole process; the factory
            // is transient.
            serviceCollection.TryAddSingleton<ITraceContextAccessor, TraceContextAccessor>();
            serviceCollection.TryAddTransient<ITraceContextFactory, TraceContextFactory>();

            return serviceCollection;
        }

    }
}

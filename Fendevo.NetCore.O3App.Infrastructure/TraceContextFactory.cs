using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;

namespace Fendevo.NetCore.O3App.Infrastructure
{
    /// <summary>
    /// The parameterless constructor gives a factory that creates contexts without storing them
    /// anywhere.
    /// </summary>
    public class TraceContextFactory : ITraceContextFactory
    {
        private readonly ITraceContextAccessor traceContextAccessor;

        public TraceContextFactory()
            : this(null)
        {
        }

        public TraceContextFactory(ITraceContextAccessor traceContextAccessor)
        {
            this.traceContextAccessor = traceContextAccessor;
        }

        /// <summary>
        /// Creates a new TraceContext and stores it in the accessor.
        ///
        /// Note:
        /// We also need to call factory.Dispose to remove TraceContext from scope.
        /// </summary>
        public TraceContext Create(string traceId, string header)
        {
            var traceContext = new TraceContext(traceId, header);

            // Storing it in the async-local accessor makes it readable by code later in the same
            // async flow.
            if (traceContextAccessor != null) traceContextAccessor.TraceContext = traceContext;

            return traceContext;
        }

        /// <summary>
        /// Only clears the current flow's context; the TraceContext object itself is not disposed.
        /// </summary>
        public void Dispose()
        {
            if (traceContextAccessor != null) traceContextAccessor.TraceContext = null;
        }
    }
}

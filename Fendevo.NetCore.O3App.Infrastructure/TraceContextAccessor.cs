/*
 * Holds the current TraceContext in a static AsyncLocal, so each async flow, such as one request,
 * sees its own value through any instance.
 */
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using System.Threading;

namespace Fendevo.NetCore.O3App.Infrastructure
{
    public class TraceContextAccessor : ITraceContextAccessor
    {
        private static AsyncLocal<TraceContext> traceContext = new();

        private volatile int transactionSequence;

        public TraceContext TraceContext
        {
            get
            {
                return traceContext.Value;
            }
            set
            {
                traceContext.Value = value;
            }
        }

        public long TransactionSequence
        {
            get
            {
                // Every read increments and returns the new value, so the first read gives 1;
                // Interlocked stops concurrent readers from getting the same number.
                return Interlocked.Increment(ref transactionSequence);
            }
        }
    }
}

/*
 * Exposes a settable current TraceContext plus a read-only transaction sequence number.
 */
using Fendevo.NetCore.O3App.Domain.Models;

namespace Fendevo.NetCore.O3App.Domain
{
    public interface ITraceContextAccessor
    {
        TraceContext TraceContext { get; set; }

        long TransactionSequence { get; }
    }
}

/*
 * Immutable pair of a trace id and a header name, with the header defaulting to apm-traceid; the
 * constructor passes both values through Guard.ArgumentNotNullOrWhiteSpace before storing them.
 */
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Domain.Models
{
    public class TraceContext
    {
        public TraceContext(string traceId, string header = "apm-traceid")
        {
            Guard.ArgumentNotNullOrWhiteSpace(traceId, nameof(traceId));
            Guard.ArgumentNotNullOrWhiteSpace(header, nameof(header));

            TraceId = traceId;
            Header = header;
        }

        public string TraceId { get; }

        public string Header { get; }
    }
}

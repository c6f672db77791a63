/*
 * Builds a TraceContext from a trace id and header name, and offers Dispose.
 */
using Fendevo.NetCore.O3App.Domain.Models;

namespace Fendevo.NetCore.O3App.Domain
{
    public interface ITraceContextFactory
    {
         TraceContext Create(string traceId, string header);

         void Dispose();
    }
}

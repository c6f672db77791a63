namespace Fendevo.NetCore.O3App.Infrastructure
{
    /// <summary>
    /// Settings of TraceIdMiddleware: the request/response header that carries the trace id, and
    /// whether the id is copied to HttpContext.TraceIdentifier and to the response.
    /// </summary>
    public class TraceIdOptions
    {
        private const string DefaultHeader = "apm-traceid";

        public string Header { get; set; } = DefaultHeader;

        public bool IncludeInResponse { get; set; } = true;

        public bool UpdateTraceIdentifier { get; set; } = true;
    }
}

/*
 * Makes HttpClientBase label its POST bodies as form-urlencoded; all request, logging and parsing
 * behaviour comes from the base class.
 */
using Fendevo.NetCore.O3App.Shared;
using System.Net.Http;

namespace Fendevo.NetCore.O3App.Infrastructure
{
	public class FormHttpClient<T> : HttpClientBase<T> where T : class
	{
		public FormHttpClient(ILogger<T> logger, IHttpClientFactory httpClientFactory) : base(logger, httpClientFactory) { }

		protected override string ContentType => "application/x-www-form-urlencoded";
	}
}

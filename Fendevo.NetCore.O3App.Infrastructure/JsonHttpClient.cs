/*
 * Makes HttpClientBase label POST bodies as application/json, the same type the base class already
 * uses; all other behaviour is inherited.
 */
using Fendevo.NetCore.O3App.Shared;
using System.Net.Http;

namespace Fendevo.NetCore.O3App.Infrastructure
{
	public class JsonHttpClient<T> : HttpClientBase<T> where T : class
	{
		public JsonHttpClient(ILogger<T> logger, IHttpClientFactory httpClientFactory) : base(logger, httpClientFactory) { }

		protected override string ContentType => "application/json";
	}
}

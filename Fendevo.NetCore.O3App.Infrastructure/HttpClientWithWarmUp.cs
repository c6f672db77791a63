/*
 * Holds one HttpClient per instance, bound to the subclass's BaseUri and warmed up in the
 * constructor with a blocking HEAD request, then reused for each later call. Paths passed to
 * GetAsync and PostAsync are resolved against that base address, and each call is cut off by its
 * own CancellationTokenSource rather than by changing the shared client's timeout. A non-success
 * status yields empty text, which the typed overloads turn into default; each exception is logged
 * at Error and rethrown.
 */
using Microsoft.Extensions.Configuration;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Infrastructure
{
	public abstract class HttpClientWithWarmUp<TCategoryName> where TCategoryName : class
	{
		private const int DefaultMillisecondsDelay = 3000;
		/// <summary>
		/// Created once in the constructor; never null after construction, because a null from
		/// InitHttpClient throws WebException.
		/// </summary>
		private readonly HttpClient httpClient;

		protected ILogger Logger { get; }
		protected IConfiguration Configuration { get; }
		protected IHttpClientFactory HttpClientFactory { get; set; }
		/// <summary>
		/// Read by InitHttpClient while the base constructor runs, so an override must not depend
		/// on fields the subclass constructor sets later.
		/// </summary>
		protected abstract Uri BaseUri { get; }

		public HttpClientWithWarmUp(ILogger<TCategoryName> logger, IConfiguration configuration, IHttpClientFactory httpClientFactory)
		{
			Logger = Guard.ArgumentNotNull(logger, nameof(logger));
			Configuration = Guard.ArgumentNotNull(configuration, nameof(configuration));
			HttpClientFactory = Guard.ArgumentNotNull(httpClientFactory, nameof(httpClientFactory));
			this.httpClient = InitHttpClient() ?? throw new WebException("HttpClient Uninitialized");

		}

		/// <summary>
		/// Blocks on the HEAD request; a failure to send surfaces through Result as an
		/// AggregateException and aborts construction, while a reply with a non-success status only
		/// writes a WarmUp warning.
		/// </summary>
		protected virtual HttpClient InitHttpClient()
		{
			var client = HttpClientFactory.CreateClient();
			client.BaseAddress = BaseUri;
			// Asks the server to keep the connection open so later calls over this client can
			// reuse it.
			client.DefaultRequestHeaders.Connection.Add("keep-alive");
			// This 3000 ms client timeout stays in force for each later call too, so a
			// millisecondsDelay above it does not lengthen the wait.
			client.Timeout = TimeSpan.FromMilliseconds(DefaultMillisecondsDelay);
			// An empty relative URI makes the HEAD request target BaseUri itself.
			var request = new HttpRequestMessage(HttpMethod.Head, string.Empty);
			var calltask = client.SendAsync(request);
			Task.WaitAny(calltask);
			var response = calltask.Result;
			if (!response.IsSuccessStatusCode)
			{
				Logger.Warn(new { client.BaseAddress.AbsoluteUri, response.StatusCode }, "WarmUp", "", "InitHttpClient");
			}

			return client;
		}

		protected virtual string GetBaseUrl(string url)
		{
			// Trims whitespace, strips all trailing slashes and appends exactly one: " v1/orders//
			// " gives "v1/orders/", and null gives "/".
			return $"{(url ?? string.Empty).Trim().TrimEnd('/').Trim()}{'/'}";
		}

		public async Task<string> GetAsync(string url, Encoding encoding = null, string filter1 = "", string filter2 = "", string callerName = "", int millisecondsDelay = DefaultMillisecondsDelay)
		{
			var extraInfo = new Dictionary<string, object>();
			// The logged url is the base address text followed by url exactly as given.
			extraInfo.Add("url", httpClient.BaseAddress.AbsoluteUri + url);
			extraInfo.Add("method", "get");
			var sw = Stopwatch.StartNew();
			var responseText = string.Empty;
			try
			{
				// Zero or negative falls back to 3000 ms; with the default, a call is cancelled
				// after three seconds and the cancellation exception is logged and rethrown below.
				var cts = new CancellationTokenSource(millisecondsDelay <= 0 ? DefaultMillisecondsDelay : millisecondsDelay);
				var response = await httpClient.GetAsync(url, cts.Token);
				var resultBytes = response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : Array.Empty<byte>();
				responseText = (encoding ?? Encoding.UTF8).GetString(resultBytes);

				sw.Stop();
				extraInfo.Add("Elapsed", sw.ElapsedMilliseconds.ToString());
				extraInfo.Add("responseText", responseText);
				Logger.Debug(extraInfo, filter1, filter2, callerName);
			}
			catch (Exception ex)
			{
				sw.Stop();
				extraInfo.Add("Elapsed", sw.ElapsedMilliseconds.ToString());
				extraInfo.Add("ex", ex);
				Logger.Error(ex, extraInfo, filter1, filter2, callerName);

				throw;
			}

			return responseText;
		}

		/// <summary>
		/// [CallerMemberName] supplies callerName, which the string overload takes positionally and
		/// only writes into the log entry.
		/// </summary>
		public async Task<T> GetAsync<T>(string url, Encoding encoding = null, string filter1 = "", string filter2 = "", int millisecondsDelay = DefaultMillisecondsDelay, [CallerMemberName] string callerName = "")
		{
			var response = await GetAsync(url, encoding, filter1, filter2, callerName, millisecondsDelay);

			return response.IsNullOrWhiteSpace() ? default : response.FromJson<T>();
		}

		public async Task<string> PostAsync(string url, string postData, IDictionary<string, string> headers = null, Encoding encoding = null, string filter1 = "", string filter2 = "", string callerName = "", int millisecondsDelay = DefaultMillisecondsDelay)
		{
			var extraInfo = new Dictionary<string, object>();
			extraInfo.Add("url", httpClient.BaseAddress.AbsoluteUri + url);
			extraInfo.Add("method", "post");
			extraInfo.Add("requestText", postData);
			var sw = Stopwatch.StartNew();
			var responseText = string.Empty;
			try
			{
				var httpContent = new StringContent(postData);
				// Each body, including the XML one from PostWithXmlResponseAsync, is labelled
				// application/json here; there is no ContentType hook as in HttpClientBase.
				httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
				var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = httpContent };
				if (headers?.Count > 0)
				{
					foreach (var item in headers)
					{
						// Headers go on this request rather than on the shared client, so they do
						// not carry over into other calls.
						request.Headers.Add(item.Key, item.Value);
					}
				}
				var cts = new CancellationTokenSource(millisecondsDelay <= 0 ? DefaultMillisecondsDelay : millisecondsDelay);
				var response = await httpClient.SendAsync(request, cts.Token);
				var resultBytes = response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : Array.Empty<byte>();
				responseText = (encoding ?? Encoding.UTF8).GetString(resultBytes);

				sw.Stop();
				extraInfo.Add("Elapsed", sw.ElapsedMilliseconds.ToString());
				extraInfo.Add("responseText", responseText);
				Logger.Debug(extraInfo, filter1, filter2, callerName);
			}
			catch (Exception ex)
			{
				sw.Stop();
				extraInfo.Add("Elapsed", sw.ElapsedMilliseconds.ToString());
				extraInfo.Add("ex", ex);
				Logger.Error(ex, extraInfo, filter1, filter2, callerName);

				throw;
			}

			return responseText;
		}

		public async Task<T> PostAsync<T>(string url, string postData, IDictionary<string, string> headers = null, Encoding encoding = null, string filter1 = "", string filter2 = "", int millisecondsDelay = DefaultMillisecondsDelay, [CallerMemberName] string callerName = "")
		{
			var response = await PostAsync(url, postData, headers, encoding, filter1, filter2, callerName, millisecondsDelay);

			return response.IsNullOrWhiteSpace() ? default : response.FromJson<T>();
		}

		public async Task<TOut> PostAsync<TIn, TOut>(string url, TIn postData, IDictionary<string, string> headers = null, Encoding encoding = null, string filter1 = "", string filter2 = "", int millisecondsDelay = DefaultMillisecondsDelay, [CallerMemberName] string callerName = "") where TOut : class, new()
		{
			// postData is serialized with ToJson before the string overload sends it.
			var response = await PostAsync(url, postData.ToJson(), headers, encoding, filter1, filter2, callerName, millisecondsDelay);

			return response.IsNullOrWhiteSpace() ? default : response.FromJson<TOut>();
		}

		public async Task<T> PostWithXmlResponseAsync<T>(string url, string xmlString, IDictionary<string, string> headers = null, Encoding encoding = null, string filter1 = "", string filter2 = "", int millisecondsDelay = DefaultMillisecondsDelay, [CallerMemberName] string callerName = "") where T : class, new()
		{
			// Only the reply is parsed as XML; blank text gives default.
			var response = await PostAsync(url, xmlString, headers, encoding, filter1, filter2, callerName, millisecondsDelay);

			return response.IsNullOrWhiteSpace() ? default : response.FromXml<T>();
		}
	}
}

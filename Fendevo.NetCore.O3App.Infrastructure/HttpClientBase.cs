/*
 * Sends GET and POST requests through a fresh client from IHttpClientFactory on each call, decodes
 * the body to text and logs each exchange. The string-returning GetAsync and PostAsync do the
 * network work, and the generic overloads call them and turn the text into an object from JSON or
 * XML. Subclasses only choose the content type that POST bodies are labelled with. A non-success
 * status is not an error here: it yields empty text, which the typed overloads turn into default.
 */
using Newtonsoft.Json;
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
	public abstract class HttpClientBase<TCategoryName> where TCategoryName : class
	{
		protected ILogger Logger { get; }
		protected IHttpClientFactory HttpClientFactory { get; }

		protected HttpClientBase(ILogger<TCategoryName> logger, IHttpClientFactory httpClientFactory)
		{
			Logger = Guard.ArgumentNotNull(logger, nameof(logger));
			HttpClientFactory = Guard.ArgumentNotNull(httpClientFactory, nameof(httpClientFactory));
		}

		/// <summary>
		/// JSON unless a subclass overrides it; only PostAsync reads it, to label the request body.
		/// </summary>
		protected virtual string ContentType => "application/json";

		/// <summary>
		/// When false, failures are rethrown without an Error entry; successful calls still write
		/// their Debug entry.
		/// </summary>
		public bool WriteErrorLog { get; set; } = true;

		public async Task<string> GetAsync(string url, int timeout = 6000, IDictionary<string, string> headers = null, Encoding encoding = null, string filter1 = "", string filter2 = "", string callerName = "")
		{
			// extraInfo gathers url, method, elapsed milliseconds and the response text or
			// exception into one structured log entry per call.
			var extraInfo = new Dictionary<string, object>();
			extraInfo.Add("url", url);
			extraInfo.Add("method", "get");
			var sw = Stopwatch.StartNew();
			var responseText = string.Empty;
			try
			{
				var client = HttpClientFactory.CreateClient();
				// Zero or negative leaves the factory client's own timeout in place; the default
				// 6000 means six seconds.
				if (timeout > 0)
				{
					client.Timeout = TimeSpan.FromMilliseconds(timeout);
				}
				// Headers go on this call's client only, since CreateClient hands out a new
				// instance each time.
				if (headers?.Count > 0)
				{
					foreach (var item in headers)
					{
						client.DefaultRequestHeaders.Add(item.Key, item.Value);
					}
				}

				var response = await client.GetAsync(url);
				// A non-success status skips the body, so the caller gets an empty string rather
				// than an exception; failures that throw, such as a timeout, reach the catch.
				var resultBytes = response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : Array.Empty<byte>();
				responseText = (encoding ?? Encoding.UTF8).GetString(resultBytes);

				sw.Stop();
				extraInfo.Add("Elapsed", sw.ElapsedMilliseconds.ToString());
				extraInfo.Add("responseText", responseText);

				Logger.Debug(extraInfo, filter1, filter2, callerName);
			}
			catch (Exception ex)
			{
				if (WriteErrorLog)
				{
					sw.Stop();
					extraInfo.Add("Elapsed", sw.ElapsedMilliseconds.ToString());
					extraInfo.Add("ex", ex);
					Logger.Error(ex, extraInfo, filter1, filter2, callerName);
				}

				// The exception is rethrown whether or not it was logged, so callers see the
				// original failure.
				throw;
			}

			return responseText;
		}

		/// <summary>
		/// [CallerMemberName] fills callerName with the calling member's name, which the string
		/// overload only forwards into the log entry.
		/// </summary>
		public async Task<T> GetAsync<T>(string url, int timeout = 6000, IDictionary<string, string> headers = null, Encoding encoding = null, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			var response = await GetAsync(url, timeout, headers, encoding, filter1, filter2, callerName);

			// Blank text, which includes every non-success status, gives default without reaching
			// FromJson.
			return response.IsNullOrWhiteSpace() ? default : response.FromJson<T>();
		}

		public async Task<string> PostAsync(string url, string postData, int timeout = 6000, IDictionary<string, string> headers = null, Encoding encoding = null, string filter1 = "", string filter2 = "", string callerName = "")
		{
			var extraInfo = new Dictionary<string, object>();
			extraInfo.Add("url", url);
			extraInfo.Add("method", "post");
			extraInfo.Add("requestText", postData);
			var sw = Stopwatch.StartNew();
			var responseText = string.Empty;
			try
			{
				var client = HttpClientFactory.CreateClient();
				if (timeout > 0)
				{
					client.Timeout = TimeSpan.FromMilliseconds(timeout);
				}

				var httpContent = new StringContent(postData);
				// The StringContent header is replaced, so the body is labelled with this class's
				// ContentType (JSON or form-urlencoded) instead of the StringContent default.
				httpContent.Headers.ContentType = new MediaTypeHeaderValue(ContentType);
				if (headers?.Count > 0)
				{
					foreach (var item in headers)
					{
						client.DefaultRequestHeaders.Add(item.Key, item.Value);
					}
				}
				var response = await client.PostAsync(url, httpContent);
				var resultBytes = response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : Array.Empty<byte>();
				responseText = (encoding ?? Encoding.UTF8).GetString(resultBytes);

				sw.Stop();
				extraInfo.Add("Elapsed", sw.ElapsedMilliseconds.ToString());
				extraInfo.Add("responseText", responseText);

				Logger.Debug(extraInfo, filter1, filter2, callerName);
			}
			catch (Exception ex)
			{
				if (WriteErrorLog)
				{
					sw.Stop();
					extraInfo.Add("Elapsed", sw.ElapsedMilliseconds.ToString());
					extraInfo.Add("ex", ex);
					Logger.Error(ex, extraInfo, filter1, filter2, callerName);
				}

				throw;
			}

			return responseText;
		}

		public async Task<T> PostAsync<T>(string url, string postData, int timeout = 6000, IDictionary<string, string> headers = null, Encoding encoding = null, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			var response = await PostAsync(url, postData, timeout, headers, encoding, filter1, filter2, callerName);

			return response.IsNullOrWhiteSpace() ? default : response.FromJson<T>();
		}

		public async Task<TOut> PostAsync<TIn, TOut>(string url, TIn postData, int timeout = 6000, IDictionary<string, string> headers = null, Encoding encoding = null, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "") where TOut : class, new()
		{
			// postData is serialized with ToJson whatever ContentType a subclass sets.
			var response = await PostAsync(url, postData.ToJson(), timeout, headers, encoding, filter1, filter2, callerName);

			return response.IsNullOrWhiteSpace() ? default : response.FromJson<TOut>();
		}

		public async Task<T> PostWithXmlResponseAsync<T>(string url, string xmlString, int timeout = 6000, IDictionary<string, string> headers = null, Encoding encoding = null, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "") where T : class, new()
		{
			// The XML string is sent like any other body, labelled with ContentType, and only the
			// reply is parsed as XML.
			var response = await PostAsync(url, xmlString, timeout, headers, encoding, filter1, filter2, callerName);

			return response.IsNullOrWhiteSpace() ? default : response.FromXml<T>();
		}
	}
}

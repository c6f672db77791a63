/*
 * Implements the shared ILogger<T> on top of a Microsoft.Extensions.Logging logger whose category
 * is the namespace of T. Each public method builds one line through Format, which prefixes a trace
 * marker when a trace id is present and brackets module, category, caller and two filters before
 * the message, then hands it to the nested SerilogService. That wrapper maps Debug, Info, Warn,
 * Error and Fatal onto LogDebug, LogInformation, LogWarning, LogError and LogCritical.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Runtime.CompilerServices;

namespace Fendevo.NetCore.O3App.Infrastructure
{
	public class SkynetLogger<T> : Fendevo.NetCore.O3App.Shared.ILogger<T>
	{
		private ILoggerFactory loggerFactory;
		/// <summary>
		/// Read on each Format call, so the trace id is the one current when the entry is written,
		/// not when the logger was built.
		/// </summary>
		private readonly ITraceContextAccessor traceContextAccessor;
		private SerilogService logService;
		private readonly string module = "";
		private readonly string category = "";

		public SkynetLogger(ILoggerFactory loggerFactory, ITraceContextAccessor traceContextAccessor)
		{
			this.loggerFactory = Guard.ArgumentNotNull(loggerFactory, nameof(loggerFactory));
			this.traceContextAccessor = Guard.ArgumentNotNull(traceContextAccessor, nameof(traceContextAccessor));
			// For T named C in namespace A.B, module is "A.B" and category is "C", and the
			// Microsoft logger is created under "A.B".
			var type = typeof(T);
			this.module = type.Namespace;
			this.category = type.Name;
			this.logService = new SerilogService(loggerFactory.CreateLogger(module));
		}

		/// <summary>
		/// The caller's member name fills the third bracket; filter1 and filter2 fill the last two
		/// and are empty by default.
		/// </summary>
		public void Debug(string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Debug(Format(message, module, category, callerName, filter1, filter2));
		}

		public void Debug(object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Debug(Format(messageObject, module, category, callerName, filter1, filter2));
		}

		public void Error(string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Error(Format(message, module, category, callerName, filter1, filter2));
		}

		public void Error(object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Error(Format(messageObject, module, category, callerName, filter1, filter2));
		}

		public void Error(Exception ex, string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Error(ex, Format(message, module, category, callerName, filter1, filter2));
		}

		public void Error(Exception ex, object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Error(ex, Format(messageObject, module, category, callerName, filter1, filter2));
		}

		public void Fatal(string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Fatal(Format(message, module, category, callerName, filter1, filter2));
		}

		public void Fatal(object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Fatal(Format(messageObject, module, category, callerName, filter1, filter2));
		}

		public void Fatal(Exception ex, string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Fatal(ex, Format(message, module, category, callerName, filter1, filter2));
		}

		public void Fatal(Exception ex, object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Fatal(ex, Format(messageObject, module, category, callerName, filter1, filter2));
		}

		public void Info(string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Info(Format(message, module, category, callerName, filter1, filter2));
		}

		public void Info(object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Info(Format(messageObject, module, category, callerName, filter1, filter2));
		}

		public void Warn(string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Warn(Format(message, module, category, callerName, filter1, filter2));
		}

		public void Warn(object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Warn(Format(messageObject, module, category, callerName, filter1, filter2));
		}

		public void Warn(Exception ex, object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "")
		{
			logService.Warn(ex, Format(messageObject, module, category, callerName, filter1, filter2));
		}

		/// <summary>
		/// Builds the line for each entry; its parameters shadow the fields of the same names,
		/// which lets the methods in the flocal calling region supply their own values.
		/// </summary>
		private String Format(Object message, string module = null, string category = null, string subCategory = null, string filter1 = null, string filter2 = null)
		{
			// A null message throws NullReferenceException here, before anything is logged.
			var logcontent = message.ToString();
			if (message.GetType().IsComplexType())
			{
				// Types that IsComplexType accepts are written as JSON, and
				// ReferenceLoopHandling.Ignore drops properties that point back to an object
				// already being written instead of Json.NET throwing on the cycle.
				logcontent = message.ToJson(new JsonSerializerSettings
				{
					ReferenceLoopHandling = ReferenceLoopHandling.Ignore
				});
			}
			var rtnTraceid = traceContextAccessor.TraceContext?.TraceId ?? string.Empty;
			// A null TraceContext or a blank trace id leaves the prefix empty.
			if (rtnTraceid.NotNullOrWhiteSpace())
			{
				rtnTraceid = $"$apmTxId:{rtnTraceid}$";
			}

			// With trace id abc, module N, category C, caller Get and no filters, the line is
			// "$apmTxId:abc$ [N][C][Get][][]text"; without a trace id, TrimStart removes the
			// leading space to give "[N][C][Get][][]text".
			return $"{rtnTraceid} [{module}][{category}][{subCategory}][{filter1}][{filter2}]{logcontent}".TrimStart();
		}

		#region flocal calling

		/// <summary>
		/// These take module, category and sub-category from the caller instead of from T and the
		/// caller name, but still write under the logger created for T's namespace.
		/// </summary>
		public void Info(string module, string category, string subCategory, string logContent, string filter1, string filter2)
		{
			logService.Info(Format(logContent, module, category, subCategory, filter1, filter2));
		}

		public void Error(string module, string category, string subCategory, string logContent, string filter1, string filter2)
		{
			logService.Error(Format(logContent, module, category, subCategory, filter1, filter2));
		}
		#endregion flocal calling

		/// <summary>
		/// Thin adapter over the Microsoft logger; each method passes the already formatted text as
		/// the message.
		/// </summary>
		class SerilogService
		{
			private Microsoft.Extensions.Logging.ILogger logger;

			public SerilogService(Microsoft.Extensions.Logging.ILogger logger)
			{
				this.logger = Guard.ArgumentNotNull(logger, nameof(logger));
			}

			internal void Debug(string message) => logger.LogDebug(message);

			internal void Error(string message) => logger.LogError(message);

			internal void Error(Exception ex, string message) => logger.LogError(ex, message);

			/// <summary>
			/// Microsoft.Extensions.Logging has no Fatal level, so Fatal entries are written as
			/// Critical.
			/// </summary>
			internal void Fatal(string message) => logger.LogCritical(message);
			internal void Fatal(Exception ex, string message) => logger.LogCritical(ex, message);

			internal void Info(string message) => logger.LogInformation(message);

			internal void Warn(string message) => logger.LogWarning(message);
			internal void Warn(Exception ex, string message) => logger.LogWarning(ex, message);
		}
	}
}

/*
 * Serilog enricher that stamps each event with the current managed thread id and a SkynetLevel
 * text; AddPropertyIfAbsent keeps any value an event already carries under either name.
 */
using Fendevo.NetCore.O3App.Shared;
using Serilog.Core;
using Serilog.Events;
using System;

namespace Fendevo.NetCore.O3App.Infrastructure
{
	public class SkynetEnricher : ILogEventEnricher
	{
		public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
		{
			logEvent.AddPropertyIfAbsent(new LogEventProperty("ThreadId", new ScalarValue(Environment.CurrentManagedThreadId)));
			logEvent.AddPropertyIfAbsent(new LogEventProperty("SkynetLevel", new ScalarValue(GetSkynetLevel(logEvent.Level))));
		}

		private static string GetSkynetLevel(LogEventLevel level)
		{
			switch (level)
			{
				case LogEventLevel.Information:
				case LogEventLevel.Warning:
					// Information and Warning pass through Left(4); every other level keeps its
					// full enum name.
					return level.ToString().Left(4);
				default:
					return level.ToString();
			}
		}
	}
}

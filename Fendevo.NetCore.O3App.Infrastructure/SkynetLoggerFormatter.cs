/*
 * Writes each Serilog event as one line with a millisecond timestamp, the level and the rendered
 * message, followed by the exception text when there is one.
 */
using Fendevo.NetCore.O3App.Shared;
using Serilog.Events;
using Serilog.Formatting;
using System.IO;

namespace Fendevo.NetCore.O3App.Infrastructure
{
    public class SkynetLoggerFormatter : ITextFormatter
    {
        public void Format(LogEvent logEvent, TextWriter output)
        {
            output.WriteLine($"{logEvent.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff")} {GetSkynetLevel(logEvent.Level)} {logEvent.MessageTemplate.Render(logEvent.Properties)}");

            if (logEvent.Exception != null)
            {
                output.WriteLine(logEvent.Exception);
            }
        }

        /// <summary>
        /// Information and Warning go through Left(4, "") to get shorter labels; every other level
        /// prints its full enum name, for example "Error".
        /// </summary>
        private static string GetSkynetLevel(LogEventLevel level)
        {
            return level switch
            {
                LogEventLevel.Information => level.ToString().Left(4, ""),
                LogEventLevel.Warning => level.ToString().Left(4, ""),
                _ => level.ToString(),
            };
        }
    }
}

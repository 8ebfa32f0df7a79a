using System;
using System.Diagnostics;

namespace Minerex.Financial.Core.Logging.Common
{
	/// <summary>
	/// Helpers shared by the logging assemblies.
	/// </summary>
	public class Utility
	{
		public const string EventSource = "Minerex.Financial.Core.Logging";

		/// <summary>
		/// Returns the name of the enum value, e.g. "ProcessHostName".
		/// </summary>
		public static string ConvertToString(System.Enum value)
		{
			return value.ToString();
		}

		/// <summary>
		/// Writes the exception to the Application event log under the library's event source.
		/// </summary>
		public static void WriteToEventLog(EventLogEntryType entryType, Exception ex)
		{
			if (!EventLog.SourceExists(EventSource))
				EventLog.CreateEventSource(EventSource, "Application");

			EventLog.WriteEntry(EventSource, ex.ToString(), entryType);
		}
	}
}

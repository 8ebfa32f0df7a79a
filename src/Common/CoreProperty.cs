using System;

namespace Minerex.Financial.Core.Logging.Common
{
	/// <summary>
	/// Names of the core process properties that are stored in their own columns.
	/// </summary>
	public enum CoreProperty
	{
		ProcessHostName,
		ProcessUserName,
		ProcessName,
		ProcessId,
		ProcessIPAddress,
		ApplicationName,
		ApplicationVersion
	}
}

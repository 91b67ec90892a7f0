using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace SelvoToShared
{
	/// <summary>
	/// Appends timestamped lines to one log file. The background agent poll writes too, so writes
	/// are serialized.
	/// </summary>
	public static class Logger
	{
		private static readonly object sync = new object();
		private static readonly string logFile = Path.Combine(Path.GetTempPath(), "SelvoTo.log");

		public static void Write(string message = "", [CallerMemberName] string caller = "")
		{
			lock (sync)
			{
				try
				{
					File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{caller}] {message}{Environment.NewLine}");
				}
				catch (IOException)
				{
					// Logging must never break the sign-in screen.
				}
			}
		}
	}
}

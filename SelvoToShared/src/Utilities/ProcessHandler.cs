using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SelvoToShared.Utilities
{
	public class ProcessHandler : IProcessHandler
	{
		/// <summary>
		/// Starts the program with the arguments, each quoted, waits for it to end and returns its
		/// exit code.
		/// </summary>
		public int Launch(string path, List<string> arguments, bool useShellExecute)
		{
			var startInfo = new ProcessStartInfo(path, string.Join(" ", arguments.Select(x => $"\"{x}\"")))
			{
				UseShellExecute = useShellExecute,
			};

			using (var process = Process.Start(startInfo))
			{
				process.WaitForExit();
				Logger.Write($"{path} exited with {process.ExitCode}");
				return process.ExitCode;
			}
		}
	}
}

/*
 * Starts a program with a list of arguments and returns its exit code.
 */
using System.Collections.Generic;

namespace SelvoToShared.Utilities
{
	public interface IProcessHandler
	{
		int Launch(string path, List<string> arguments, bool useShellExecute);
	}
}

/*
 * Command-line entry point that passes a server, an output directory and an optional serial to
 * CreateProfile and reports the outcome.
 */
namespace ProfileGenerator
{
	class MainClass
	{
		public static void Main (string[] args)
		{
			if (args.Length < 2) {
				System.Console.WriteLine ("Missing parameters! \r\nUsage: <server> <write path> <sn(optional)>");
			} else {
				string server = args [0];
				string path = args [1];
				string sn = null;
				if (args.Length == 3)
					sn = args [2];
				int result = ProfileCreator.CreateProfile (sn, path, server);
				// CreateProfile returns GENERAL_ERROR when no step failed, so that value means
				// success here and leaves the exit code at zero.
				if (result == (int)ResultCode.GENERAL_ERROR)
					System.Console.WriteLine ("Done!");
				else {
					System.Console.WriteLine ("Failed: " + (ResultCode)result);
					System.Environment.ExitCode = result;
				}
			}
		}
	}
}

/*
 * Runs one command-line build: parses key=value arguments, loads the configuration file, prints
 * licence warnings, builds the package in a new temporary folder and prints success or an error.
 * Any exception becomes an error message, the folder is deleted in every case, and the exit code
 * is 0 only when the build succeeds.
 */
namespace MsiWrapper
{
	using SolroNor.CommandLine;
	using System;
	using System.IO;

	public class Program
	{
		/// <summary>
		/// MsiWrapper.exe config=&lt;configuration file&gt; builds the package that the file
		/// describes. Exit code 0 on success, 1 otherwise.
		/// </summary>
		public static int Main(string[] args)
		{
			// Computed before try so that finally can always check it; the folder itself exists
			// only once settings have loaded.
			string workingFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			try
			{
				var arguments = Parser.Parse(args, false);
				if (!arguments.ContainsKey("config"))
				{
					Console.WriteLine("Usage: MsiWrapper.exe config=<configuration file>");
					return 1;
				}
				Settings settings = Settings.Load(arguments["config"]);
				bool isPro = MsiUtility.IsRegistered();
				Console.Write(MsiUtility.GetWarnings(isPro, settings));

				Directory.CreateDirectory(workingFolder);
				string message;
				if (MsiTool.Build(settings, workingFolder, out message, isPro))
				{
					Console.WriteLine(MsiUtility.SuccessMessage(message));
					return 0;
				}
				Console.WriteLine(MsiUtility.ErrorMessage(message));
			}
			catch (Exception ex)
			{
				Console.WriteLine(MsiUtility.ErrorMessage(ex.Message));
			}
			finally
			{
				if (Directory.Exists(workingFolder))
				{
					Directory.Delete(workingFolder, true);
				}
			}
			return 1;
		}
	}
}

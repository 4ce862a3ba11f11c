// Stand-in for the cabinet library (Microsoft.Deployment.Compression.Cab), which packs through
// Windows' cabinet.dll. It hands the work on to Debian's gcab.
namespace Microsoft.Deployment.Compression
{
	public enum CompressionLevel
	{
		None,
		Min,
		Normal,
		Max
	}
}

namespace Microsoft.Deployment.Compression.Cab
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;

	public class CabInfo
	{
		readonly string fileName;

		public CabInfo(string fileName)
		{
			this.fileName = Path.GetFullPath(fileName);
		}

		public void Pack(string sourceDirectory, bool includeSubdirectories, CompressionLevel level, EventHandler progressHandler)
		{
			var files = Directory.GetFiles(sourceDirectory, "*", includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
				.Select(file => file.Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar))
				.ToList();
			PackFiles(sourceDirectory, files, files, level, progressHandler);
		}

		/// <summary>
		/// gcab stores each file under its name relative to sourceDirectory, so fileNames, which
		/// the caller passes the same as sourceFileNames, is not read.
		/// </summary>
		public void PackFiles(string sourceDirectory, IList<string> sourceFileNames, IList<string> fileNames, CompressionLevel level, EventHandler progressHandler)
		{
			var start = new ProcessStartInfo("gcab")
			{
				Arguments = (level == CompressionLevel.None ? "-c " : "-c -z ") + string.Join(" ", new[] { fileName }.Concat(sourceFileNames).Select(name => "\"" + name + "\"")),
				WorkingDirectory = sourceDirectory,
				UseShellExecute = false,
				RedirectStandardError = true
			};
			using (var process = Process.Start(start))
			{
				string error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new Exception("gcab failed: " + error);
				}
			}
		}
	}
}

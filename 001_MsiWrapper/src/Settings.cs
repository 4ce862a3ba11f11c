/*
 * Holds the build options from an XML configuration file and resolves the paths they name. Load
 * reads each option as an attribute of a child tag under the root, turns missing enum and boolean
 * values into defaults, and keeps the file's folder so that MakeAbsolute resolves relative paths
 * against it. The scanning overload picks the executable by wildcard, regular expression and
 * either name or write time.
 */
namespace MsiWrapper
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Xml.Linq;

	/// <summary>
	/// The values of the configuration file. A missing tag or attribute leaves the default.
	/// </summary>
	public class Settings
	{
		/// <summary>
		/// Explicit is the zero value, which GetEnum gives for a missing attribute, so FileName is
		/// taken as the file itself; the other two treat it as a folder to scan.
		/// </summary>
		public enum ExecutableScanMethodMode { Explicit, Alphabetical, Newest }
		public enum PerUserMode { PerMachine, PerUser, PerClient }
		public enum InstallPrivilegesMode { Elevated, Highest }
		public enum ElevateExecutableMode { None, Always }
		public enum CompressionLevelMode { None, Min, Normal, Max }

		public class ElevateExecutableSetting
		{
			public ElevateExecutableMode Mode { get; set; }

			public override string ToString()
			{
				return Mode.ToString();
			}
		}

		// The configuration file's folder; null for settings not loaded from a file.
		string folder;

		public string Executable { get; set; }
		/// <summary>
		/// A regular expression searched anywhere in each scanned file name unless it is anchored:
		/// "setup" also matches "mysetup.exe".
		/// </summary>
		public string ExecutablePattern { get; set; }
		public ExecutableScanMethodMode ExecutableScanMethod { get; set; }
		/// <summary>
		/// A wildcard for DirectoryInfo.GetFiles; missing or empty means "*".
		/// </summary>
		public string ExecutableScanPattern { get; set; }
		public bool IncludeFiles { get; set; }
		/// <summary>
		/// Get-only: each Settings owns one wrapper, and Load sets its Mode instead of replacing
		/// it.
		/// </summary>
		public ElevateExecutableSetting ElevateExecutable { get; } = new ElevateExecutableSetting();
		public string MsiFileName { get; set; }
		public string MsiFileNamePattern { get; set; }
		public string MsiFileNameReplace { get; set; }
		public string ProductName { get; set; }
		public string ProductVersion { get; set; }
		public string Manufacturer { get; set; }
		public string ProductId { get; set; }
		public string UpgradeCode { get; set; }
		public string IconFileName { get; set; }
		public string Comments { get; set; }
		public string Contact { get; set; }
		public string HelpLink { get; set; }
		public string AboutLink { get; set; }
		public string UpdateLink { get; set; }
		public string ApplicationIdList { get; set; }
		public PerUserMode PerUser { get; set; }
		public InstallPrivilegesMode InstallPrivileges { get; set; }
		public bool Impersonate { get; set; }
		public CompressionLevelMode CompressionLevel { get; set; }
		public string InstallSuccessCodes { get; set; }
		public string RunBeforeInstall { get; set; }
		public string RunAfterInstall { get; set; }
		public string InstallArguments { get; set; }
		public string UILevelNoneInstallArguments { get; set; }
		public string UILevelBasicInstallArguments { get; set; }
		public string UILevelReducedInstallArguments { get; set; }
		public string UILevelFullInstallArguments { get; set; }
		public string UninstallArguments { get; set; }
		public string UILevelNoneUninstallArguments { get; set; }
		public string UILevelBasicUninstallArguments { get; set; }
		public string UILevelReducedUninstallArguments { get; set; }
		public string UILevelFullUninstallArguments { get; set; }

		public static Settings Load(string fileName)
		{
			// XDocument.Load throws for a missing file or malformed XML; the root element's name
			// is not checked.
			XElement root = XDocument.Load(fileName).Root;
			// Finds the first child with exactly that tag, case-sensitive and without a namespace;
			// a missing tag or attribute gives null through ?. and the string conversion of a null
			// XAttribute.
			Func<string, string, string> get = (tag, attribute) => (string)root.Element(tag)?.Attribute(attribute);

			var settings = new Settings();
			// Made absolute first, so a bare "config.xml" yields the current directory as a full
			// path, and later changes of directory don't move relative paths.
			settings.folder = Path.GetDirectoryName(Path.GetFullPath(fileName));
			settings.Executable = get("Executable", "FileName");
			settings.ExecutablePattern = get("Executable", "Pattern");
			settings.ExecutableScanMethod = GetEnum<ExecutableScanMethodMode>(get("Executable", "ScanMethod"));
			settings.ExecutableScanPattern = get("Executable", "ScanPattern");
			settings.IncludeFiles = GetBool(get("Executable", "IncludeFiles"));
			settings.ElevateExecutable.Mode = GetEnum<ElevateExecutableMode>(get("Executable", "Elevate"));
			settings.MsiFileName = get("Output", "FileName");
			settings.MsiFileNamePattern = get("Output", "Pattern");
			settings.MsiFileNameReplace = get("Output", "Replace");
			settings.ProductName = get("Product", "Name");
			settings.ProductVersion = get("Product", "Version");
			settings.Manufacturer = get("Product", "Manufacturer");
			settings.ProductId = get("Product", "Id");
			settings.UpgradeCode = get("Product", "UpgradeCode");
			settings.IconFileName = get("Product", "Icon");
			settings.Comments = get("Product", "Comments");
			settings.Contact = get("Product", "Contact");
			settings.HelpLink = get("Product", "HelpLink");
			settings.AboutLink = get("Product", "AboutLink");
			settings.UpdateLink = get("Product", "UpdateLink");
			settings.ApplicationIdList = get("Product", "ApplicationIds");
			settings.PerUser = GetEnum<PerUserMode>(get("Installation", "PerUser"));
			settings.InstallPrivileges = GetEnum<InstallPrivilegesMode>(get("Installation", "InstallPrivileges"));
			settings.Impersonate = GetBool(get("Installation", "Impersonate"));
			settings.CompressionLevel = GetEnum<CompressionLevelMode>(get("Installation", "CompressionLevel"));
			settings.InstallSuccessCodes = get("Installation", "SuccessCodes");
			settings.RunBeforeInstall = get("Installation", "RunBeforeInstall");
			settings.RunAfterInstall = get("Installation", "RunAfterInstall");
			settings.InstallArguments = get("Install", "Arguments");
			settings.UILevelNoneInstallArguments = get("Install", "UILevelNone");
			settings.UILevelBasicInstallArguments = get("Install", "UILevelBasic");
			settings.UILevelReducedInstallArguments = get("Install", "UILevelReduced");
			settings.UILevelFullInstallArguments = get("Install", "UILevelFull");
			settings.UninstallArguments = get("Uninstall", "Arguments");
			settings.UILevelNoneUninstallArguments = get("Uninstall", "UILevelNone");
			settings.UILevelBasicUninstallArguments = get("Uninstall", "UILevelBasic");
			settings.UILevelReducedUninstallArguments = get("Uninstall", "UILevelReduced");
			settings.UILevelFullUninstallArguments = get("Uninstall", "UILevelFull");
			return settings;
		}

		static bool GetBool(string value)
		{
			// Missing or empty is false; otherwise bool.Parse accepts "true" or "false" in any
			// case with surrounding spaces, and throws FormatException for anything else, e.g.
			// "yes".
			return !string.IsNullOrEmpty(value) && bool.Parse(value);
		}

		static T GetEnum<T>(string value) where T : struct
		{
			// Missing or empty gives default(T); names match ignoring case ("alphabetical" gives
			// Alphabetical), an unknown name throws ArgumentException, and a number such as "7" is
			// accepted even when no member has that value.
			return string.IsNullOrEmpty(value) ? default(T) : (T)Enum.Parse(typeof(T), value, true);
		}

		/// <summary>
		/// A relative path is taken from the configuration file's folder. Empty values, rooted
		/// paths and inline "base64:" icon data come back as they are.
		/// </summary>
		public string MakeAbsolute(string fileName)
		{
			// The prefix test ignores case, so icon data given as "BASE64:..." is passed through
			// as well.
			if (string.IsNullOrEmpty(fileName) || fileName.StartsWith("base64:", StringComparison.InvariantCultureIgnoreCase))
			{
				return fileName;
			}
			// Path.Combine returns fileName alone when it is rooted; otherwise "in/setup.exe"
			// beside "/tmp/x/config.xml" gives "/tmp/x/in/setup.exe". Without a loaded file,
			// folder is null and the current directory is used.
			return Path.Combine(folder ?? Environment.CurrentDirectory, fileName);
		}

		/// <summary>
		/// Explicit gives the file itself. The other methods scan the folder that fileName names
		/// for files matching the wildcard scanPattern and the regular expression pattern, and
		/// take the last by name (Alphabetical) or the last written (Newest).
		/// </summary>
		public string MakeAbsolute(string fileName, string pattern, ExecutableScanMethodMode scanMethod, string scanPattern)
		{
			if (scanMethod == ExecutableScanMethodMode.Explicit)
			{
				return MakeAbsolute(fileName);
			}
			string directory = MakeAbsolute(fileName);
			// The wildcard searches only the top folder, and the regex then filters names: "*.exe"
			// with "^app-" keeps app-1.exe and app-2.exe but drops setup.exe.
			var files = new DirectoryInfo(directory)
				.GetFiles(string.IsNullOrEmpty(scanPattern) ? "*" : scanPattern)
				.Where(file => string.IsNullOrEmpty(pattern) || Regex.IsMatch(file.Name, pattern));
			// Both orders ascend and LastOrDefault takes the end: the latest write time, or the
			// last name by case-sensitive ordinal comparison, where "app-2.exe" comes after
			// "app-10.exe".
			FileInfo found = scanMethod == ExecutableScanMethodMode.Newest
				? files.OrderBy(file => file.LastWriteTimeUtc).LastOrDefault()
				: files.OrderBy(file => file.Name, StringComparer.Ordinal).LastOrDefault();
			if (found == null)
			{
				throw new Exception(string.Format("No file in '{0}' matches the scan pattern '{1}' and the pattern '{2}'.", directory, scanPattern, pattern));
			}
			return found.FullName;
		}

		public static string GetMsiFileName(string setupExecutable)
		{
			// Replaces only the last extension and keeps the folder: "/a/setup.exe" gives
			// "/a/setup.msi" and "/a/tool" gives "/a/tool.msi".
			return Path.ChangeExtension(setupExecutable, ".msi");
		}
	}
}

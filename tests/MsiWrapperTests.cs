/*
 * Checks the wrapper end to end: xUnit creates one instance per test, whose constructor makes a
 * fresh temporary folder holding in/setup.exe and an empty in/sub, and Dispose deletes it. Tests
 * write a configuration file there, run Program.Main with its console output captured or call
 * MsiTool.Build directly, then read the package back through msiinfo, gcab and sh. The last three
 * tests check argument parsing, licence checks and message text without building anything.
 */
namespace MsiWrapper.Tests
{
	using Mellator.License;
	using SolroNor.CommandLine;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Linq;
	using Xunit;

	public class MsiWrapperTests : IDisposable
	{
		const string Unregistered = " (Wrapped using MSI Wrapper from www.wrapper-vendor.example)";
		const string UpgradeCode = "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}";
		readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public MsiWrapperTests()
		{
			Directory.CreateDirectory(Path.Combine(folder, "in", "sub"));
			File.WriteAllText(Path.Combine(folder, "in", "setup.exe"), "setup");
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		string Config(string tags)
		{
			string fileName = Path.Combine(folder, "config.xml");
			File.WriteAllText(fileName, "<Configuration>" + tags + "</Configuration>");
			return fileName;
		}

		/// <summary>
		/// Swaps Console.Out for a StringWriter around Program.Main; the finally restores the
		/// console before the captured text is read.
		/// </summary>
		static int Main(string config, out string output)
		{
			var writer = new StringWriter();
			TextWriter console = Console.Out;
			Console.SetOut(writer);
			try
			{
				return Program.Main(new[] { "config=" + config });
			}
			finally
			{
				Console.SetOut(console);
				output = writer.ToString();
			}
		}

		/// <summary>
		/// Runs msitools, gcab or the shell and gives back what it printed.
		/// </summary>
		static string Run(string command, string arguments)
		{
			// Reads standard output only and ignores the exit code, so a failing tool shows up as
			// missing text in later assertions.
			var start = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
			using (var process = Process.Start(start))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		static string Export(string msi, string table)
		{
			return Run("msiinfo", "export \"" + msi + "\" " + table);
		}

		static Dictionary<string, string> Properties(string msi)
		{
			// Skips the first three lines of the export, splits rows on tabs and strips a trailing
			// carriage return; rows without a tab are dropped, and a repeated name would make
			// ToDictionary throw.
			return Export(msi, "Property").Split('\n').Skip(3).Select(line => line.Split('\t')).Where(row => row.Length > 1)
				.ToDictionary(row => row[0], row => row[1].TrimEnd('\r'));
		}

		static string Cabinet(string msi)
		{
			string cab = msi + ".cab";
			// Runs through sh so the shell redirect can save the cabinet stream to a file for gcab
			// to list.
			Run("sh", string.Format("-c \"msiinfo extract '{0}' Binary.bz.WrappedSetupProgram > '{1}'\"", msi, cab));
			return Run("gcab", "-l \"" + cab + "\"");
		}

		[Fact]
		public void BuildsPackageFromConfigurationFile()
		{
			// Contact is a single space and the build adds no ARPCONTACT row for it; SuccessCodes
			// is set but left out of the unregistered package.
			string config = Config(
				"<Executable FileName='in/setup.exe' /><Output FileName='out.msi' />" +
				"<Product Name=\"O'Brien Tool\" Version='1.2.3' Manufacturer='Acme' Id='12345678-1234-1234-1234-123456789012' UpgradeCode='" + UpgradeCode + "' Contact=' ' />" +
				"<Installation SuccessCodes='0, 3010' />");
			string output;

			Assert.Equal(0, Main(config, out output));
			Assert.Contains(MsiUtility.SuccessMessage(null), output);
			string msi = Path.Combine(folder, "out.msi");
			var properties = Properties(msi);
			// The straight apostrophe comes back as a typographic one in the Property table, while
			// the summary title keeps the straight one.
			Assert.Equal("O’Brien Tool" + Unregistered, properties["ProductName"]);
			Assert.Equal("1.2.3", properties["ProductVersion"]);
			Assert.Equal("Acme", properties["Manufacturer"]);
			Assert.Equal(UpgradeCode, properties["UpgradeCode"]);
			Assert.Equal("{12345678-1234-1234-1234-123456789012}", properties["ProductCode"]);
			// BZ.VER is F here and P in the registered build of RegisteredOptionsLandInPackage.
			Assert.Equal("F", properties["BZ.VER"]);
			// The default PerMachine gives ALLUSERS 1; PerUser in the registered test leaves it
			// out.
			Assert.Equal("1", properties["ALLUSERS"]);
			Assert.Equal("LATE", properties["BZ.INSTALLMODE"]);
			Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), properties["BZ.WRAPPERVERSION"]);
			Assert.False(properties.ContainsKey("ARPCONTACT"));
			Assert.False(properties.ContainsKey("ARPPRODUCTICON"));
			Assert.False(properties.ContainsKey("BZ.INSTALL_SUCCESS_CODES"));
			Assert.Equal(2, Export(msi, "Upgrade").Split('\n').Count(line => line.StartsWith(UpgradeCode)));
			Assert.Equal(2, Export(msi, "CustomAction").Split('\n').Count(line => line.Contains("\t3073\t")));
			Assert.Contains("\t-1\t", Export(msi, "Registry"));
			Assert.StartsWith("setup.exe ", Cabinet(msi));
			string summary = Run("msiinfo", "suminfo \"" + msi + "\"");
			Assert.Contains("Title: O'Brien Tool 1.2.3\n", summary);
			Assert.Contains("Author: Acme\n", summary);
			Assert.Contains("Application: MsiWrapper (" + properties["BZ.WRAPPERVERSION"] + ")\n", summary);
			Assert.Contains("Source: 2 ", summary);
		}

		[Fact]
		public void UnregisteredRefusesRegisteredOptionsAndWarns()
		{
			File.WriteAllText(Path.Combine(folder, "in", "other.txt"), "other");
			string output;
			foreach (var refused in new[] {
				new[] { "Executable", "ScanPattern", "*.exe" },
				new[] { "Executable", "ScanMethod", "Newest" },
				new[] { "Executable", "Pattern", "setup" },
				new[] { "Output", "Pattern", "exe" },
				new[] { "Output", "Replace", "msi" } })
			{
				string tags = string.Format("<Executable FileName='in/setup.exe' /><{0} {1}='{2}' />", refused[0], refused[1], refused[2]);
				// For Executable attributes the format makes two Executable tags, and removing
				// "/><Executable" merges them, e.g. <Executable FileName='in/setup.exe'
				// ScanPattern='*.exe' />, because Load reads only the first tag of each name;
				// Output attributes stay in their own tag.
				Assert.Equal(1, Main(Config(tags.Replace("/><Executable", "")), out output));
				Assert.Contains(MsiUtility.ErrorMessage(string.Format(
					"Only the registered version supports the {0} attribute on the {1} tag in the configuration file.", refused[1], refused[0])), output);
			}

			// These options only warn: the build still succeeds, and the checks below find them
			// left out of the package.
			int exitCode = Main(Config(
				"<Executable FileName='in/setup.exe' IncludeFiles='true' /><Product Version='1.0' UpgradeCode='" + UpgradeCode + "' />" +
				"<Installation RunAfterInstall='after.exe' /><Uninstall UILevelFull='/full' />"), out output);
			Assert.True(exitCode == 0, output);
			Assert.Contains("WARNING: You are trying to include other files. This requires a pro license.", output);
			Assert.Contains("WARNING: You are using advanced install arguments. This requires a pro license.", output);
			Assert.Contains("WARNING: You are using action commands. This requires a pro license.", output);
			string msi = Path.Combine(folder, "in", "setup.msi");
			Assert.DoesNotContain("other.txt", Cabinet(msi));
			var properties = Properties(msi);
			Assert.False(properties.ContainsKey("BZ.UIFULL_UNINSTALL_ARGUMENTS"));
			Assert.False(properties.ContainsKey("BZ.RUN_AFTER_INSTALL_FILE"));

			Assert.Equal(1, Main(Config("<Executable FileName='in/missing.exe' /><Product UpgradeCode='" + UpgradeCode + "' />"), out output));
			Assert.Contains(string.Format("The specified executable '{0}' was not found.", Path.Combine(folder, "in/missing.exe")), output);
			// No arguments: Main prints the usage line and returns 1 before any folder is created.
			Assert.Equal(1, Program.Main(new string[0]));
		}

		[Fact]
		public void RegisteredOptionsLandInPackage()
		{
			File.WriteAllText(Path.Combine(folder, "in", "app-1.exe"), "one");
			File.WriteAllText(Path.Combine(folder, "in", "app-2.exe"), "two");
			File.WriteAllText(Path.Combine(folder, "in", "sub", "data.txt"), "data");
			// app-1.exe gets the latest write time while app-2.exe sorts last by name, so
			// Alphabetical and Newest pick different files.
			File.SetLastWriteTimeUtc(Path.Combine(folder, "in", "app-1.exe"), DateTime.UtcNow.AddDays(1));
			string icon;
			using (var memory = new MemoryStream())
			{
				SystemIcons.Application.Save(memory);
				icon = Convert.ToBase64String(memory.ToArray());
			}
			var settings = Settings.Load(Config(
				"<Executable FileName='in' ScanMethod='alphabetical' ScanPattern='*.exe' Pattern='^app-' IncludeFiles='true' />" +
				"<Output Pattern='\\.exe$' Replace='.msi' />" +
				"<Product Name='Tool' Version='2.0' UpgradeCode='" + UpgradeCode + "' Icon='BASE64:" + icon + "' />" +
				"<Installation PerUser='PerUser' InstallPrivileges='Highest' Impersonate='true' SuccessCodes='0, 3010' RunBeforeInstall='\"a b\" -x' />" +
				"<Install UILevelNone='/s' />"));
			string message;

			// Passing true as the last argument builds as registered; the test folder itself
			// serves as the working folder.
			Assert.True(MsiTool.Build(settings, folder, out message, true), message);
			string msi = Path.Combine(folder, "in", "app-2.msi");
			var properties = Properties(msi);
			Assert.Equal("Tool", properties["ProductName"]);
			Assert.Equal("P", properties["BZ.VER"]);
			Assert.Equal("*FILESDIR*", properties["BZ.CURRENTDIR"]);
			Assert.Equal("/s ", properties["BZ.UINONE_INSTALL_ARGUMENTS"]);
			Assert.Equal("0,3010", properties["BZ.INSTALL_SUCCESS_CODES"]);
			// The quoted part of RunBeforeInstall becomes the file, without its quotes, and the
			// rest becomes the parameters.
			Assert.Equal("a b", properties["BZ.RUN_BEFORE_INSTALL_FILE"]);
			Assert.Equal("-x", properties["BZ.RUN_BEFORE_INSTALL_PARAMETERS"]);
			Assert.Equal("EARLY", properties["BZ.INSTALLMODE"]);
			Assert.False(properties.ContainsKey("ALLUSERS"));
			Assert.Equal("ProductIcon", properties["ARPPRODUCTICON"]);
			Assert.Contains("ProductIcon\tIcon.ProductIcon", Export(msi, "Icon"));
			Assert.NotEmpty(Run("sh", string.Format("-c \"msiinfo extract '{0}' Icon.ProductIcon | base64\"", msi)));
			Assert.Equal(2, Export(msi, "CustomAction").Split('\n').Count(line => line.Contains("\t1025\t")));
			Assert.Contains("Source: 10 ", Run("msiinfo", "suminfo \"" + msi + "\""));
			string cabinet = Cabinet(msi);
			// The chosen executable is stored as setup.exe whatever its own name, and IncludeFiles
			// adds the subfolder's files under backslash paths.
			Assert.Contains("setup.exe ", cabinet);
			Assert.Contains("sub\\data.txt ", cabinet);

			settings.ExecutableScanMethod = Settings.ExecutableScanMethodMode.Newest;
			Assert.True(MsiTool.Build(settings, folder, out message, true), message);
			Assert.True(File.Exists(Path.Combine(folder, "in", "app-1.msi")));

			settings.ExecutablePattern = "^none";
			// Assert.Throws needs exactly the type Exception, so an error of that type escapes
			// Build here rather than becoming a false result.
			Assert.Throws<Exception>(() => MsiTool.Build(settings, folder, out message, true));
		}

		[Fact]
		public void ParsesKeyValueArguments()
		{
			// With false, keys are lowercased and only the first = splits ("Config=a=b" gives
			// config with a=b); a bare word gets an empty value. With true, case is kept. Keys
			// that differ only in case throw ArgumentException.
			var arguments = Parser.Parse(new[] { "Config=a=b", "flag" }, false);
			Assert.Equal("a=b", arguments["config"]);
			Assert.Equal("", arguments["flag"]);
			Assert.True(Parser.Parse(new[] { "Config=x" }, true).ContainsKey("Config"));
			Assert.Throws<ArgumentException>(() => Parser.Parse(new[] { "a=1", "A=2" }, false));
		}

		[Fact]
		public void LicenceIsNeverValid()
		{
			LicenseKey key = new MsiWrapperLicenseClient().NewLicenseKey();
			key.ProductCode = "MW";
			key.Features = "P";
			Assert.False(key.IsValid);
			// ValidateLicense passes although IsValid is false; it accepts product code MW with
			// feature P and rejects other codes or features.
			Assert.True(MsiUtility.ValidateLicense(key));
			Assert.False(MsiUtility.ValidateLicense(new LicenseKey { ProductCode = "XX", Features = "P" }));
			Assert.False(MsiUtility.ValidateLicense(new LicenseKey { ProductCode = "MW", Features = "F" }));
			Assert.False(MsiUtility.IsRegistered());
		}

		[Fact]
		public void FormatsMessages()
		{
			// Null or empty text gives the bare line; otherwise two CRLFs separate it from the
			// text, whatever the platform.
			Assert.Equal("Yippee! You've successfully built an MSI package :-)", MsiUtility.SuccessMessage(""));
			Assert.Equal("Yippee! You've successfully built an MSI package :-)\r\n\r\nok", MsiUtility.SuccessMessage("ok"));
			Assert.Equal("Nuts! Something didn't work :-(", MsiUtility.ErrorMessage(null));
			Assert.Equal("Nuts! Something didn't work :-(\r\n\r\nbad", MsiUtility.ErrorMessage("bad"));
		}
	}
}

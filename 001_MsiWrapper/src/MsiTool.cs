/*
 * Builds an MSI package in four steps: it writes an embedded template database to the working
 * folder, patches its tables through the Windows Installer COM object, sets the summary properties
 * with DSOFile, and copies the result to the output path. Build checks the options that only the
 * registered edition allows, resolves the executable, icon and output names, and then calls
 * PatchMsi. PatchMsi sets Property rows and rewrites the Upgrade, Icon, Binary, CustomAction and
 * Registry tables, then commits. The setup executable, and optionally its whole folder, is stored
 * in the Binary table as a cabinet archive.
 */
namespace MsiWrapper
{
	using Microsoft.Deployment.Compression;
	using Microsoft.Deployment.Compression.Cab;
	using DSOFile;
	using Helpers;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Reflection;
	using WindowsInstaller;

	public class MsiTool
	{
		/// <summary>
		/// Build catches this type separately so that its message gets the "Creation of the MSI
		/// definition" prefix instead of the generic one.
		/// </summary>
		class PatchException : Exception
		{
			public PatchException(string message):base(message)
			{
			}
		}

		/// <summary>
		/// Turns a value into an MSI SQL string literal. Null or empty becomes the bare keyword
		/// NULL, so the column is stored as null rather than an empty string. Apostrophes are
		/// swapped for a typographic quote because the literal has no other escaping, so O'Brien
		/// becomes 'O’Brien'.
		/// </summary>
		static string SafeString(string input)
		{
			return string.IsNullOrEmpty(input)
				? "NULL"
				// MSI Editor 3 does not escape apostrophes
				: "'" + input.Replace("'", "’") + "'";
		}

		/// <summary>
		/// Always writes the row, even for a blank value: an empty or null value is stored as NULL,
		/// and whitespace is stored quoted.
		/// </summary>
		static void SetProperty(Database database, string propertyName, string propertyValue)
		{
			SetProperty(database, propertyName, propertyValue, false);
		}

		/// <summary>
		/// Runs one statement that takes no parameters, and puts the query text into the wrapping
		/// exception so the failing statement can be seen.
		/// </summary>
		static void ExecuteMsiSql(Database database, string query)
		{
			try
			{
				database.OpenView(query).Execute();
			}
			catch (Exception ex)
			{
				throw new Exception(
							string.Format("Error running query on MSI file. Query: {0}",
							query),
							ex);
			}
		}

		/// <summary>
		/// Replaces a property by deleting any existing row for that name and then inserting the
		/// new one. Deleting first means no duplicate key can arise, and a property can be removed
		/// entirely.
		/// </summary>
		static void SetProperty(Database database, string propertyName, string propertyValue, bool removeIfEmpty)
		{
			try
			{
				string query = string.Format("DELETE FROM `Property` WHERE `Property`={0}",
							SafeString(propertyName));
				database.OpenView(query).Execute();
				// The insert is skipped only when removeIfEmpty is set and the value is null or
				// whitespace. For example, Manufacturer "" with removeIfEmpty true leaves no
				// Manufacturer row at all.
				if (!string.IsNullOrWhiteSpace(propertyValue) || !removeIfEmpty)
				{
					query = string.Format("INSERT INTO `Property` (`Property`, `Value`) VALUES ({0}, {1})",
						SafeString(propertyName),
						SafeString(propertyValue));
					database.OpenView(query).Execute();
				}
			}
			catch (Exception ex)
			{
				// Copies are used so the error text can show <NULL> without changing the
				// parameters.
				string name = propertyName;
				string value = propertyValue;

				if (name == null)
				{
					name = "<NULL>";
				}
				if (value == null)
				{
					value = "<NULL>";
				}

				throw new Exception(
								string.Format("Error setting MSI property '{0}' to '{1}'.",
								name,
								value),
								ex);
			}
		}


		/// <summary>
		/// Returns true on success, or false with message set when writing, patching or copying
		/// fails. The edition checks and path resolution run before the try block, so their
		/// exceptions reach the caller directly.
		/// </summary>
		public static bool Build(Settings settings, string workingFolder, out string message, bool isPro)
		{
			// In the unregistered edition, any use of scan, pattern or replace options is rejected
			// with an exception that names the attribute and the tag.
			if (!isPro)
			{
				string error = "Only the registered version supports the {0} attribute on the {1} tag in the configuration file.";

				if (!string.IsNullOrWhiteSpace(settings.ExecutableScanPattern))
				{
					throw new Exception(string.Format(error, "ScanPattern", "Executable"));
				}
				if (settings.ExecutableScanMethod != Settings.ExecutableScanMethodMode.Explicit)
				{
					throw new Exception(string.Format(error, "ScanMethod", "Executable"));
				}
				if (!string.IsNullOrWhiteSpace(settings.ExecutablePattern))
				{
					throw new Exception(string.Format(error, "Pattern", "Executable"));
				}


				if (!string.IsNullOrWhiteSpace(settings.MsiFileNamePattern))
				{
					throw new Exception(string.Format(error, "Pattern", "Output"));
				}

				if (!string.IsNullOrWhiteSpace(settings.MsiFileNameReplace))
				{
					throw new Exception(string.Format(error, "Replace", "Output"));
				}
			}

			// The template always goes to a fixed name in the working folder, so any earlier
			// setup.msi there is overwritten.
			string tempMsiFileName = Path.Combine(workingFolder, "setup.msi");

			// A missing icon becomes the empty string, which PatchMsi treats as no icon and so
			// removes ARPPRODUCTICON.
			string iconFileName = (settings.IconFileName == null ? "" : settings.MakeAbsolute(settings.IconFileName));

			// Get full path for exe filename
			string setupExecutable = settings.MakeAbsolute(
								settings.Executable,
								settings.ExecutablePattern,
								settings.ExecutableScanMethod,
settings.ExecutableScanPattern);

			// Precedence for the output name: a pattern and replacement applied to the full
			// executable path, then an explicit name, then a name derived from the executable. For
			// example, pattern \.exe$ with replacement .msi turns C:\x\app.exe into C:\x\app.msi.
			string msiFileName = settings.MsiFileName;

			if (!string.IsNullOrEmpty(settings.MsiFileNamePattern) &&
				!string.IsNullOrEmpty(settings.MsiFileNameReplace))
			{
				// Regex replace to get MSI filename
				msiFileName = Regex.Replace(setupExecutable, settings.MsiFileNamePattern, settings.MsiFileNameReplace);
			}
			else if (string.IsNullOrWhiteSpace(msiFileName))
			{
				// No pattern or name specified. Set fulename to default (exe name with .msi).
				msiFileName = Settings.GetMsiFileName(setupExecutable);
			}
			// Relative output names, including ones built by the regex, are resolved through
			// settings.
			msiFileName = settings.MakeAbsolute(msiFileName);

			// Stays null on success; only the catch blocks fill it.
			message = null;
			try
			{
				Console.WriteLine("Write template...");
				File.WriteAllBytes(tempMsiFileName, MsiWrapper.Files.Template);

				Console.WriteLine("Patch template...");
				MsiTool.PatchMsi(
							tempMsiFileName,
							iconFileName,
							isPro,
							setupExecutable,
							settings);

				Console.WriteLine("Modify file properties...");
				// Summary information is written only after PatchMsi has committed and released
				// the database, so the two never have the file open at the same time.
				DSOFile.OleDocumentPropertiesClass document = new OleDocumentPropertiesClass();
				document.Open(tempMsiFileName, false, dsoFileOpenOptions.dsoOptionDefault);
				document.SummaryProperties.Author = settings.Manufacturer;
				document.SummaryProperties.Company = settings.Manufacturer;
				document.SummaryProperties.Title = string.Format("{0} {1}", settings.ProductName, settings.ProductVersion);
				document.SummaryProperties.Subject = settings.ProductName;
				// Records this tool's own product name and version, not those of the wrapped
				// product.
				document.SummaryProperties.ApplicationName = string.Format("{0} ({1})", AssemblyInformation.Attributes.GetProduct(), AssemblyInformation.Attributes.GetVersion());
				// The Revision Number summary property holds the package code, so every build gets
				// a new uppercase GUID in braces.
				document.SummaryProperties.RevisionNumber = Guid.NewGuid().ToString("B").ToUpper();
				document.SummaryProperties.Comments = settings.Comments;

				// 2 (compressed) is stored as the base word count, and 8 (elevated privileges not
				// required) is added only when InstallPrivileges is Highest, giving 10.
				int wordCount = 2;
				if (settings.InstallPrivileges == Settings.InstallPrivilegesMode.Highest)
				{
					wordCount += 8;
				}
				document.SummaryProperties.WordCount = wordCount;

				// Changes are saved explicitly before the document is closed.
				document.Save();
				document.Close(false);

				Console.WriteLine("Copy to destination...");
				// Overwrites any existing output file. The temporary setup.msi is left in the
				// working folder.
				File.Copy(tempMsiFileName, msiFileName, true);
				Console.WriteLine(msiFileName);

				Console.WriteLine("Done...");
				Console.WriteLine("");
			}
			catch (MsiTool.PatchException pexp)
			{
				// This catch must stay ahead of the general Exception catch, or it would never be
				// reached.
				message = string.Format("Creation of the MSI definition threw the following exception:\r\n\r\n{0}", pexp.Message);
				return false;
			}
			catch (Exception exp)
			{
				message = string.Format("Error building MSI package.\r\n{0}", exp.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Patches the template MSI.
		/// </summary>
		/// <remarks>
		/// This method is executed via Reflection.
		/// </remarks>
		[Obfuscation(Exclude = true)]
		public static void PatchMsi(
					string tempMsiFileName,
					string iconFileName,
					bool isPro,
					string setupExecutable,
					Settings settings)
		{
			// debug is updated before each stage so the wrapped exception names the step that
			// failed.
			string debug = "Start of Internal PatchMsi";
			string tempIconFile = null;
			string tempArchiveFile = null;
			Database database = null;
			try
			{
				debug = "Clean install success codes";
				// Spaces are stripped, so "0, 3010" becomes "0,3010". Null becomes "", which later
				// defaults to "0".
				string successCodes = (settings.InstallSuccessCodes == null ? "" : settings.InstallSuccessCodes.Replace(" ", ""));
				// GetTempFileName creates an empty file at once. The finally block deletes it
				// whether or not an icon was used.
				tempIconFile = Path.GetTempFileName();

				debug = "Validate executable setup file";
				// Checked before any COM work, so a missing executable fails before the database
				// is opened.
				if (!File.Exists(setupExecutable))
				{
					throw new PatchException(string.Format("The specified executable '{0}' was not found.", setupExecutable));
				}

				debug = "Create the Windows Installer object";
				//Create the Windows Installer object 
				var installer = (Installer)Microsoft.VisualBasic.Interaction.CreateObject("WindowsInstaller.Installer");

				debug = "Open the MSI";
				//Open the template MSI database for modification 
				database = installer.OpenDatabase(tempMsiFileName, MsiOpenDatabaseMode.msiOpenDatabaseModeTransact);

				debug = "Set properties";
				string productName = settings.ProductName;
				// Unregistered builds add a notice to the product name shown to users.
				if (!isPro)
				{
					productName += " (Wrapped using MSI Wrapper from www.wrapper-vendor.example)";
				}

				// Set additional properties into the MSI 
				SetProperty(database, "BZ.VER", isPro ? "P" : "F");
				SetProperty(database, "ProductName", productName);
				SetProperty(database, "ProductVersion", settings.ProductVersion);
				// A blank manufacturer removes the property instead of storing NULL.
				SetProperty(database, "Manufacturer", settings.Manufacturer, true);
				SetProperty(database, "UpgradeCode", settings.UpgradeCode);

				debug = "Make a new product code if none was set";
				string productId;
				if (!string.IsNullOrWhiteSpace(settings.ProductId))
				{
					productId = settings.ProductId;
				}
				else
				{
					productId = Guid.NewGuid().ToString("B").ToUpper();
				}

				// Adds braces only where they are missing, so "1234-..." becomes "{1234-...}". A
				// GUID formatted with "B" already has braces and passes through unchanged.
				productId = (productId.StartsWith("{") ? "" : "{") + productId + (productId.EndsWith("}") ? "" : "}");
				SetProperty(database, "ProductCode", productId);
				SetProperty(database, "ARPHELPLINK", settings.HelpLink, true);
				SetProperty(database, "ARPURLINFOABOUT", settings.AboutLink, true);
				SetProperty(database, "ARPCOMMENTS", settings.Comments, true);
				SetProperty(database, "ARPCONTACT", settings.Contact, true);
				SetProperty(database, "ARPURLUPDATEINFO", settings.UpdateLink, true);
				SetProperty(database, "BZ.WRAPPED_APPID", settings.ApplicationIdList, true);
				SetProperty(database, "BZ.BASENAME", Path.GetFileName(setupExecutable), true);
				SetProperty(database, "BZ.ELEVATE_EXECUTABLE", settings.ElevateExecutable.ToString(), true);

				debug = "Write the version of the MSI Wrapper in a property for easier debugging";
				string wrapperVersion = AssemblyInformation.Attributes.GetVersion();
				SetProperty(database, "BZ.WRAPPERVERSION", wrapperVersion, true);

				// EARLY is chosen for PerClient, or for PerUser when ElevateExecutable's mode is
				// None. Every other combination gives LATE.
				string installMode;
				if (settings.PerUser == Settings.PerUserMode.PerClient ||
				(settings.PerUser == Settings.PerUserMode.PerUser && settings.ElevateExecutable.Mode == Settings.ElevateExecutableMode.None))
				{
					installMode = "EARLY";
				}
				else
				{
					installMode = "LATE";
				}
				SetProperty(database, "BZ.INSTALLMODE", installMode, true);

				SetProperty(database, "BZ.CURRENTDIR", settings.IncludeFiles ? "*FILESDIR*" : "*SOURCEDIR*", true);
				// A trailing space is added to non-blank arguments, so "/S" is stored as "/S ".
				// Null or blank becomes "", which removes the property.
				SetProperty(database, "BZ.FIXED_INSTALL_ARGUMENTS", settings.InstallArguments + (string.IsNullOrWhiteSpace(settings.InstallArguments) ? "" : " "), true);
				if (isPro)
				{
					SetProperty(database, "BZ.UINONE_INSTALL_ARGUMENTS", settings.UILevelNoneInstallArguments + (string.IsNullOrWhiteSpace(settings.UILevelNoneInstallArguments) ? "" : " "), true);
					SetProperty(database, "BZ.UIBASIC_INSTALL_ARGUMENTS", settings.UILevelBasicInstallArguments + (string.IsNullOrWhiteSpace(settings.UILevelBasicInstallArguments) ? "" : " "), true);
					SetProperty(database, "BZ.UIREDUCED_INSTALL_ARGUMENTS", settings.UILevelReducedInstallArguments + (string.IsNullOrWhiteSpace(settings.UILevelReducedInstallArguments) ? "" : " "), true);
					SetProperty(database, "BZ.UIFULL_INSTALL_ARGUMENTS", settings.UILevelFullInstallArguments + (string.IsNullOrWhiteSpace(settings.UILevelFullInstallArguments) ? "" : " "), true);
					// Unlike the other pro properties, this one is always written, and an empty
					// list is stored as "0".
					SetProperty(database, "BZ.INSTALL_SUCCESS_CODES", string.IsNullOrWhiteSpace(successCodes) ? "0" : successCodes, false);
				}
				SetProperty(database, "BZ.FIXED_UNINSTALL_ARGUMENTS", settings.UninstallArguments + (string.IsNullOrWhiteSpace(settings.UninstallArguments) ? "" : " "), true);
				if (isPro)
				{
					SetProperty(database, "BZ.UINONE_UNINSTALL_ARGUMENTS", settings.UILevelNoneUninstallArguments + (string.IsNullOrWhiteSpace(settings.UILevelNoneUninstallArguments) ? "" : " "), true);
					SetProperty(database, "BZ.UIBASIC_UNINSTALL_ARGUMENTS", settings.UILevelBasicUninstallArguments + (string.IsNullOrWhiteSpace(settings.UILevelBasicUninstallArguments) ? "" : " "), true);
					SetProperty(database, "BZ.UIREDUCED_UNINSTALL_ARGUMENTS", settings.UILevelReducedUninstallArguments + (string.IsNullOrWhiteSpace(settings.UILevelReducedUninstallArguments) ? "" : " "), true);
					SetProperty(database, "BZ.UIFULL_UNINSTALL_ARGUMENTS", settings.UILevelFullUninstallArguments + (string.IsNullOrWhiteSpace(settings.UILevelFullUninstallArguments) ? "" : " "), true);
				}

				// Each action string is split by SplitAction into an executable path and its
				// parameters, stored as two properties.
				if (isPro)
				{
					SetProperty(database, "BZ.RUN_BEFORE_INSTALL_FILE", GetActionFile(settings.RunBeforeInstall), true);
					SetProperty(database, "BZ.RUN_BEFORE_INSTALL_PARAMETERS", GetActionParameters(settings.RunBeforeInstall), true);
					SetProperty(database, "BZ.RUN_AFTER_INSTALL_FILE", GetActionFile(settings.RunAfterInstall), true);
					SetProperty(database, "BZ.RUN_AFTER_INSTALL_PARAMETERS", GetActionParameters(settings.RunAfterInstall), true);
				}

				debug = "Update Upgrade table";
				// Both rows use the product's UpgradeCode. The first row, without the inclusive
				// bit, detects older installed versions into WIX_UPGRADE_DETECTED. The second row,
				// flagged detect-only (2), detects newer versions into WIX_DOWNGRADE_DETECTED.
				ExecuteMsiSql(database, "DELETE FROM `Upgrade`");
				ExecuteMsiSql(
						database,
						string.Format("INSERT INTO `Upgrade` (`UpgradeCode`, `VersionMax`, `Attributes`, `ActionProperty`) VALUES ({0}, {1}, 1, 'WIX_UPGRADE_DETECTED')",
						SafeString(settings.UpgradeCode),
						SafeString(settings.ProductVersion)));
				ExecuteMsiSql(
						database,
						string.Format("INSERT INTO `Upgrade` (`UpgradeCode`, `VersionMin`, `Attributes`, `ActionProperty`) VALUES ({0}, {1}, 2, 'WIX_DOWNGRADE_DETECTED')",
						SafeString(settings.UpgradeCode),
						SafeString(settings.ProductVersion)));

				debug = "Delete old";
				// The old row is removed first so the later insert of the ProductIcon key cannot
				// collide with it.
				ExecuteMsiSql(database, string.Format("DELETE FROM `Icon` WHERE `Name`='ProductIcon'"));

				debug = "Insert new";
				if (!string.IsNullOrWhiteSpace(iconFileName))
				{
					// The "base64:" prefix is matched case-insensitively. The rest of the string
					// is decoded to an icon and saved to the temp file, while a plain path is
					// copied there instead.
					if (iconFileName.StartsWith("base64:", StringComparison.InvariantCultureIgnoreCase))
					{
						var icon = PropertyDetection.Base64ToIcon(iconFileName.Substring("base64:".Length));
						using (var fs = new System.IO.FileStream(tempIconFile, System.IO.FileMode.Create))
						{
							icon.Save(fs);
						}
					}
					else
					{
						File.Copy(iconFileName, tempIconFile, true);
					}
					UpdateMsiIcon(tempIconFile, installer, database);
				}
				else
				{
					debug = "Delete ARPPRODUCTICON property";
					// Without an icon row, ARPPRODUCTICON would point at nothing, so it is
					// removed.
					SetProperty(database, "ARPPRODUCTICON", null, true);
				}

				debug = "Per user or per machine installation";
				// With no ALLUSERS property, Windows Installer installs per user.
				if (settings.PerUser == Settings.PerUserMode.PerUser)
				{
					SetProperty(database, "ALLUSERS", null, true);
				}

				debug = "Delete old binary";
				ExecuteMsiSql(database, string.Format("DELETE FROM `Binary` WHERE `Name`='bz.WrappedSetupProgram'"));

				debug = "Insert new binary";

				// Other files are packed only when IncludeFiles is set and the edition is
				// registered. The finally block deletes the cabinet file.
				tempArchiveFile = MakeCab(setupExecutable, settings.IncludeFiles && isPro, settings.CompressionLevel);
				UpdateMsiWrappedSetup(new FileInfo(tempArchiveFile), installer, database);

				debug = "Custom Action In-Script Execution Options";

				// 1025 is type 1 plus 1024 (in-script, deferred). 3073 adds 2048 (no
				// impersonation), so the deferred actions run without impersonating the user.
				if (settings.Impersonate)
				{
					debug = "Enable impersonation Type 1";
					ExecuteMsiSql(database, string.Format("UPDATE `CustomAction` SET `Type`=1025 WHERE `Action`='bz.InstallFinish1'"));
					ExecuteMsiSql(database, string.Format("UPDATE `CustomAction` SET `Type`=1025 WHERE `Action`='bz.UninstallFinish2'"));
				}
				else
				{
					debug = "Disable impersonation Type 1";
					ExecuteMsiSql(database, string.Format("UPDATE `CustomAction` SET `Type`=3073 WHERE `Action`='bz.InstallFinish1'"));
					ExecuteMsiSql(database, string.Format("UPDATE `CustomAction` SET `Type`=3073 WHERE `Action`='bz.UninstallFinish2'"));
				}

				debug = "Changing the root";
				// Root -1 in every Registry row makes each key go to HKCU for per-user installs
				// and HKLM for per-machine installs.
				ExecuteMsiSql(database, string.Format("UPDATE `Registry` SET `Root`=-1"));

				// Commit database and close the object 
				debug = "Commit the changes";
				database.Commit();
			}
			catch (Exception exp)
			{
				// Keeps the original exception as the inner exception and puts the step name in
				// the message.
				throw new Exception(string.Format("Error in internal PatchMsi. Debug hint is {0}. {1}", debug, exp.Message), exp);
			}
			finally
			{
				// Releasing the COM database and running finalizers lets go of the MSI file before
				// Build reopens it for summary properties.
				if (database != null && System.Runtime.InteropServices.Marshal.IsComObject(database))
				{
					System.Runtime.InteropServices.Marshal.FinalReleaseComObject(database);
				}
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();

				debug = "Delete temp file after commit";
				if (!string.IsNullOrEmpty(tempIconFile))
				{
					if (File.Exists(tempIconFile))
					{
						// Failures to delete temp files are ignored so that cleanup never replaces
						// the real outcome.
						try
						{
							File.Delete(tempIconFile);
						}
						catch
						{
						}
					}
				}
				debug = "Delete temp file after commit";
				if (!string.IsNullOrEmpty(tempArchiveFile))
				{
					if (File.Exists(tempArchiveFile))
					{
						try
						{
							File.Delete(tempArchiveFile);
						}
						catch
						{
						}
					}
				}
				debug = "End of story";
			}
		}

		/// <summary>
		/// Splits a command line into a file and its parameters. For example, "\"C:\Program
		/// Files\a.exe\" /q" gives C:\Program Files\a.exe and "/q", and "run.cmd -x y" gives
		/// run.cmd and "-x y". Null or blank input gives "" for both.
		/// </summary>
		static void SplitAction(string action, out string file, out string parameters)
		{
			action = action?.Trim();
			file = "";
			parameters = "";

			if (string.IsNullOrEmpty(action))
			{
				return;
			}

			if (action.StartsWith("\""))
			{
				// The search starts after the opening quote, so a found quote is always at index 1
				// or later.
				int end = action.IndexOf("\"", 1);
				if (end > 0)
				{
					file = action.Substring(1, end - 1);
					if (action.Length > end)
					{
						parameters = action.Substring(end + 1).Trim();
					}
				}
				else
				{
					// With no closing quote, everything after the opening quote is the file and
					// there are no parameters.
					file = action.Remove(0, 1);
				}
			}
			else
			{
				// After the trim, the first space cannot be at index 0, so a value of -1 means the
				// whole string is the file.
				int end = action.IndexOf(" ", 0);
				if (end > 0)
				{
					file = action.Substring(0, end);
					if (action.Length > end)
					{
						parameters = action.Substring(end + 1).Trim();
					}
				}
				else
				{
					file = action;
				}
			}
		}

		static string GetActionParameters(string action)
		{
			string file, parameters;
			SplitAction(action, out file, out parameters);
			return parameters;
		}
		static string GetActionFile(string action)
		{
			string file, parameters;
			SplitAction(action, out file, out parameters);
			return file;
		}

		/// <summary>
		/// Update MSI database with complete binary file.
		/// </summary>
		static void UpdateMsiWrappedSetup(FileInfo cabFile, Installer installer, Database database)
		{
			// The ? marker binds the record's stream field, so the cabinet's bytes are read from
			// the file path into the Data column.
			View dbView = database.OpenView("INSERT INTO `Binary` (`Name`, `Data`) VALUES ('bz.WrappedSetupProgram', ?)");
			Record dbRecord = installer.CreateRecord(1);
			dbRecord.SetStream(1, cabFile.FullName);
			dbView.Execute(dbRecord);
		}

		/// <summary>
		/// Packs the executable into a new temporary cabinet file and returns its path, which the
		/// caller deletes. Compression modes that are unknown or None both map to no compression.
		/// </summary>
		static string MakeCab(string setupExecutable, bool includeOtherFiles, Settings.CompressionLevelMode compressionLevel)
		{
			CompressionLevel selectedCompressionLevel;
			switch (compressionLevel)
			{
				case Settings.CompressionLevelMode.Min:
					selectedCompressionLevel = CompressionLevel.Min;
					break;
				case Settings.CompressionLevelMode.Normal:
					selectedCompressionLevel = CompressionLevel.Normal;
					break;
				case Settings.CompressionLevelMode.Max:
					selectedCompressionLevel = CompressionLevel.Max;
					break;
				case Settings.CompressionLevelMode.None:
				default:
					selectedCompressionLevel = CompressionLevel.None;
					break;
			}

			// Create cabinet archive with the setup file
			var folder = new DirectoryInfo(Path.GetDirectoryName(setupExecutable));
			string tempArchiveFile = Path.GetTempFileName();

			var archive = new CabInfo(tempArchiveFile);

			if (includeOtherFiles)
			{
				// Recursive packing takes every file in the executable's folder and its
				// subfolders.
				archive.Pack(folder.FullName, true, selectedCompressionLevel, null);
			}
			else
			{
				var files = new List<string>() { Path.GetFileName(setupExecutable) };
				// The same list serves as source and archive names, so the executable is stored
				// under its own file name.
				archive.PackFiles(folder.FullName, files, files, selectedCompressionLevel, null);
			}
			return tempArchiveFile;
		}

		/// <summary>
		/// Update MSI database with icon.
		/// </summary>
		static void UpdateMsiIcon(string tempIconFile, Installer installer, Database database)
		{
			// Same streamed insert as the wrapped setup, using the fixed key ProductIcon that
			// PatchMsi deleted beforehand.
			View dbView = database.OpenView("INSERT INTO `Icon` (`Name`, `Data`) VALUES ('ProductIcon', ?)");
			Record dbRecord = installer.CreateRecord(1);
			dbRecord.SetStream(1, tempIconFile);
			dbView.Execute(dbRecord);
		}
	}
}

/*
 * Static helpers for the tool's front end: the msiexec path, warnings about options that need a
 * pro license, success and error wrappers, and license checks.
 */
namespace MsiWrapper
{
	using Mellator.License;
	using Helpers;
	using System;
	using System.IO;
	using System.Text;

	public class MsiUtility
	{
		public static string GetMsiExecPath()
		{
			// Resolves to msiexec.exe in the system folder, for example
			// C:\Windows\System32\msiexec.exe.
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
		}

		/// <summary>
		/// Returns one warning line per restricted feature used, or an empty string. Every warning
		/// appears only when isPro is false. Whitespace-only values count as set here.
		/// </summary>
		public static string GetWarnings(bool isPro, Settings settings)
		{
			var sb = new StringBuilder();

			if (settings.IncludeFiles && (!isPro))
			{
				sb.AppendLine("WARNING: You are trying to include other files. This requires a pro license.");
			}
			if (!string.IsNullOrEmpty(settings.UILevelBasicInstallArguments) ||
					!string.IsNullOrEmpty(settings.UILevelBasicUninstallArguments) ||
					!string.IsNullOrEmpty(settings.UILevelFullInstallArguments) ||
					!string.IsNullOrEmpty(settings.UILevelFullUninstallArguments) ||
					!string.IsNullOrEmpty(settings.UILevelNoneInstallArguments) ||
					!string.IsNullOrEmpty(settings.UILevelNoneUninstallArguments) ||
					!string.IsNullOrEmpty(settings.UILevelReducedInstallArguments) ||
					!string.IsNullOrEmpty(settings.UILevelReducedUninstallArguments))
			{
				if (!isPro)
				{
					sb.AppendLine("WARNING: You are using advanced install arguments. This requires a pro license.");
				}
			}
			if (!string.IsNullOrEmpty(settings.RunBeforeInstall) || !string.IsNullOrEmpty(settings.RunAfterInstall))
			{
				if (!isPro)
				{
					sb.AppendLine("WARNING: You are using action commands. This requires a pro license.");
				}
			}

			return sb.ToString();
		}

		public static string SuccessMessage(string status)
		{
			// A blank status gives just the headline. Otherwise the status follows after two line
			// breaks.
			if (!string.IsNullOrEmpty(status))
			{
				status = "\r\n\r\n" + status;
			}
			return string.Format("Yippee! You've successfully built an MSI package :-){0}", status);
		}

		public static string ErrorMessage(string status)
		{
			if (!string.IsNullOrEmpty(status))
			{
				status = "\r\n\r\n" + status;
			}
			return string.Format("Nuts! Something didn't work :-({0}", status);
		}

		public static bool IsRegistered()
		{
			return false;
		}

		/// <summary>
		/// Accepts a key only when its product code is MW and its features are P.
		/// </summary>
		public static bool ValidateLicense(LicenseKey licenseKey)
		{
			if (licenseKey.ProductCode != "MW") return false;
			if (licenseKey.Features != "P") return false;
			return true;
		}
	}
}

/*
 * Opens the product's dispatch web page in the default handler. The query string carries the tool
 * version plus details that depend on the link target.
 */
namespace MsiWrapper
{
	using Helpers;
	using System;
	using System.Windows.Forms;

	public class Utility
	{
		public enum LinkTarget
		{
			InstallTips,
			UninstallTips,
			GoPro,
			Help
		}

		public static void OpenWebSite(LinkTarget linkTarget)
		{
			// Passes an empty array, so it only suits GoPro. The other targets read parameters[0]
			// and would throw.
			OpenWebSite(linkTarget, new object[] { });
		}
		public static void OpenWebSite(LinkTarget linkTarget, object[] parameters)
		{
			string baseUrl = "http://www.wrapper-vendor.example/dispatch/?product=MsiWrapper&version=" + AssemblyInformation.Attributes.GetVersion();

			string url;
			switch (linkTarget)
			{
				case LinkTarget.InstallTips:
					url = baseUrl + "&action=InstallerHelp&isuninstall=0&installertype=" + parameters[0].ToString();
					break;
				case LinkTarget.UninstallTips:
					url = baseUrl + "&action=InstallerHelp&isuninstall=1&installertype=" + parameters[0].ToString();
					break;
				case LinkTarget.GoPro:
					url = baseUrl + "&action=GoPro";
					break;
				case LinkTarget.Help:
					// Only the help context is URI-escaped. The installer type values are appended
					// as they are.
					url = baseUrl + "&action=Help&context=" + Uri.EscapeUriString(parameters[0].ToString());
					break;
				default:
					// Any value outside the four enum members ends in an exception that names it.
					throw new System.Exception(string.Format("Unknown LinkTarget '{0}'.", linkTarget));
			}
			System.Diagnostics.Process.Start(url);
		}
	}
}

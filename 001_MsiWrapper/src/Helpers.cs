/*
 * Reads the running program's product name and version from its own assembly, and turns base64
 * text into an icon; the two classes share no state.
 */
namespace Helpers
{
	using System;
	using System.Drawing;
	using System.IO;
	using System.Reflection;

	public static class AssemblyInformation
	{
		/// <summary>
		/// The product name and version of the program's own assembly.
		/// </summary>
		public static class Attributes
		{
			static readonly Assembly assembly = typeof(AssemblyInformation).Assembly;

			public static string GetProduct()
			{
				// GetCustomAttribute gives null when the assembly has no product attribute, so
				// .Product then throws NullReferenceException.
				return ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute))).Product;
			}

			public static string GetVersion()
			{
				return assembly.GetName().Version.ToString();
			}
		}
	}

	public static class PropertyDetection
	{
		public static Icon Base64ToIcon(string base64)
		{
			return new Icon(new MemoryStream(Convert.FromBase64String(base64)));
		}
	}
}

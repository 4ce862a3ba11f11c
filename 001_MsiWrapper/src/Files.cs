namespace MsiWrapper
{
	using System.IO;

	public static class Files
	{
		/// <summary>
		/// The template package, built from Template.wxs and embedded in the assembly.
		/// </summary>
		public static byte[] Template
		{
			get
			{
				using (var stream = typeof(Files).Assembly.GetManifestResourceStream("Template.msi"))
				using (var memory = new MemoryStream())
				{
					stream.CopyTo(memory);
					return memory.ToArray();
				}
			}
		}
	}
}

// Stand-in for the DSOFile OLE document properties component, which Linux lacks. It writes a
// package's summary information through libmsi from Debian's msitools.
namespace DSOFile
{
	using System;
	using WindowsInstaller;

	public enum dsoFileOpenOptions
	{
		dsoOptionDefault
	}

	public class SummaryProperties
	{
		public string Author { get; set; }
		public string Company { get; set; }
		public string Title { get; set; }
		public string Subject { get; set; }
		public string ApplicationName { get; set; }
		public string RevisionNumber { get; set; }
		public string Comments { get; set; }
		public int WordCount { get; set; }
	}

	public class OleDocumentPropertiesClass
	{
		IntPtr database;

		public SummaryProperties SummaryProperties { get; } = new SummaryProperties();

		/// <summary>
		/// The options argument is ignored here, and SummaryProperties starts empty instead of
		/// holding the file's current values as DSOFile's does, so Save writes only what the caller
		/// set.
		/// </summary>
		public void Open(string fileName, bool readOnly, dsoFileOpenOptions options)
		{
			database = LibMsi.OpenDatabase(fileName, readOnly ? 1 : LibMsi.Transact);
		}

		public void Save()
		{
			IntPtr error;
			IntPtr summaryInfo = LibMsi.libmsi_summary_info_new(database, 20, out error);
			LibMsi.Check(error);
			// An MSI's summary stream has no company field, so Company is not written.
			SetString(summaryInfo, 2, SummaryProperties.Title);
			SetString(summaryInfo, 3, SummaryProperties.Subject);
			SetString(summaryInfo, 4, SummaryProperties.Author);
			SetString(summaryInfo, 6, SummaryProperties.Comments);
			SetString(summaryInfo, 9, SummaryProperties.RevisionNumber);
			SetString(summaryInfo, 18, SummaryProperties.ApplicationName);
			LibMsi.libmsi_summary_info_set_int(summaryInfo, 15, SummaryProperties.WordCount, out error);
			LibMsi.Check(error);
			LibMsi.libmsi_summary_info_persist(summaryInfo, out error);
			LibMsi.Check(error);
			LibMsi.g_object_unref(summaryInfo);
			LibMsi.Commit(database);
		}

		public void Close(bool saveBeforeClose)
		{
			if (saveBeforeClose)
			{
				Save();
			}
			LibMsi.g_object_unref(database);
			database = IntPtr.Zero;
		}

		static void SetString(IntPtr summaryInfo, int id, string value)
		{
			if (value != null)
			{
				IntPtr error;
				LibMsi.libmsi_summary_info_set_string(summaryInfo, id, value, out error);
				LibMsi.Check(error);
			}
		}
	}
}

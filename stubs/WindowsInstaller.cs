// Stand-in for Windows Installer's COM automation object (WindowsInstaller.Installer), which
// Linux lacks. It hands the work on to libmsi from Debian's msitools.
namespace WindowsInstaller
{
	using System;
	using System.Runtime.InteropServices;

	public enum MsiOpenDatabaseMode
	{
		msiOpenDatabaseModeTransact = 1
	}

	[ProgId("WindowsInstaller.Installer")]
	public class Installer
	{
		/// <summary>
		/// The mode argument is ignored in this stub: every database opens in transact mode, where
		/// Windows Installer honours the mode given.
		/// </summary>
		public Database OpenDatabase(string path, MsiOpenDatabaseMode mode)
		{
			return new Database(path);
		}

		public Record CreateRecord(int count)
		{
			return new Record(LibMsi.libmsi_record_new((uint)count));
		}
	}

	public class Database
	{
		internal readonly IntPtr Handle;

		internal Database(string path)
		{
			Handle = LibMsi.OpenDatabase(path, LibMsi.Transact);
		}

		~Database()
		{
			if (Handle != IntPtr.Zero)
			{
				LibMsi.g_object_unref(Handle);
			}
		}

		public View OpenView(string sql)
		{
			IntPtr error;
			IntPtr query = LibMsi.libmsi_query_new(Handle, sql, out error);
			LibMsi.Check(error);
			return new View(query);
		}

		public void Commit()
		{
			LibMsi.Commit(Handle);
		}
	}

	public class View
	{
		readonly IntPtr query;

		internal View(IntPtr query)
		{
			this.query = query;
		}

		public void Execute(Record record = null)
		{
			IntPtr error;
			LibMsi.libmsi_query_execute(query, record == null ? IntPtr.Zero : record.Handle, out error);
			// The query is released right after Execute, so this View serves a single Execute,
			// while a Windows Installer View stays usable until it is closed.
			LibMsi.g_object_unref(query);
			LibMsi.Check(error);
		}
	}

	public class Record
	{
		internal readonly IntPtr Handle;

		internal Record(IntPtr handle)
		{
			Handle = handle;
		}

		public void SetStream(int field, string fileName)
		{
			if (!LibMsi.libmsi_record_load_stream(Handle, (uint)field, fileName))
			{
				throw new Exception(string.Format("Could not read the stream file '{0}'.", fileName));
			}
		}
	}

	/// <summary>
	/// The libmsi calls that the stand-ins make. A non-zero GError means failure.
	/// </summary>
	static class LibMsi
	{
		const string Library = "libmsi.so.0";
		internal const uint Transact = 4;

		[DllImport(Library)]
		internal static extern IntPtr libmsi_database_new(string path, uint flags, string persist, out IntPtr error);
		[DllImport(Library)]
		internal static extern bool libmsi_database_commit(IntPtr database, out IntPtr error);
		[DllImport(Library)]
		internal static extern IntPtr libmsi_query_new(IntPtr database, string query, out IntPtr error);
		[DllImport(Library)]
		internal static extern bool libmsi_query_execute(IntPtr query, IntPtr record, out IntPtr error);
		[DllImport(Library)]
		internal static extern IntPtr libmsi_record_new(uint count);
		[DllImport(Library)]
		internal static extern bool libmsi_record_load_stream(IntPtr record, uint field, string fileName);
		[DllImport(Library)]
		internal static extern IntPtr libmsi_summary_info_new(IntPtr database, uint updateCount, out IntPtr error);
		[DllImport(Library)]
		internal static extern bool libmsi_summary_info_set_string(IntPtr summaryInfo, int id, string value, out IntPtr error);
		[DllImport(Library)]
		internal static extern bool libmsi_summary_info_set_int(IntPtr summaryInfo, int id, int value, out IntPtr error);
		[DllImport(Library)]
		internal static extern bool libmsi_summary_info_persist(IntPtr summaryInfo, out IntPtr error);
		[DllImport("libgobject-2.0.so.0")]
		internal static extern void g_object_unref(IntPtr instance);

		internal static IntPtr OpenDatabase(string path, uint flags)
		{
			IntPtr error;
			IntPtr database = libmsi_database_new(path, flags, null, out error);
			Check(error);
			return database;
		}

		internal static void Commit(IntPtr database)
		{
			IntPtr error;
			libmsi_database_commit(database, out error);
			Check(error);
		}

		internal static void Check(IntPtr error)
		{
			if (error != IntPtr.Zero)
			{
				// GError holds a 4-byte domain and a 4-byte code before its message.
				throw new Exception(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(error, 8)));
			}
		}
	}
}

using System;
using System.IO;

namespace ExcelRefresh.Excel
{
	/// <summary>
	/// A workbook waiting for its refresh; two are equal when their paths are, so the queue holds
	/// each file once.
	/// </summary>
	public class FileToRefresh
	{
		public FileToRefresh(string filePath)
		{
			FilePath = filePath;
		}

		public string FilePath { get; private set; }

		/// <summary>
		/// The scanned folder the file was found under.
		/// </summary>
		public string RootPath { get; set; }

		public BackupStrategy BackupType { get; set; }

		/// <summary>
		/// Last written longer ago than Settings.FileScanFrequency.
		/// </summary>
		public bool IsStale
		{
			get { return Priority > Settings.FileScanFrequency; }
		}

		/// <summary>
		/// The time since the file was last written: the longer, the higher.
		/// </summary>
		public TimeSpan Priority
		{
			get { return DateTime.Now - File.GetLastWriteTime(FilePath); }
		}

		public override bool Equals(object obj)
		{
			var other = obj as FileToRefresh;
			return other != null && other.FilePath == FilePath;
		}

		public override int GetHashCode()
		{
			return FilePath.GetHashCode();
		}

		public override string ToString()
		{
			return FilePath;
		}
	}
}

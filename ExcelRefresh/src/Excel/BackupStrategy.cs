namespace ExcelRefresh.Excel
{
	/// <summary>
	/// Where the archive copy of a refreshed workbook goes.
	/// </summary>
	public enum BackupStrategy
	{
		None,
		SameFolder,
		SubFolder
	}
}

/*
 * Exercises the workbook refresh helpers on package files that TestWorkbook builds. Each test
 * makes a workbook in a new temp folder and runs ExcelHelpers on it, either directly or inside
 * ComHelpers.UsingWorkbook. It then opens the saved zip again to check core properties, pivot
 * refresh dates and the files written beside it. Two tests point the static
 * Settings.CopyRefreshedFilesToFolder at a temp folder and restore it in a finally block, because
 * that setting is shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using ExcelRefresh.Com;
using ExcelRefresh.Excel;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace ExcelRefresh.Tests
{
	public class ExcelHelpersTests
	{
		/// <summary>
		/// Each backup strategy is checked against where its archive lands. For SameFolder,
		/// archiveFolder "" combines back to the workbook's own folder. For SubFolder, the archive
		/// goes in a folder named after the workbook, "Book".
		/// </summary>
		[Theory]
		[InlineData(BackupStrategy.SameFolder, "")]
		[InlineData(BackupStrategy.SubFolder, "Book")]
		public void RefreshAllWorkbookData_RefreshesArchivesAndCopies(BackupStrategy backup, string archiveFolder)
		{
			var folder = TestWorkbook.NewFolder();
			var copies = TestWorkbook.NewFolder();
			var path = TestWorkbook.Create(Path.Combine(folder, "Reports", "Book.xlsx"));
			// Counted before the refresh so the assertion after it can show that no extra process
			// was left running.
			var excelProcesses = TestWorkbook.ExcelProcesses();
			// The old value is kept so the finally block can restore the shared static setting
			// even if the refresh throws.
			var copyFolder = Settings.CopyRefreshedFilesToFolder;
			Settings.CopyRefreshedFilesToFolder = copies;
			try
			{
				// RootPath is the folder above Reports, so the copy keeps the relative path
				// Reports\Book.xlsx under the copies folder, which is the path the loop below
				// checks.
				ExcelHelpers.RefreshAllWorkbookData(new FileToRefresh(path) { RootPath = folder, BackupType = backup });
			}
			finally
			{
				Settings.CopyRefreshedFilesToFolder = copyFolder;
			}

			Assert.Equal(excelProcesses, TestWorkbook.ExcelProcesses());
			// The same checks apply to the refreshed original and to its copy, and each must have
			// exactly one archive beside it.
			foreach (var workbook in new[] { path, Path.Combine(copies, "Reports", "Book.xlsx") })
			{
				Assert.StartsWith("Refreshed: ", TestWorkbook.Core(workbook, "description"));
				Assert.Equal("Final", TestWorkbook.Core(workbook, "contentStatus"));
				// Pivot 1 (Summary) is created dated 2000, so a date within the last minute proves
				// it was refreshed.
				Assert.True(TestWorkbook.PivotRefreshed(workbook, 1) > DateTime.Now.AddMinutes(-1));
				// Single both finds the archive by the name pattern and fails if there are zero or
				// several matches.
				var archive = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(workbook), archiveFolder), "Book.*.xlsx").Single();
				Assert.True(File.GetAttributes(archive).HasFlag(FileAttributes.ReadOnly));
				// Core gives "" for an absent or empty element, so the archive carries no Final
				// status, unlike the refreshed workbook.
				Assert.Equal("", TestWorkbook.Core(archive, "contentStatus"));
			}
		}

		[Fact]
		public void ProcessAllRefreshables_RefreshesWhatIsEnabledConnectionsFirst()
		{
			var path = TestWorkbook.Create(Path.Combine(TestWorkbook.NewFolder(), "Book.xlsx"));
			// Totals is created half a minute old, and its date is read up front so it can be
			// shown unchanged afterwards.
			var totalsRefreshed = TestWorkbook.PivotRefreshed(path, 2);
			ComHelpers.UsingWorkbook(path, book =>
			{
				// Disabling Sales and setting Manual to manual update drops both from the expected
				// list. Connections are listed first, then query tables, then pivot tables.
				book.Connections.Cast<WorkbookConnection>().Single(c => c.Name == "Sales").OLEDBConnection.EnableRefresh = false;
				((PivotTables)book.Worksheets.Cast<Worksheet>().Single().PivotTables()).Cast<PivotTable>().Single(p => p.Name == "Manual").ManualUpdate = true;

				Assert.Equal(new[] { "ODBC connection: Orders", "OleDB connection: ThisWorkbookDataModel", "Query Table: Rates", "Summary on Data", "Totals on Data" },
					ExcelHelpers.GetRefreshableProxies(book).Select(refreshable => refreshable.Name));

				ExcelHelpers.ProcessAllRefreshables(book, DateTime.Now);
				// The save is needed because the asserts below read the saved package, not the
				// open workbook.
				book.Save();
			});
			Assert.True(TestWorkbook.PivotRefreshed(path, 1) > DateTime.Now.AddMinutes(-1));
			// Refreshed within the last minute, so not again.
			Assert.Equal(totalsRefreshed, TestWorkbook.PivotRefreshed(path, 2));
			// Manual keeps its 2000 date because manual update took it off the list of
			// refreshables.
			Assert.Equal(TestWorkbook.LongAgo, TestWorkbook.PivotRefreshed(path, 3));
		}

		[Fact]
		public void RefreshAllWorkbookData_SkipsAWorkbookOpenElsewhere()
		{
			var folder = TestWorkbook.NewFolder();
			var path = TestWorkbook.Create(Path.Combine(folder, "Book.xlsx"));
			// The workbook is held open through ComHelpers while the refresh is tried, and the
			// refresh must throw FileInUseException. The empty description afterwards shows
			// nothing was written.
			ComHelpers.UsingWorkbook(path, book =>
				Assert.Throws<FileInUseException>(() => ExcelHelpers.RefreshAllWorkbookData(new FileToRefresh(path) { RootPath = folder })));
			Assert.Equal("", TestWorkbook.Core(path, "description"));
		}

		[Fact]
		public void RefreshAllWorkbookData_RecordsAModelErrorAndStops()
		{
			// ExecuteProcessFull's split cuts a database id at its dot, so ProcessFull names a
			// database the model doesn't have.
			var folder = TestWorkbook.NewFolder();
			var path = TestWorkbook.Create(Path.Combine(folder, "Book.xlsx"), model: "Data Source=$Embedded$;Initial Catalog=Sales.Model");
			// ThrowsAny checks only that some exception escapes. The error is still recorded in
			// the description, and pivot 1 keeps its 2000 date because processing stopped.
			Assert.ThrowsAny<Exception>(() => ExcelHelpers.RefreshAllWorkbookData(new FileToRefresh(path) { RootPath = folder }));
			Assert.StartsWith("PowerPivot Error: ", TestWorkbook.Core(path, "description"));
			Assert.Equal(TestWorkbook.LongAgo, TestWorkbook.PivotRefreshed(path, 1));
		}

		[Fact]
		public void RefreshAllWorkbookData_RecordsARefreshErrorWithoutCopying()
		{
			var folder = TestWorkbook.NewFolder();
			var copies = TestWorkbook.NewFolder();
			// With no model and an empty ODBC string, the Orders connection's refresh fails.
			var path = TestWorkbook.Create(Path.Combine(folder, "Book.xlsx"), model: null, odbc: "");
			var copyFolder = Settings.CopyRefreshedFilesToFolder;
			Settings.CopyRefreshedFilesToFolder = copies;
			try
			{
				ExcelHelpers.RefreshAllWorkbookData(new FileToRefresh(path) { RootPath = folder, BackupType = BackupStrategy.SameFolder });
			}
			finally
			{
				Settings.CopyRefreshedFilesToFolder = copyFolder;
			}
			Assert.StartsWith("Refresh Error: ODBC connection: Orders: ", TestWorkbook.Core(path, "description"));
			// The folder holds only the workbook itself: no SameFolder archive was made, and
			// nothing was copied.
			Assert.Single(Directory.GetFiles(folder));
			Assert.Empty(Directory.GetFiles(copies));
		}

		[Fact]
		public void SetDocumentProperty_IsSavedWithTheWorkbook()
		{
			var path = TestWorkbook.Create(Path.Combine(TestWorkbook.NewFolder(), "Book.xlsx"));
			ComHelpers.UsingWorkbook(path, book =>
			{
				book.SetDocumentProperty("Department", "Finance");
				book.Save();
			});
			// The saved custom property part must hold exactly one property element.
			var property = TestWorkbook.Read(path, "docProps/custom.xml").Root.Elements().Single();
			Assert.Equal("Department", (string)property.Attribute("name"));
			Assert.Equal("Finance", property.Value);
		}
	}
}

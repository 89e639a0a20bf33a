/*
 * Runs the background pipeline end to end. A FileScavenger fills a ConcurrentQueue<FileToRefresh>
 * from its root folders, and an ExcelRefreshEngine, given a worker count and a timeout, drains
 * that queue. Each test waits by polling, either for the queue to empty or for a console message.
 * It checks files or the process count only after the using blocks end.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ExcelRefresh.Excel;
using Xunit;

namespace ExcelRefresh.Tests
{
	public class ExcelRefreshEngineTests
	{
		[Fact]
		public void Engine_RefreshesWhatTheScavengerQueues()
		{
			var folder = TestWorkbook.NewFolder();
			var older = TestWorkbook.Create(Path.Combine(folder, "Older.xlsx"));
			var old = TestWorkbook.Create(Path.Combine(folder, "sub", "Old.xlsx"));
			var fresh = TestWorkbook.Create(Path.Combine(folder, "Fresh.xlsx"));
			// Only the two backdated files are expected in the queue; Fresh keeps the current
			// write time.
			File.SetLastWriteTime(older, DateTime.Now.AddHours(-5));
			File.SetLastWriteTime(old, DateTime.Now.AddHours(-3));

			var queue = new ConcurrentQueue<FileToRefresh>();
			// The folder twice, as overlapping roots: each file is queued once all the same.
			using (new FileScavenger(new[] { folder, folder }, queue))
			{
				// The queue is already filled when the scavenger's constructor returns, so it can
				// be checked before the engine starts.
				Assert.Equal(new[] { older, old }, queue.Select(file => file.FilePath));
				// Dispose waits for the workbooks being refreshed.
				using (new ExcelRefreshEngine(2, TimeSpan.FromMinutes(1), queue))
					while (!queue.IsEmpty)
						Thread.Sleep(100);
			}

			Assert.StartsWith("Refreshed: ", TestWorkbook.Core(older, "description"));
			Assert.StartsWith("Refreshed: ", TestWorkbook.Core(old, "description"));
			Assert.Equal("", TestWorkbook.Core(fresh, "description"));
		}

		[Fact]
		public void Engine_AbortsARefreshPastTheTimeout()
		{
			// The model's server can't be reached, so RefreshPowerPivot waits a minute to retry.
			var folder = TestWorkbook.NewFolder();
			var path = TestWorkbook.Create(Path.Combine(folder, "Book.xlsx"), model: "Data Source=olap;Initial Catalog=Sales");
			var excelProcesses = TestWorkbook.ExcelProcesses();
			var queue = new ConcurrentQueue<FileToRefresh>(new[] { new FileToRefresh(path) { RootPath = folder } });

			var console = new StringWriter();
			var standardOutput = Console.Out;
			var listener = new ConsoleListenerEx();
			// The capture writer is wrapped with TextWriter.Synchronized because engine threads
			// may write to it while the test reads it.
			Console.SetOut(TextWriter.Synchronized(console));
			Trace.Listeners.Add(listener);
			try
			{
				using (new ExcelRefreshEngine(1, TimeSpan.FromSeconds(2), queue))
					for (var waited = 0; waited < 300 && !console.ToString().Contains("timed out"); waited++)
						Thread.Sleep(100);
			}
			finally
			{
				Trace.Listeners.Remove(listener);
				// The Trace listener and Console.Out are both process-wide, so they are restored
				// in finally.
				Console.SetOut(standardOutput);
			}

			Assert.Contains("Refresh timed out after 00:00:02: " + path, console.ToString());
			// Matching counts before and after mean the aborted refresh left no extra process.
			Assert.Equal(excelProcesses, TestWorkbook.ExcelProcesses());
		}
	}
}

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace ExcelRefresh.Excel
{
	/// <summary>
	/// Refreshes the queued workbooks on maxThreads workers. Each workbook is refreshed on a
	/// thread of its own, which is aborted when it takes longer than refreshTimeout.
	/// </summary>
	public class ExcelRefreshEngine : IDisposable
	{
		readonly TimeSpan _refreshTimeout;
		readonly IProducerConsumerCollection<FileToRefresh> _files;
		readonly ManualResetEvent _stop = new ManualResetEvent(false);
		readonly Thread[] _workers;

		public ExcelRefreshEngine(int maxThreads, TimeSpan refreshTimeout, IProducerConsumerCollection<FileToRefresh> files)
		{
			_refreshTimeout = refreshTimeout;
			_files = files;
			_workers = Enumerable.Range(1, maxThreads)
				.Select(i => new Thread(Work) { Name = "Excel refresh worker " + i, IsBackground = true })
				.ToArray();
			foreach (var worker in _workers)
				worker.Start();
		}

		/// <summary>
		/// Stops the workers once their current workbooks are done.
		/// </summary>
		public void Dispose()
		{
			_stop.Set();
			foreach (var worker in _workers)
				worker.Join();
		}

		private void Work()
		{
			while (!_stop.WaitOne(0))
			{
				FileToRefresh file;
				if (!_files.TryTake(out file))
				{
					_stop.WaitOne(TimeSpan.FromSeconds(1));
					continue;
				}

				var refresh = new Thread(() => Refresh(file)) { Name = "Refreshing " + file, IsBackground = true };
				refresh.Start();
				if (!refresh.Join(_refreshTimeout))
				{
					// The abort runs UsingWorkbook's cleanup, which quits Excel.
					refresh.Abort();
					refresh.Join();
					Trace.TraceError("Refresh timed out after {0}: {1}", _refreshTimeout, file);
				}
			}
		}

		private static void Refresh(FileToRefresh file)
		{
			try
			{
				ExcelHelpers.RefreshAllWorkbookData(file);
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception e)
			{
				Trace.TraceError("Error refreshing {0}: {1}", file, e.Message);
			}
		}
	}
}

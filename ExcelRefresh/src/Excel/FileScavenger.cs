/*
 * Scans every folder tree for .xlsx files every two minutes and once at construction. It adds
 * stale files that are not already queued to a shared collection, highest priority first. Dispose
 * stops the timer, and a scan that is running stops at its next file.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ExcelRefresh.Excel
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Timer disposed by instance Dispose method, also by being captured by lambda")]
	public class FileScavenger : IDisposable
	{
		Timer _tickTock;
		private readonly string[] _folders;
		private readonly IProducerConsumerCollection<FileToRefresh> _files;

		public FileScavenger(string[] folders, IProducerConsumerCollection<FileToRefresh> files)
		{
			_folders = folders;
			_files = files;
			// The first tick comes after 120 seconds, so the scan on the next line runs straight
			// away on the constructing thread.
			_tickTock = new Timer(CheckForFiles, null, TimeSpan.FromSeconds(120), TimeSpan.FromSeconds(120));
			CheckForFiles(null);
		}

		public void Dispose()
		{
			if (_tickTock == null) return;
			_tickTock.Dispose();
			_tickTock = null;
		}

		private void CheckForFiles(object state)
		{
			// Grouping by path and keeping the first entry queues a file found under two
			// overlapping roots only once, with the earlier folder as RootPath.
			var newFiles = _folders.SelectMany(folder => Directory.EnumerateFiles(folder, "*.xlsx", SearchOption.AllDirectories), (folder, file) => new {folder, file})
				.Select(c => new {c, fileToRefresh = new FileToRefresh(c.file) { RootPath = c.folder }})
				.Where(c => c.fileToRefresh.IsStale)
				.Where(c => !_files.Contains(c.fileToRefresh))
				.GroupBy(c => c.c.file, c => c.fileToRefresh)
				.Select(fileNames => new { fileNames, fileToRefresh = fileNames.First() })
				.OrderByDescending(c => c.fileToRefresh.Priority)
				.Select(c => c.fileToRefresh);
			foreach (var newFile in newFiles)
			{
				// Dispose sets the field to null, which ends a scan that is in progress.
				if (_tickTock == null) return; // we got disposed
				_files.TryAdd(newFile);
				Trace.TraceInformation("Queueing {0}", newFile);
			}
		}
	}
}

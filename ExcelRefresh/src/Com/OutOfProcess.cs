/*
 * Ties a COM object to the process that hosts it, so that process can be shut down once the object
 * is finished with. The constructor gets a window handle from the caller's delegate, maps it to
 * the owning process id, and registers a message filter. Dispose releases the reference until it
 * is gone, forces garbage collection, restores the earlier filter, and kills the process if it
 * still runs.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using static ExcelRefresh.Com.User32;

namespace ExcelRefresh.Com
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
	public sealed class OutOfProcess<T> : IDisposable where T : class
	{
		public readonly Process Process;
		readonly OleMessageFilter _filter;
		
		public T Reference { get; private set; }

		public OutOfProcess(T excelApp, Func<T, int> fnGethWnd)
		{
			this.Reference = excelApp;
			// The delegate supplies the handle, so this works for any T whose window handle can be
			// read.
			var hWnd = fnGethWnd(excelApp);
			var excelPid = 0;
			GetWindowThreadProcessId(hWnd, out excelPid);
			Process = Process.GetProcessById(excelPid);
			_filter = new OleMessageFilter();
		}

		public void Dispose()
		{
			if (Reference == null) return;

			// Loops until the wrapper's reference count is zero, so no count stays held.
			while (Marshal.ReleaseComObject(Reference) > 0) { }
			Reference = null;
			// Collecting and running finalizers lets unreachable wrappers release their references
			// before the process is killed.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.GetTotalMemory(true);
			_filter.Dispose();
			if (!Process.HasExited) Process.Kill();
			Process.Dispose();
		}
	}

	/// <summary>
	/// Holds OutOfProcess' import, since a generic type can't hold one.
	/// </summary>
	static class User32
	{
		[DllImport("user32.dll")]
		internal static extern int GetWindowThreadProcessId(int hWnd, out int lpdwProcessId);
	}
}

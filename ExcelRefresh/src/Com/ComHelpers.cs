using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;

namespace ExcelRefresh.Com
{
	public abstract class ComHelpers
	{
		/// <summary>
		/// Opens the workbook in an Excel of its own and runs the action on it. The workbook is
		/// closed without saving and Excel quits, also when the action throws or the thread is
		/// aborted; OutOfProcess then releases Excel and ends its process.
		/// </summary>
		public static void UsingWorkbook(string path, Action<Workbook> action)
		{
			using (var excel = new OutOfProcess<Application>(new Application(), app => app.Hwnd))
			{
				var app = excel.Reference;
				Workbook book = null;
				try
				{
					app.DisplayAlerts = false;
					book = app.Workbooks.Open(path);
					action(book);
				}
				finally
				{
					if (book != null)
						book.Close(false);
					app.Quit();
				}
			}
		}

		/// <summary>
		/// Runs the action, then releases the COM object, also when the action throws.
		/// </summary>
		public static void UsingCOM<T>(T reference, Action<T> action)
		{
			try
			{
				action(reference);
			}
			finally
			{
				Marshal.ReleaseComObject(reference);
			}
		}
	}
}

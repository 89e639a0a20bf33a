// Stand-in for Excel, which is not on these machines: a plain Excel that works on .xlsx packages,
// with only the members the suite calls. Application is a COM object, as Excel's is, and an idle
// child process stands for EXCEL.EXE: Hwnd is its id and Quit ends it.
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Excel
{
	/// <summary>
	/// A COM object holds no managed fields, so the state lives in a table.
	/// </summary>
	public class Application : ComServer.ComServer
	{
		class State
		{
			public Process Excel;
			public bool DisplayAlerts = true;
			public Workbooks Workbooks = new Workbooks();
		}

		static readonly ConditionalWeakTable<Application, State> States = new ConditionalWeakTable<Application, State>();

		State This { get { return States.GetOrCreateValue(this); } }

		public Application()
		{
			This.Excel = Process.Start(new ProcessStartInfo("sleep", "infinity") { UseShellExecute = false });
		}

		public int Hwnd { get { return This.Excel.Id; } }

		public bool DisplayAlerts
		{
			get { return This.DisplayAlerts; }
			set { This.DisplayAlerts = value; }
		}

		public Workbooks Workbooks { get { return This.Workbooks; } }

		/// <summary>
		/// Ends EXCEL.EXE, which lets go of the workbooks it still holds open.
		/// </summary>
		public void Quit()
		{
			Workbooks.CloseAll();
			if (!This.Excel.HasExited)
			{
				This.Excel.Kill();
				This.Excel.WaitForExit();
			}
		}
	}

	public class Workbooks
	{
		readonly List<Workbook> _open = new List<Workbook>();

		/// <summary>
		/// Fails on a missing file; the workbook is read-only when the file is, or when it is
		/// already open.
		/// </summary>
		public Workbook Open(string Filename)
		{
			var workbook = new Workbook(Filename);
			_open.Add(workbook);
			return workbook;
		}

		internal void CloseAll()
		{
			_open.ForEach(workbook => workbook.Close(false));
		}
	}

	public enum XlConnectionType
	{
		xlConnectionTypeOLEDB = 1,
		xlConnectionTypeODBC = 2,
		xlConnectionTypeTEXT = 4,
		xlConnectionTypeWEB = 5
	}

	public enum XlQueryType
	{
		xlODBCQuery = 1,
		xlWebQuery = 4,
		xlOLEDBQuery = 5,
		xlTextImport = 6
	}

	public enum XlSaveAsAccessMode
	{
		xlNoChange = 1
	}
}

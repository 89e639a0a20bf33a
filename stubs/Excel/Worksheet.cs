// Stand-in for Excel's worksheets, query tables and pivot tables (see Application.cs), read from
// the sheet parts and the parts they relate to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Excel
{
	public class Worksheet
	{
		readonly List<QueryTable> _queryTables;
		readonly PivotTables _pivotTables;

		internal Worksheet(Workbook workbook, string name, string part)
		{
			Name = name;
			_queryTables = workbook.Related(part, "queryTable")
				.Select(related => new QueryTable(workbook, workbook.Part(related.Value).Root))
				.ToList();
			_pivotTables = new PivotTables(workbook.Related(part, "pivotTable")
				.Select(related => new PivotTable(workbook, related.Value))
				.ToList());
		}

		public string Name { get; private set; }

		public IEnumerable QueryTables { get { return _queryTables; } }

		public object PivotTables()
		{
			return _pivotTables;
		}
	}

	public class QueryTable
	{
		readonly XElement _queryTable;
		readonly WorkbookConnection _connection;

		internal QueryTable(Workbook workbook, XElement queryTable)
		{
			_queryTable = queryTable;
			_connection = workbook.Connection((string)queryTable.Attribute("connectionId"));
		}

		public string Name { get { return (string)_queryTable.Attribute("name"); } }

		public bool EnableRefresh { get { return !((bool?)_queryTable.Attribute("disableRefresh") ?? false); } }

		/// <summary>
		/// Follows the type of the query table's connection.
		/// </summary>
		public XlQueryType QueryType { get { return (XlQueryType)Connection.FileType; } }

		public bool Refreshing { get { return false; } }

		/// <summary>
		/// BackgroundQuery is ignored and the refresh always ends before this returns; in Excel,
		/// true lets the query go on in the background.
		/// </summary>
		public bool Refresh(object BackgroundQuery)
		{
			Connection.Refresh();
			return true;
		}

		WorkbookConnection Connection
		{
			get
			{
				if (_connection == null)
					throw new COMException("Query table '" + Name + "' has no connection");
				return _connection;
			}
		}
	}

	public class PivotTables : IEnumerable
	{
		readonly List<PivotTable> _pivotTables;

		internal PivotTables(List<PivotTable> pivotTables)
		{
			_pivotTables = pivotTables;
		}

		public IEnumerator GetEnumerator()
		{
			return _pivotTables.GetEnumerator();
		}
	}

	public class PivotTable
	{
		readonly XElement _pivotTable;
		readonly PivotCache _cache;

		internal PivotTable(Workbook workbook, string part)
		{
			_pivotTable = workbook.Part(part).Root;
			_cache = new PivotCache(workbook.Part(workbook.Related(part, "pivotCacheDefinition").Single().Value).Root);
		}

		public string Name { get { return (string)_pivotTable.Attribute("name"); } }

		/// <summary>
		/// Kept, but nothing here reads it; in Excel, setting it to true defers the pivot table's
		/// recalculation until it is set back to false.
		/// </summary>
		public bool ManualUpdate { get; set; }

		public DateTime RefreshDate { get { return _cache.RefreshDate; } }

		public bool RefreshTable()
		{
			_cache.Refresh();
			return true;
		}

		/// <summary>
		/// Redraws the table; the stand-in keeps no layout to redraw.
		/// </summary>
		public void Update()
		{
		}
	}

	public class PivotCache
	{
		readonly XElement _definition;

		internal PivotCache(XElement definition)
		{
			_definition = definition;
		}

		/// <summary>
		/// The definition's refreshedDate, an OLE Automation date.
		/// </summary>
		public DateTime RefreshDate { get { return DateTime.FromOADate((double?)_definition.Attribute("refreshedDate") ?? 0); } }

		public void Refresh()
		{
			_definition.SetAttributeValue("refreshedDate", DateTime.Now.ToOADate());
		}

		/// <summary>
		/// Restarts the periodic refresh; the stand-in runs none.
		/// </summary>
		public void ResetTimer()
		{
		}
	}
}

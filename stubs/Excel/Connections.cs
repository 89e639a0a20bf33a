// Stand-in for Excel's workbook connections (see Application.cs), read from xl/connections.xml.
// No outside data source is reached: a refresh succeeds when the connection names its source.
// The embedded data model, under a connection named "ThisWorkbookDataModel" or "PowerPivot Data",
// answers through ADO the session queries and the XMLA ProcessFull of its own database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Excel
{
	public class WorkbookConnection
	{
		readonly XElement _connection;

		internal WorkbookConnection(XElement connection)
		{
			_connection = connection;
			OLEDBConnection = new OLEDBConnection(this);
			ODBCConnection = new ODBCConnection(this);
			if (Name == "ThisWorkbookDataModel" || Name == "PowerPivot Data")
				Model = new DataModel(Setting("Initial Catalog") ?? Name);
		}

		public string Name { get { return (string)_connection.Attribute("name"); } }

		public XlConnectionType Type
		{
			get
			{
				switch (FileType)
				{
					case 1: return XlConnectionType.xlConnectionTypeODBC;
					case 4: return XlConnectionType.xlConnectionTypeWEB;
					case 5: return XlConnectionType.xlConnectionTypeOLEDB;
					case 6: return XlConnectionType.xlConnectionTypeTEXT;
					// Only the stored types 1, 4, 5 and 6 map to a connection type here, and any
					// other throws, while Excel also reports data feed, model, worksheet and
					// no-source connections.
					default: throw new COMException("Unknown connection type " + FileType);
				}
			}
		}

		public OLEDBConnection OLEDBConnection { get; private set; }

		public ODBCConnection ODBCConnection { get; private set; }

		internal string Id { get { return (string)_connection.Attribute("id"); } }

		/// <summary>
		/// The type as the file stores it: 1 ODBC, 4 web, 5 OLE DB, 6 text.
		/// </summary>
		internal int FileType { get { return (int)_connection.Attribute("type"); } }

		internal DataModel Model { get; private set; }

		internal void Refresh()
		{
			var source = _connection.Elements().Select(settings => (string)settings.Attribute("connection") ?? (string)settings.Attribute("url") ?? (string)settings.Attribute("sourceFile")).FirstOrDefault(s => s != null);
			if (string.IsNullOrEmpty(source))
				throw new COMException("Connection '" + Name + "' has no data source");
		}

		internal string Setting(string key)
		{
			var connectionString = (string)_connection.Elements(Workbook.Main + "dbPr").Attributes("connection").FirstOrDefault() ?? string.Empty;
			return (from setting in connectionString.Split(';')
					let pair = setting.Split(new[] { '=' }, 2)
					where pair.Length == 2 && pair[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)
					select pair[1].Trim()).FirstOrDefault();
		}
	}

	/// <summary>
	/// What OLE DB and ODBC connections share.
	/// </summary>
	public abstract class DataConnection
	{
		internal DataConnection(WorkbookConnection connection)
		{
			Connection = connection;
			EnableRefresh = true;
		}

		public bool EnableRefresh { get; set; }

		/// <summary>
		/// Always false here, since Refresh finishes before it returns; in Excel this is true while
		/// a background refresh of the connection is still running.
		/// </summary>
		public bool Refreshing { get { return false; } }

		public void Refresh()
		{
			Connection.Refresh();
		}

		internal WorkbookConnection Connection { get; private set; }
	}

	public class OLEDBConnection : DataConnection
	{
		internal OLEDBConnection(WorkbookConnection connection) : base(connection)
		{
		}

		/// <summary>
		/// On the data model, opens a session; only the workbook's own model ($Embedded$) can be
		/// reached.
		/// </summary>
		public void Reconnect()
		{
			Connection.Refresh();
			if (Connection.Model == null)
				return;
			var dataSource = Connection.Setting("Data Source");
			if (dataSource != "$Embedded$")
				throw new COMException("Cannot reach the data model at '" + dataSource + "'");
			Connection.Model.OpenSession();
		}

		public object ADOConnection
		{
			get
			{
				if (Connection.Model == null)
					throw new COMException("Connection '" + Connection.Name + "' has no ADO connection");
				return Connection.Model.Connect();
			}
		}
	}

	public class ODBCConnection : DataConnection
	{
		internal ODBCConnection(WorkbookConnection connection) : base(connection)
		{
		}
	}

	class DataModel
	{
		static readonly XNamespace Engine = "http://schemas.microsoft.com/analysisservices/2003/engine";
		static int _lastSpid;

		readonly string _databaseId;
		readonly List<int> _sessions = new List<int>();

		internal DataModel(string databaseId)
		{
			_databaseId = databaseId;
		}

		internal void OpenSession()
		{
			_sessions.Add(Interlocked.Increment(ref _lastSpid));
		}

		internal ADODB.Connection Connect()
		{
			if (_sessions.Count == 0)
				throw new COMException("The data model is not connected");
			var connection = new ADODB.Connection();
			connection.Open(Execute);
			return connection;
		}

		IEnumerable<object[]> Execute(string command)
		{
			if (Regex.IsMatch(command, @"^\s*select\s+session_spid\s+from\s+\$system\.discover_sessions\s*$", RegexOptions.IgnoreCase))
				return _sessions.Select(spid => new object[] { spid });

			var activity = Regex.Match(command, @"^\s*select\s+distinct\s+object_id\s+from\s+\$system\.discover_object_activity\s+where\s+object_parent_path\s*=\s*'Global\.Sessions\.SPID_(\d+)'\s*$", RegexOptions.IgnoreCase);
			if (activity.Success)
				return _sessions.Where(spid => spid.ToString() == activity.Groups[1].Value)
					.Select(spid => new object[] { string.Format("Permissions.SPID_{0}.Databases.{1}", spid, _databaseId) });

			if (command.TrimStart().StartsWith("<Batch"))
			{
				var processes = XElement.Parse(command).Descendants(Engine + "Process").ToList();
				if (processes.Count == 0)
					throw new COMException("The batch holds no Process command");
				foreach (var process in processes)
				{
					var databaseId = (string)process.Descendants(Engine + "DatabaseID").FirstOrDefault();
					if (databaseId != _databaseId)
						throw new COMException("The database '" + databaseId + "' does not exist in the data model");
					if ((string)process.Element(Engine + "Type") != "ProcessFull")
						throw new COMException("Only ProcessFull is supported");
				}
				return Enumerable.Empty<object[]>();
			}

			throw new COMException("Query not supported by the data model: " + command);
		}
	}
}

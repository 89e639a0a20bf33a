// Stand-in for ADO (the ADODB interop assembly), which is not on these machines: a Connection
// runs each command on the provider that opened it and hands back its rows as a Recordset.
// Only the members the suite calls, and Open for the provider that serves the connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ADODB
{
	/// <summary>
	/// A COM object, as ADO's connection is; its state lives in a table, since a COM object holds
	/// no managed fields.
	/// </summary>
	public class Connection : ComServer.ComServer
	{
		class State
		{
			public int CommandTimeout = 30;
			public Func<string, IEnumerable<object[]>> Provider;
		}

		static readonly ConditionalWeakTable<Connection, State> States = new ConditionalWeakTable<Connection, State>();

		State This { get { return States.GetOrCreateValue(this); } }

		public int CommandTimeout
		{
			get { return This.CommandTimeout; }
			set { This.CommandTimeout = value; }
		}

		/// <summary>
		/// Opens the connection on a provider that answers a command with its rows.
		/// </summary>
		public void Open(Func<string, IEnumerable<object[]>> provider)
		{
			This.Provider = provider;
		}

		public Recordset Execute(string CommandText, out object RecordsAffected, int Options = -1)
		{
			if (This.Provider == null)
				throw new InvalidOperationException("The connection is not open");
			var rows = This.Provider(CommandText).ToList();
			RecordsAffected = rows.Count;
			return new Recordset(rows);
		}
	}

	public class Recordset
	{
		readonly List<object[]> _rows;
		int _position;

		internal Recordset(List<object[]> rows)
		{
			_rows = rows;
		}

		public bool EOF { get { return _position >= _rows.Count; } }

		public Fields Fields
		{
			get
			{
				if (EOF) throw new InvalidOperationException("Either BOF or EOF is True");
				return new Fields(_rows[_position]);
			}
		}

		public void MoveNext()
		{
			if (EOF) throw new InvalidOperationException("Either BOF or EOF is True");
			_position++;
		}

		public void Close()
		{
			_rows.Clear();
		}
	}

	public class Fields
	{
		readonly object[] _values;

		internal Fields(object[] values)
		{
			_values = values;
		}

		public Field this[object Index] { get { return new Field(_values[Convert.ToInt32(Index)]); } }
	}

	public class Field
	{
		internal Field(object value)
		{
			Value = value;
		}

		public object Value { get; private set; }
	}
}

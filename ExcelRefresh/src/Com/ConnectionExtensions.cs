using System;
using System.Collections.Generic;
using ADODB;

namespace ExcelRefresh.Com
{
	public static class ConnectionExtensions
	{
		/// <summary>
		/// Executes the query and yields one result a row; the recordset is closed when the rows
		/// end or the caller stops.
		/// </summary>
		public static IEnumerable<T> RunQuery<T>(this Connection connection, string query, Func<Fields, T> selector)
		{
			object recordsAffected;
			var recordset = connection.Execute(query, out recordsAffected, -1);
			try
			{
				while (!recordset.EOF)
				{
					yield return selector(recordset.Fields);
					recordset.MoveNext();
				}
			}
			finally
			{
				recordset.Close();
			}
		}
	}
}

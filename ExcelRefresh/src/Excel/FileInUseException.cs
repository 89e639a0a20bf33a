/*
 * Exception that adds nothing to Exception beyond passing on its message.
 */
using System;

namespace ExcelRefresh.Excel
{
	public class FileInUseException : Exception
	{
		public FileInUseException(string message) : base(message)
		{
		}
	}
}

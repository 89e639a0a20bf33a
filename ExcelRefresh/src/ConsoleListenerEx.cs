/*
 * Sends trace output to the console, putting the category or "Error" in front of the message.
 */
using System;
using System.Diagnostics;

namespace ExcelRefresh
{
	public class ConsoleListenerEx : TraceListener
	{
		public ConsoleListenerEx() { }
		public ConsoleListenerEx(string logType) { }

		public override void Write(string message) {
			// Drops the header that trace events with id 0 write before their message, so only the
			// message text is shown.
			if (message.EndsWith(": 0 : ")) return;
			Console.Write(message);
		}

		public override void WriteLine(string message)
		{
			Console.WriteLine(message);
		}

		public override void WriteLine(string message, string category)
		{
			Console.WriteLine("{0} : {1}", category, message);
		}

		public override void Fail(string message)
		{
			Console.WriteLine("Error : {0}", message);
		}

		public override void Fail(string message, string detailMessage)
		{
			Console.WriteLine("Error : {0}{1}{2}", message, Environment.NewLine, detailMessage);
		}
	}
}

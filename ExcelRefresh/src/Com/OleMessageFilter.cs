using System;
using System.Runtime.InteropServices;

namespace ExcelRefresh.Com
{
	public class OleMessageFilter : IOleMessageFilter, IDisposable
	{
		[DllImport("Ole32.dll")]
		private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

		private readonly IOleMessageFilter _oldFilter;

		public OleMessageFilter()
		{
			// Registration is per thread; the previous filter is kept so Dispose can put it back.
			CoRegisterMessageFilter(this, out _oldFilter);
		}

		public void Dispose()
		{
			IOleMessageFilter dummy;
			CoRegisterMessageFilter(_oldFilter, out dummy);
		}

		/// <summary>
		/// Returning 0 accepts every incoming call.
		/// </summary>
		int IOleMessageFilter.HandleInComingCall(
			int dwCallType, 
			IntPtr hTaskCaller, 
			int dwTickCount, 
			IntPtr lpInterfaceInfo)
		{
			// This message filter IS re-entrant.
			return 0;
		}

		int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
		{
			const int SERVERCALL_RETRYLATER = 2;
			if (dwRejectType == SERVERCALL_RETRYLATER)
			{
				// Retry the thread call.
				const int magicRetryValue = 99;
				// Values from 0 to 99 retry the call at once; -1 cancels it.
				return magicRetryValue;
			}

			// Too busy - cancel call
			return -1;
		}

		int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
		{
			// Continue waiting. Possibilities are: let dialog box go 'away' or do a fake SendMessage
			const int PENDINGMSG_WAITDEFPROCESS = 2;
			// Keeps blocking on the outgoing call while pending messages get default handling.
			return PENDINGMSG_WAITDEFPROCESS;
		}
	}
}

/*
 * Error data from an instance or from the chain: the binder involved, a numeric code and a
 * message.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class TriggerErrorEventArgs : EventArgs
	{
		public IBinder Binder
		{
			get;
			set;
		}

		public int ErrorCode
		{
			get;
			set;
		}

		public string ErrorMessage
		{
			get;
			set;
		}
	}
}

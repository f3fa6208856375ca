/*
 * Log data from an instance: its binder, message and level.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class TriggerLoggingEventArgs : EventArgs
	{
		public IBinder Binder
		{
			get;
			set;
		}

		public string Message
		{
			get;
			set;
		}

		public LogLevel LogLevel
		{
			get;
			set;
		}
	}
}

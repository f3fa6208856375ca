/*
 * Polling data for one instance: Polled starts at DateTimeOffset.MinValue and PreviouslyPolled at
 * null, so IsFirstPoll is true until a previous poll time is set inside the assembly.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class InstancePollingEventArgs : EventArgs
	{
		public InstancePollingEventArgs()
		{
			this.Handled = false;
			this.Polled = DateTimeOffset.MinValue;
			this.PreviouslyPolled = null;
		}

		public DateTimeOffset Polled
		{
			get;
			internal set;
		}

		public DateTimeOffset? PreviouslyPolled
		{
			get;
			internal set;
		}

		public bool IsFirstPoll
		{
			get { return !PreviouslyPolled.HasValue; }
		}

		public bool Handled
		{
			get;
			set;
		}
	}
}

/*
 * Poll data for one instance: the binder and DateTime poll times are set inside the assembly, and
 * IsFirstPoll is true while PreviousPollTime is null.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class PollEventArgs : EventArgs
	{
		public PollEventArgs()
		{
			this.Handled = false;
			this.Binder = null;
			this.PollTime = DateTime.MinValue;
			this.PreviousPollTime = null;
		}
		
		public bool Handled
		{
			get;
			set;
		}

		public IBinder Binder
		{
			get;
			internal set;
		}

		public DateTime PollTime
		{
			get;
			internal set;
		}

		public DateTime? PreviousPollTime
		{
			get;
			internal set;
		}

		public bool IsFirstPoll
		{
			get { return !PreviousPollTime.HasValue; }
		}
	}
}

/*
 * Firing data for one trigger event. The fire time defaults to the current local time with its
 * offset. Details is the chain's own copy of the given parameters, so later changes to the
 * caller's dictionary do not show up, and a null argument leaves it empty.
 */
using System;
using System.Collections.Generic;

namespace AutoMate.Triggers.Runtime
{
	public class TriggerFiredEventArgs : EventArgs
	{
		public TriggerFiredEventArgs() : this(System.DateTimeOffset.Now, null)
		{ }

		public TriggerFiredEventArgs(DateTimeOffset triggered) : this(triggered, null)
		{ }

		public TriggerFiredEventArgs(FiringParameters details) : this(System.DateTimeOffset.Now, details)
		{ }

		public TriggerFiredEventArgs(DateTimeOffset triggered, FiringParameters details)
		{
			this.Fired = triggered;
			this.Details = new FiringParameters();

			if (details != null)
			{
				foreach(KeyValuePair<string, object> pair in details)
					this.Details.Add(pair.Key, pair.Value);
			}
		}

		public FiringParameters Details
		{
			get;
			private set;
		}

		public DateTimeOffset Fired
		{
			get;
			private set;
		}

		public IBinder Binder
		{
			get;
			set;
		}
	}
}

/*
 * Update data from an instance, carrying only its binder.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class TriggerUpdateEventArgs : EventArgs
	{
		public IBinder Binder
		{
			get;
			set;
		}
	}
}

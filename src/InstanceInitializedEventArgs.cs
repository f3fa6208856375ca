/*
 * Initialization data for one instance: Binder and IsInImmediateMode are set only inside the
 * assembly, and handlers may set Handled.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class InstanceInitializedEventArgs : EventArgs
	{
		public InstanceInitializedEventArgs()
		{
			this.Handled = false;
			this.Binder = null;
			this.IsInImmediateMode = false;
		}

		public IBinder Binder
		{
			get;
			internal set;
		}

		public bool IsInImmediateMode
		{
			get;
			internal set;
		}

		public bool Handled
		{
			get;
			set;
		}
	}
}

/*
 * Event data for the chain's Initialize call, which only subclass handlers receive.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class InstanceListInitializedEventArgs : System.EventArgs
	{
		public InstanceListInitializedEventArgs()
		{
			this.Handled = false;
		}

		public bool Handled
		{
			get;
			set;
		}
	}
}

/*
 * Event data raised once the chain has switched its instances back on; Handled starts false.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class InstanceListEnabledEventArgs : System.EventArgs
	{
		public InstanceListEnabledEventArgs()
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

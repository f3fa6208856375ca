/*
 * Event data for one instance being enabled; Handled starts false.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class InstanceEnabledEventArgs : EventArgs
	{
		public InstanceEnabledEventArgs()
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

/*
 * Event data for one instance being disabled; Handled starts false.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class InstanceDisabledEventArgs : EventArgs
	{
		public InstanceDisabledEventArgs()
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

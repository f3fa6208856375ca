/*
 * Event data raised once the chain has switched its instances off; Handled starts false.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class InstanceListDisabledEventArgs : EventArgs
	{
		public InstanceListDisabledEventArgs()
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

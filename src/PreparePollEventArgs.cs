/*
 * Raised before each timed poll; setting Cancel makes the chain skip polling its instances for
 * that tick only.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class PreparePollEventArgs : EventArgs
	{
		public PreparePollEventArgs()
		{
			this.Cancel = false;
			this.Handled = false;
		}
		
		public bool Cancel
		{
			get;
			set;
		}

		public bool Handled
		{
			get;
			set;
		}
	}
}

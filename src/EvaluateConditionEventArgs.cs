/*
 * Carries one condition evaluation: a handler reads Binder, may fill Parameters, sets Status
 * (which starts Undefined) and may mark the event Handled.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class EvaluateConditionEventArgs : EventArgs
	{
		public EvaluateConditionEventArgs()
		{
			this.Handled = false;
			this.Binder = null;
			this.Parameters = new EvaluationParameters();
			this.Status = EvaluationResult.Undefined;
		}

		public IBinder Binder
		{
			get;
			internal set;
		}
		
		public EvaluationParameters Parameters
		{
			get;
			set;
		}

		public EvaluationResult Status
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

/*
 * A string-keyed bag of values that a successful evaluation reports back.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AutoMate.Triggers.Runtime
{
	[ComVisible(false)]
	public class EvaluationParameters : Dictionary<string, object>
	{
		public EvaluationParameters()
		{
		}
	}
}

/*
 * A string-keyed bag of details for one firing, copied into its results.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AutoMate.Triggers.Runtime
{
	[ComVisible(false)]
	public class FiringParameters : Dictionary<string, object>
	{
		public FiringParameters()
		{
		}
	}
}

/*
 * Thrown during evaluation to make the chain's Evaluate return Undefined without reporting an
 * error.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class ResultUndefinedException : Exception
	{
		public ResultUndefinedException() : base() { }
	}
}

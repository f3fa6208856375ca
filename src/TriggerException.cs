/*
 * An exception whose Code the chain forwards as the error event's code; it is 5001 when only a
 * message is given.
 */
using System;

namespace AutoMate.Triggers.Runtime
{
	public class TriggerException : Exception
	{
		public const int GenericErrorCode = 5001;

		public TriggerException(int code, string message) : base(message)
		{
			Code = code;
		}

		public TriggerException(string message) : this(code: TriggerException.GenericErrorCode, message: message)
		{
		}

		public virtual int Code
		{
			get;
			private set;
		}
	}
}

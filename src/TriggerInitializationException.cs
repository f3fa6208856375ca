/*
 * An initialization failure with code 5000, its message placed into a resource format string, as
 * Add and Evaluate also do for other exceptions.
 */
using AutoMate.Resources.Triggers;

namespace AutoMate.Triggers.Runtime
{
	public class TriggerInitializationException : TriggerException
	{
		public const int InitializationErrorCode = 5000;

		public TriggerInitializationException(string message) : base(code: TriggerInitializationException.InitializationErrorCode, message: string.Format(R.ErrorTriggerInitialization_f, message))
		{
		}
	}
}

namespace AutoMate.Resources.Triggers
{
	/// <summary>
	/// Messages the runtime reports to the host; those ending in _f take one {0}.
	/// </summary>
	public static class R
	{
		public const string ErrorTriggerInitialization_f = "The trigger could not be initialized: {0}";
		public const string ErrorCannotFireInImmediateMode = "A trigger that is being evaluated cannot fire.";
		public const string ErrorInvalidTriggerLicense = "The trigger is not licensed.";
		public const string ErrorMissingTriggerId = "The trigger has no id.";
		public const string ErrorDuplicateTriggerId = "A trigger with the same id already exists.";
		public const string ErrorTriggerConditionEval_f = "The trigger's condition could not be evaluated: {0}";
	}
}

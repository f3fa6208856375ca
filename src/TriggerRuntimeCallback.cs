using AutoMate.Triggers;

namespace AutoMate.Triggers.Runtime
{
	/// <summary>
	/// Base callback for hosts that only need some notifications; every member is a no-op or
	/// returns an empty or zero default.
	/// </summary>
	public abstract class TriggerRuntimeCallback : ITriggerRuntimeCallback
	{
		public string GetTaskNameByTaskID(string taskID)
		{
			// Callers get an empty string, never null, when no task name is known.
			return string.Empty;
		}

		public void TriggerErrorEvent(string aml, int errorCode, string message)
		{
            // Do nothing, implementation optional
		}

		public void TriggerInstanceFiredEvent(string triggerID, string InstanceID, ITriggerResults results)
		{
            // Do nothing, implementation optional
		}

		public void TriggerFiredEvent(string aml, ITriggerResults results)
		{
            // Do nothing, implementation optional
		}

		public void TriggerUpdateEvent(string aml)
		{
            // Do nothing, implementation optional
		}

		public void WriteToLogEvent(string aml, string message, LogLevel logLevel)
		{
            // Do nothing, implementation optional
		}

		public bool IsRunningAsService()
		{
			return false;
		}

		public int GetSNMPTrapPort()
		{
			return 0;
		}

		public string GetDefaultUserName()
		{
			return "";
		}

		public string GetDefaultPassword()
		{
			return "";
		}

		public string GetDefaultDomain()
		{
			return "";
		}
	}
}

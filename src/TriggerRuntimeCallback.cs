/*
 * Base callback whose handlers do nothing and whose queries return fixed defaults, so a host
 * subclass overrides only what it needs. The chain's error, firing, update and log paths call the
 * four event methods.
 */
using AutoMate.Triggers;

namespace AutoMate.Triggers.Runtime
{
	public abstract class TriggerRuntimeCallback : ITriggerRuntimeCallback
	{
		/// <summary>
		/// By default every task id maps to an empty name.
		/// </summary>
		public virtual string GetTaskNameByTaskID(string taskID)
		{
			return string.Empty;
		}

		public virtual void TriggerErrorEvent(string aml, int errorCode, string message)
		{
            // Do nothing, implementation optional
		}

		public virtual void TriggerInstanceFiredEvent(string triggerID, string InstanceID, ITriggerResults results)
		{
            // Do nothing, implementation optional
		}

		public virtual void TriggerFiredEvent(string aml, ITriggerResults results)
		{
            // Do nothing, implementation optional
		}

		public virtual void TriggerUpdateEvent(string aml)
		{
            // Do nothing, implementation optional
		}

		public virtual void WriteToLogEvent(string aml, string message, LogLevel logLevel)
		{
            // Do nothing, implementation optional
		}

		public virtual bool IsRunningAsService()
		{
			return false;
		}

		/// <summary>
		/// Zero by default; a host overrides this to supply a port.
		/// </summary>
		public virtual int GetSNMPTrapPort()
		{
			return 0;
		}

		/// <summary>
		/// The default user name, password and domain are all empty strings until a host overrides
		/// them.
		/// </summary>
		public virtual string GetDefaultUserName()
		{
			return "";
		}

		public virtual string GetDefaultPassword()
		{
			return "";
		}

		public virtual string GetDefaultDomain()
		{
			return "";
		}
	}
}

using System;

namespace AutoMate.Triggers.Runtime
{
	/// <summary>
	/// Indicates which <see cref="Trigger">Trigger</see> subclass the decorated <see cref="IInstanceChain">IInstanceChain</see> is paired with, along with its polling interval and host process requirements.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class TriggerRuntimeAttribute : Attribute
	{
		/// <summary>
		/// PollIntervalMs starts at 0, which means no polling.
		/// </summary>
		public TriggerRuntimeAttribute(Type executes)
		{
			this.PollIntervalMs = 0;
			this.Executes = executes;
		}

		public Type Executes
		{
			get;
			set;
		}

		/// <summary>
		/// Must be set for the chain to create instances; without it the chain stays unconfigured.
		/// </summary>
		public Type RuntimeInstance
		{
			get;
			set;
		}

		/// <summary>
		/// Allows a trigger to define how often the chain is polled. Setting this equal to -1 will disable polling.
		/// </summary>
		public int PollIntervalMs
		{
			get;
			set;
		}

		/// <summary>
		/// Host process requirement for this runtime.
		/// </summary>
		public HostProcess Host
		{
			get;
			set;
		}
	}
}

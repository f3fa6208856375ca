using System;

namespace AutoMate.Triggers
{
	/// <summary>
	/// The definition of one trigger type. Subclasses carry TriggerAttribute and need a public
	/// parameterless constructor, since they are created with Activator.
	/// </summary>
	public abstract class Trigger
	{
		public abstract string Title { get; }
		public abstract string SupportedAmlId { get; }
		public abstract int SupportedConstructId { get; }

		/// <summary>
		/// The IBinder type for this trigger; it needs a public parameterless constructor.
		/// </summary>
		public abstract Type BinderType { get; }

		public abstract string GetDetails(IBinder binder);
	}
}

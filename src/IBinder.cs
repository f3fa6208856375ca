using AutoMate.Constructs.v11;

namespace AutoMate.Triggers
{
	/// <summary>
	/// One trigger's settings at run time, implemented by trigger authors for each trigger type.
	/// Load fills the binder from markup or a construct; Save writes it back into one.
	/// </summary>
	public interface IBinder
	{
		string InstanceId { get; }
		bool IsEnabled { get; }
		bool IgnoreExistingCondition { get; }
		bool IsMultiFiringEnabled { get; }
		int MultiFireValue { get; }

		void Load(AmlTagline tagline);
		void Load(TriggerConstruct construct);
		void Save(AmlTagline tagline);
		void Save(TriggerConstruct construct);
	}
}

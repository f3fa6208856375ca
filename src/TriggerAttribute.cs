using System;

namespace AutoMate.Triggers
{
	/// <summary>
	/// Names a <see cref="Trigger">Trigger</see> subclass; Id becomes its chain's Name. A trigger
	/// with a LicenseId runs only while the host has activated that id.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class TriggerAttribute : Attribute
	{
		public TriggerAttribute(string id)
		{
			this.Id = id;
		}

		public string Id
		{
			get;
			set;
		}

		public string LicenseId
		{
			get;
			set;
		}
	}
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using AutoMate.Constructs.v11;

namespace AutoMate.Triggers
{
	/// <summary>
	/// Keeps one definition object per trigger type and converts between markup, constructs and
	/// binders. Trigger licences stay inactive until the host activates their ids.
	/// </summary>
	public abstract class TriggerLibrary
	{
		private Dictionary<Type, Trigger> _Definitions;
		private List<string> _ActiveLicenseIds;

		protected TriggerLibrary()
		{
			_Definitions = new Dictionary<Type, Trigger>();
			_ActiveLicenseIds = new List<string>();
			BinderMap = new Dictionary<Type, Trigger>();
			Suite = HostSuite.Standard;
		}

		public HostSuite Suite
		{
			get;
			set;
		}

		/// <summary>
		/// Binder type to the definition that uses it.
		/// </summary>
		protected Dictionary<Type, Trigger> BinderMap
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns null for a type that is not a Trigger subclass with TriggerAttribute; otherwise
		/// the same definition object on every call.
		/// </summary>
		public Trigger LoadTriggerDefinition(Type type)
		{
			lock (_Definitions)
			{
				Trigger definition;
				if (_Definitions.TryGetValue(type, out definition))
					return definition;

				if (!type.IsSubclassOf(typeof(Trigger)) || type.IsAbstract || !type.IsDefined(typeof(TriggerAttribute), false))
					return null;

				definition = (Trigger)Activator.CreateInstance(type);
				_Definitions.Add(type, definition);
				BinderMap[definition.BinderType] = definition;
				return definition;
			}
		}

		private Trigger FindDefinition(Func<Trigger, bool> match)
		{
			lock (_Definitions)
			{
				return _Definitions.Values.FirstOrDefault(match);
			}
		}

		private static IBinder CreateBinder(Trigger definition)
		{
			return definition != null ? (IBinder)Activator.CreateInstance(definition.BinderType) : null;
		}

		public IBinder CreateAndInitializeBinder(string aml)
		{
			AmlTagline tagline = new AmlTagline();
			tagline.ParseAml(aml);
			return CreateAndInitializeBinder(tagline);
		}

		/// <summary>
		/// Null when the tag names no loaded trigger.
		/// </summary>
		public IBinder CreateAndInitializeBinder(AmlTagline tagline)
		{
			IBinder binder = CreateBinder(FindDefinition(trigger => String.Equals(trigger.SupportedAmlId, tagline.Id, StringComparison.InvariantCultureIgnoreCase)));
			if (binder != null)
				binder.Load(tagline);
			return binder;
		}

		/// <summary>
		/// Null for a null construct or one that names no loaded trigger.
		/// </summary>
		public IBinder CreateAndInitializeBinder(TriggerConstruct construct)
		{
			if (construct == null)
				return null;

			IBinder binder = CreateBinder(FindDefinition(trigger => trigger.SupportedConstructId == construct.ConstructId));
			if (binder != null)
				binder.Load(construct);
			return binder;
		}

		public AmlTagline CreateTagline(Trigger trigger)
		{
			return new AmlTagline(trigger.SupportedAmlId);
		}

		public TriggerConstruct CreateConstruct(Trigger trigger)
		{
			return new TriggerConstruct(trigger.SupportedConstructId);
		}

		/// <summary>
		/// Null for a null binder or one whose type no loaded trigger uses.
		/// </summary>
		public AmlTagline CreateAndInitializeTagline(IBinder binder)
		{
			if (binder == null || !BinderMap.ContainsKey(binder.GetType()))
				return null;

			AmlTagline tagline = CreateTagline(BinderMap[binder.GetType()]);
			binder.Save(tagline);
			return tagline;
		}

		public TriggerConstruct CreateAndInitializeConstruct(IBinder binder)
		{
			if (binder == null || !BinderMap.ContainsKey(binder.GetType()))
				return null;

			TriggerConstruct construct = CreateConstruct(BinderMap[binder.GetType()]);
			binder.Save(construct);
			return construct;
		}

		/// <summary>
		/// The licence ids that the loaded triggers name, once each.
		/// </summary>
		public ArrayList TriggerLicenseIds
		{
			get
			{
				ArrayList ids = new ArrayList();
				lock (_Definitions)
				{
					foreach (Trigger trigger in _Definitions.Values)
					{
						TriggerAttribute attribute = (TriggerAttribute)trigger.GetType().GetCustomAttributes(typeof(TriggerAttribute), false).First();
						if (!String.IsNullOrWhiteSpace(attribute.LicenseId) && !ids.Contains(attribute.LicenseId))
							ids.Add(attribute.LicenseId);
					}
				}
				return ids;
			}
		}

		/// <summary>
		/// Takes the licence ids that the host has licensed, separated by commas, in place of the
		/// earlier ones.
		/// </summary>
		public void SetActiveTriggerLicenseIds(string triggerLicenseIds)
		{
			List<string> ids = (triggerLicenseIds ?? string.Empty).Split(',').Select(id => id.Trim()).Where(id => id.Length > 0).ToList();
			lock (_ActiveLicenseIds)
			{
				_ActiveLicenseIds.Clear();
				_ActiveLicenseIds.AddRange(ids);
			}
		}

		public bool IsTriggerActive(string licenseId)
		{
			lock (_ActiveLicenseIds)
			{
				return _ActiveLicenseIds.Any(id => String.Equals(id, licenseId, StringComparison.InvariantCultureIgnoreCase));
			}
		}
	}
}

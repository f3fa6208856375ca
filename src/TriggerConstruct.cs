using System;
using System.Collections.Generic;

namespace AutoMate.Constructs.v11
{
	/// <summary>
	/// A trigger's settings in object form: the construct id of its trigger type and its named
	/// values, names compared ignoring case.
	/// </summary>
	public class TriggerConstruct
	{
		private Dictionary<string, object> _Values;

		public TriggerConstruct(int constructId)
		{
			_Values = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
			this.ConstructId = constructId;
		}

		public int ConstructId
		{
			get;
			set;
		}

		/// <summary>
		/// A value that was never set reads as null.
		/// </summary>
		public object this[string name]
		{
			get
			{
				object value;
				return _Values.TryGetValue(name, out value) ? value : null;
			}
			set { _Values[name] = value; }
		}
	}
}

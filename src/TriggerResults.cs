/*
 * Holds firing results as two parallel lists of keys and values, with keys unique ignoring case,
 * so the first value added for a key wins. The constructor seeds standard entries from the tagline
 * and the fire time before callers add their own details.
 */
using System;
using System.Collections;

namespace AutoMate.Triggers.Runtime
{
	public class TriggerResults : ITriggerResults
	{
		/// <summary>
		/// _Keys[i] pairs with _Values[i]; only Add appends, so both lists always have the same
		/// length.
		/// </summary>
		private ArrayList _Keys;
		private ArrayList _Values;

		public TriggerResults(DateTimeOffset triggered, AmlTagline tagline)
		{
			_Keys = new ArrayList();
			_Values = new ArrayList();

			string aml = tagline.GetMarkup();
			Add(key: "AML", value: aml);
			Add(key: "TRIGGERTAG", value: aml);

			// In custom formats, "/" and ":" stand for the current culture's separators, and HH
			// gives hours in 24-hour form.
			string str = triggered.ToString("MM/dd/yyyy HH:mm:ss");
			Add(key: "DATETIMETRIGGERING", value: str);
			Add(key: "TRIGGEREDDATETIME", value: str);

			Add(key: "TRIGGER", value: tagline.Id.ToUpper());
		}

		/// <summary>
		/// Returns copies, so callers cannot change the stored lists through them.
		/// </summary>
		public ArrayList GetAllKeys()
		{
			return (ArrayList)_Keys.Clone();
		}

		public ArrayList GetAllValues()
		{
			return (ArrayList)_Values.Clone();
		}

		/// <summary>
		/// False for a null key or one already present ignoring case; for example, adding "aml"
		/// after the constructor is refused.
		/// </summary>
		public bool Add(string key, object value)
		{
			if (key == null)
				return false;

			if(GetIndexOfKey(key) >= 0)
				return false;

			_Keys.Add(key);
			_Values.Add(value);
			return true;
		}

		private int GetIndexOfKey(string key)
		{
			for (int i = 0, cnt = _Keys.Count; i < cnt; i++)
				if (String.Equals((string)_Keys[i], key, StringComparison.InvariantCultureIgnoreCase))
					return i;
			return -1;
		}

		/// <summary>
		/// Returns null both for a missing key and for a stored null.
		/// </summary>
		public object GetValue(string key)
		{
			int index = GetIndexOfKey(key);
			if (index < 0)
				return null;

			return _Values[index];
		}

		/// <summary>
		/// Formats each entry as the upper-cased key, an equals sign and the value text: key
		/// "count" with value 3 gives "COUNT=3", and a null value gives "COUNT=".
		/// </summary>
		public ArrayList GetKeyValuePairs()
		{
			ArrayList results = new ArrayList();

			for (int i = 0, cnt = _Keys.Count; i < cnt; i++)
			{
				string key = (string)_Keys[i];
				string value = _Values[i] != null ? _Values[i].ToString() : string.Empty;

				results.Add(string.Format("{0}={1}", key.ToUpper(), value));
			}

			return results;
		}
	}
}

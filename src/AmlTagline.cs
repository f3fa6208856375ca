using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AutoMate.Triggers
{
	/// <summary>
	/// One AML tag such as &lt;FILETRIGGER ID="t1" FOLDER="in" /&gt;: Id is the tag's name and
	/// the attributes are the trigger's settings, kept in order and looked up ignoring case.
	/// </summary>
	public class AmlTagline
	{
		private List<KeyValuePair<string, string>> _Values;

		public AmlTagline() : this(null)
		{
		}

		public AmlTagline(string id)
		{
			_Values = new List<KeyValuePair<string, string>>();
			this.Id = id;
		}

		public string Id
		{
			get;
			set;
		}

		/// <summary>
		/// A value that was never set reads as null; setting null removes it.
		/// </summary>
		public string this[string name]
		{
			get
			{
				int index = IndexOf(name);
				return index >= 0 ? _Values[index].Value : null;
			}
			set
			{
				int index = IndexOf(name);
				if (value == null)
				{
					if (index >= 0)
						_Values.RemoveAt(index);
				}
				else if (index >= 0)
					_Values[index] = new KeyValuePair<string, string>(_Values[index].Key, value);
				else
					_Values.Add(new KeyValuePair<string, string>(name, value));
			}
		}

		private int IndexOf(string name)
		{
			return _Values.FindIndex(pair => String.Equals(pair.Key, name, StringComparison.InvariantCultureIgnoreCase));
		}

		/// <summary>
		/// Replaces the id and values with those of the markup; throws when it is not one
		/// well-formed tag.
		/// </summary>
		public void ParseAml(string aml)
		{
			XElement element = XElement.Parse(aml);
			if (element.Nodes().Any())
				throw new FormatException("AML must be a single empty tag: " + aml);

			this.Id = element.Name.LocalName;
			_Values.Clear();
			foreach (XAttribute attribute in element.Attributes())
				this[attribute.Name.LocalName] = attribute.Value;
		}

		public string GetMarkup()
		{
			XElement element = new XElement(this.Id, _Values.Select(pair => new XAttribute(pair.Key, pair.Value)));
			return element.ToString(SaveOptions.DisableFormatting);
		}
	}
}

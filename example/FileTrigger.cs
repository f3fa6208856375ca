/*
 * Watches one folder for new files whose names match a pattern. The library finds the definition
 * by tag FILETRIGGER or by construct id 1001. The chain attribute has the runtime poll every 1000
 * ms in the service host. The instance's Initialized handler must run before Poll or Evaluating,
 * because it sets the binder and pattern those handlers read. Each poll fires once for every
 * matching name that was not in the previous poll's list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using AutoMate.Constructs.v11;
using AutoMate.Triggers;
using AutoMate.Triggers.Runtime;

namespace FileTriggerExample
{
	/// <summary>
	/// A trigger pack as an author writes one: a library, and a trigger that fires for each new
	/// file in FOLDER whose name matches the wildcard PATTERN.
	/// </summary>
	public class FileTriggerLibrary : TriggerRuntimeLibrary
	{
	}

	[Trigger("FileTrigger")]
	public class FileTrigger : Trigger
	{
		public override string Title { get { return "File"; } }
		public override string SupportedAmlId { get { return "FILETRIGGER"; } }
		public override int SupportedConstructId { get { return 1001; } }
		public override Type BinderType { get { return typeof(FileTriggerBinder); } }

		/// <summary>
		/// The cast throws InvalidCastException for any binder that is not a FileTriggerBinder.
		/// </summary>
		public override string GetDetails(IBinder binder)
		{
			FileTriggerBinder file = (FileTriggerBinder)binder;
			return string.Format("Watches the folder {0} for new files matching {1}.", file.Folder, file.Pattern);
		}
	}

	public class FileTriggerBinder : IBinder
	{
		public string InstanceId { get; set; }
		public bool IsEnabled { get; set; }
		public bool IgnoreExistingCondition { get; set; }
		public bool IsMultiFiringEnabled { get; set; }
		public int MultiFireValue { get; set; }
		public string Folder { get; set; }
		public string Pattern { get; set; }

		/// <summary>
		/// Each format goes through one private Load or Save, so both share the same names and
		/// defaults.
		/// </summary>
		public void Load(AmlTagline tagline) { Load(name => tagline[name]); }
		public void Load(TriggerConstruct construct) { Load(name => construct[name]); }
		/// <summary>
		/// Convert.ToString writes true as "True" and 1 as "1". A null value removes the attribute,
		/// because the AmlTagline setter drops nulls.
		/// </summary>
		public void Save(AmlTagline tagline) { Save((name, value) => tagline[name] = value == null ? null : Convert.ToString(value)); }
		public void Save(TriggerConstruct construct) { Save((name, value) => construct[name] = value); }

		private void Load(Func<string, object> value)
		{
			InstanceId = (string)value("ID");
			// Defaults for missing values: ENABLED true, the three others false or 1, PATTERN "*".
			// Convert.ToBoolean parses a markup string such as "False" and passes a stored bool
			// through unchanged.
			IsEnabled = Convert.ToBoolean(value("ENABLED") ?? true);
			IgnoreExistingCondition = Convert.ToBoolean(value("IGNOREEXISTINGCONDITION") ?? false);
			IsMultiFiringEnabled = Convert.ToBoolean(value("MULTIFIRE") ?? false);
			MultiFireValue = Convert.ToInt32(value("MULTIFIREVALUE") ?? 1);
			Folder = (string)value("FOLDER");
			Pattern = (string)value("PATTERN") ?? "*";
		}

		private void Save(Action<string, object> set)
		{
			set("ID", InstanceId);
			set("ENABLED", IsEnabled);
			set("IGNOREEXISTINGCONDITION", IgnoreExistingCondition);
			set("MULTIFIRE", IsMultiFiringEnabled);
			set("MULTIFIREVALUE", MultiFireValue);
			set("FOLDER", Folder);
			set("PATTERN", Pattern);
		}
	}

	[TriggerRuntime(typeof(FileTrigger), RuntimeInstance = typeof(FileTriggerInstance), PollIntervalMs = 1000, Host = HostProcess.Service)]
	public class FileTriggerChain : TriggerInstanceChain
	{
	}

	public class FileTriggerInstance : TriggerInstance
	{
		private FileTriggerBinder _Binder;
		private Regex _Pattern;
		/// <summary>
		/// Starts empty, so the first poll that runs treats every matching file already present as
		/// new.
		/// </summary>
		private HashSet<string> _Previous = new HashSet<string>();

		public FileTriggerInstance()
		{
			Initialized += (sender, args) =>
			{
				_Binder = (FileTriggerBinder)args.Binder;
				_Pattern = GetRegexFromPipedExpressions(_Binder.Pattern);
			};

			Poll += (sender, args) =>
			{
				List<string> current = Matches();
				// Only names missing from the last poll fire. With previous {a.txt} and current
				// {a.txt, b.txt}, only b.txt fires.
				foreach (string name in current.Where(name => !_Previous.Contains(name)))
				{
					LogFormat("New file {0}", name);
					FireTrigger(new FiringParameters() { { "FILE", name } });
				}
				// Replacing the set means a file that was deleted and then recreated fires again
				// on a later poll.
				_Previous = new HashSet<string>(current);
			};

			Evaluating += (sender, args) =>
			{
				// Takes the first match in sorted order and leaves _Previous unchanged.
				string match = Matches().FirstOrDefault();
				args.Status = match != null ? EvaluationResult.Success : EvaluationResult.Failure;
				if (match != null)
					args.Parameters["FILE"] = match;
			};
		}

		private List<string> Matches()
		{
			// Lists top-level files only. Directory.GetFiles throws if Folder does not exist.
			return Directory.GetFiles(_Binder.Folder).Select(Path.GetFileName).Where(name => _Pattern.IsMatch(name)).OrderBy(name => name).ToList();
		}
	}
}

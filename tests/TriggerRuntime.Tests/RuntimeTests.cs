/*
 * Exercises the runtime through one library shared by the "library" collection. Chains and their
 * triggers therefore outlive each test, and every test uses its own trigger ids. Helpers point a
 * chain's Callback at this test's recorder and make unique temporary folders. The file trigger
 * covers real polling and evaluation; the probe and licensed chains cover refusals, firing and
 * licences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using AutoMate.Constructs.v11;
using AutoMate.Resources.Triggers;
using AutoMate.Triggers;
using AutoMate.Triggers.Runtime;
using FileTriggerExample;
using Xunit;

namespace TriggerRuntime.Tests
{
	/// <summary>
	/// xUnit runs tests in one collection one at a time and hands each the same fixture.
	/// </summary>
	[Collection("library")]
	public class RuntimeTests
	{
		private readonly FileTriggerLibrary _Library;
		/// <summary>
		/// xUnit builds a new class instance for each test, so every test starts with an empty
		/// recorder.
		/// </summary>
		private readonly Recorder _Host = new Recorder();

		public RuntimeTests(LibraryFixture fixture)
		{
			_Library = fixture.Library;
		}

		/// <summary>
		/// InstantiateChain returns the same chain object each time, so setting Callback sends all
		/// later reports of that shared chain to this test's recorder.
		/// </summary>
		private TriggerInstanceChain Chain(string amlId)
		{
			TriggerInstanceChain chain = (TriggerInstanceChain)_Library.InstantiateChain(amlId);
			chain.Callback = _Host;
			return chain;
		}

		private ProbeChain Probes(bool enabled)
		{
			ProbeChain chain = (ProbeChain)Chain("probe");
			chain.IsEnabled = enabled;
			return chain;
		}

		private static List<TriggerErrorEventArgs> Refusals(TriggerInstanceChain chain)
		{
			List<TriggerErrorEventArgs> errors = new List<TriggerErrorEventArgs>();
			chain.TriggerError += (sender, args) => errors.Add(args);
			return errors;
		}

		private static string Folder()
		{
			// A GUID name keeps folders from different tests and runs apart.
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			return folder;
		}

		private static string FileAml(string id, string folder, string pattern = "*")
		{
			// The attribute order and the "True"/"False" spelling match what the binder's Save
			// writes. That lets GetAml output compare equal to this string.
			return string.Format("<FILETRIGGER ID=\"{0}\" ENABLED=\"True\" IGNOREEXISTINGCONDITION=\"False\" MULTIFIRE=\"False\" MULTIFIREVALUE=\"1\" FOLDER=\"{1}\" PATTERN=\"{2}\" />", id, folder, pattern);
		}

		[Fact]
		public void Initialize_RegistersEachTriggersChain_FirstLoadedKept()
		{
			// Exactly one chain is named FileTrigger, the id from its TriggerAttribute.
			object fileChain = Assert.Single(_Library.InstantiateChains(false).Cast<TriggerInstanceChain>(), chain => chain.Name == "FileTrigger");

			Assert.IsType<FileTriggerChain>(fileChain);
			Assert.Same(fileChain, _Library.InstantiateChain("FileTrigger"));
			Assert.Null(_Library.InstantiateChain("NOSUCHTRIGGER"));
		}

		[Fact]
		public void InstantiateChains_ChoosesByHost_StartupForEither_ExistingAlways()
		{
			Type[] service = _Library.InstantiateChains(false).Cast<object>().Select(chain => chain.GetType()).ToArray();
			Assert.Contains(typeof(StartupInstanceChain), service);
			Assert.DoesNotContain(typeof(MonitorChain), service);

			// After a call with true, a later call with false also returns the chain created by
			// the true call.
			Assert.Contains(typeof(MonitorChain), _Library.InstantiateChains(true).Cast<object>().Select(chain => chain.GetType()));
			Assert.Contains(typeof(MonitorChain), _Library.InstantiateChains(false).Cast<object>().Select(chain => chain.GetType()));
		}

		[Fact]
		public void CreateInstanceChain_FindsTheChainByBinderType_AndAddsWhenAsked()
		{
			TriggerInstanceChain chain = Chain("FILETRIGGER");
			Assert.Same(chain, _Library.CreateInstanceChain(typeof(FileTriggerBinder)));
			Assert.Null(_Library.CreateInstanceChain(typeof(string)));

			FileTriggerBinder binder = new FileTriggerBinder() { InstanceId = "by-binder", IsEnabled = true, Folder = Folder(), Pattern = "*" };
			// true adds the binder's trigger to the chain that was found.
			Assert.Same(chain, _Library.CreateInstanceChain(binder, true));
			Assert.True(chain.Contains("by-binder"));
		}

		[Fact]
		public void Add_RefusesWithTheRightErrorCodes()
		{
			ProbeChain chain = Probes(false);
			List<TriggerErrorEventArgs> errors = Refusals(chain);

			Assert.False(chain.AddAml("<PROBE PATTERN=\"x\" />"));
			Assert.True(chain.AddAml("<PROBE ID=\"add-dup\" />"));
			Assert.False(chain.AddAml("<PROBE ID=\"add-dup\" />"));
			Assert.False(chain.AddAml("<PROBE ID=\"add-code\" PATTERN=\"init-code\" />"));
			Assert.False(chain.AddAml("<PROBE ID=\"add-crash\" PATTERN=\"init-crash\" />"));
			Assert.False(chain.AddAml("<NOSUCHTRIGGER ID=\"add-none\" />"));

			// Five adds are refused, but four error codes are expected in this order. The last one
			// carries the initialization message filled in with "crashed".
			Assert.Equal(new[] { 5102, 5101, 5150, 5000 }, errors.Select(error => error.ErrorCode));
			Assert.Equal(string.Format(R.ErrorTriggerInitialization_f, "crashed"), errors[3].ErrorMessage);
			// A trigger whose initialization fails is not kept.
			Assert.False(chain.Contains("add-code") || chain.Contains("add-crash"));
		}

		[Fact]
		public void Update_ReplacesAKnownTrigger_FalseForAnUnknownIdOrAFailedReplacement()
		{
			TriggerInstanceChain chain = Chain("FILETRIGGER");
			string folder = Folder(), other = Folder();
			Assert.True(chain.AddAml(FileAml("upd", folder)));

			Assert.True(chain.UpdateAml(FileAml("upd", other)));
			Assert.Equal(FileAml("upd", other), chain.GetAml("upd"));
			TriggerConstruct construct = chain.GetConstruct("upd");
			construct["PATTERN"] = "*.log";
			// A changed construct can update the same trigger as markup can.
			Assert.True(chain.UpdateConstruct(construct));
			Assert.Equal("*.log", chain.GetConstruct("upd")["PATTERN"]);

			// Updates are refused for an unknown id, a tag no chain supports, or markup with no
			// ID.
			Assert.False(chain.UpdateAml(FileAml("upd-unknown", folder)));
			Assert.False(chain.UpdateAml("<NOSUCHTRIGGER ID=\"upd\" />"));
			Assert.False(chain.UpdateAml("<FILETRIGGER FOLDER=\"" + folder + "\" />"));

			ProbeChain probes = Probes(true);
			Assert.True(probes.AddAml("<PROBE ID=\"upd-keep\" />"));
			string kept = probes.GetAml("upd-keep");
			Assert.False(probes.UpdateAml("<PROBE ID=\"upd-keep\" PATTERN=\"init-crash\" />"));
			// A failed replacement leaves the earlier markup in place.
			Assert.Equal(kept, probes.GetAml("upd-keep"));
		}

		[Fact]
		public void Remove_ForgetsTheTrigger_WhateverTheIdsCase()
		{
			TriggerInstanceChain chain = Chain("FILETRIGGER");
			string folder = Folder();
			Assert.True(chain.AddAml(FileAml("rem", folder)));

			// Remove ignores case, so "REM" removes "rem" and frees the id to be added again.
			Assert.True(chain.Remove("REM"));
			Assert.False(chain.Contains("rem"));
			Assert.Null(chain.GetAml("rem"));
			Assert.True(chain.AddAml(FileAml("rem", folder)));
			Assert.False(chain.Remove("rem-unknown"));
		}

		[Fact]
		public void ChainEnable_RestoresExactlyTheInstancesThatWereOn()
		{
			ProbeChain chain = Probes(false);
			Assert.True(chain.AddAml("<PROBE ID=\"on-a\" />"));
			Assert.True(chain.AddAml("<PROBE ID=\"on-b\" ENABLED=\"False\" />"));

			// Enabling the chain turns on only the triggers whose own ENABLED is on.
			chain.IsEnabled = true;
			Assert.True(chain.Instance("on-a").IsEnabled);
			Assert.False(chain.Instance("on-b").IsEnabled);

			chain.IsEnabled = false;
			Assert.False(chain.Instance("on-a").IsEnabled);
			chain.IsEnabled = true;
			Assert.True(chain.Instance("on-a").IsEnabled);
			Assert.False(chain.Instance("on-b").IsEnabled);
		}

		[Fact]
		public void Enable_SwitchesOneTrigger_OrWaitsForTheChain()
		{
			ProbeChain chain = Probes(true);
			Assert.True(chain.AddAml("<PROBE ID=\"one-a\" />"));
			Assert.True(chain.AddAml("<PROBE ID=\"one-b\" ENABLED=\"False\" />"));

			// While the chain is on, Enable switches the trigger at once. It returns false only
			// for an unknown id.
			Assert.True(chain.Enable("one-b", true));
			Assert.True(chain.Enable("one-a", false));
			Assert.True(chain.Instance("one-b").IsEnabled);
			Assert.False(chain.Instance("one-a").IsEnabled);
			Assert.False(chain.Enable("one-unknown", true));

			chain.IsEnabled = false;
			// While the chain is off, Enable still returns true, but the change shows only once
			// the chain is enabled again.
			Assert.True(chain.Enable("one-a", true));
			Assert.True(chain.Enable("one-b", false));
			Assert.False(chain.Instance("one-a").IsEnabled);
			chain.IsEnabled = true;
			Assert.True(chain.Instance("one-a").IsEnabled);
			Assert.False(chain.Instance("one-b").IsEnabled);
		}

		[Fact]
		public void Poll_FiresForANewFileOnTheTimer()
		{
			TriggerInstanceChain chain = Chain("FILETRIGGER");
			string folder = Folder();
			Assert.True(chain.AddAml(FileAml("poll-file", folder, "*.txt")));
			chain.IsEnabled = true;

			// skip.log does not match *.txt, so only new.txt is expected to fire.
			File.WriteAllText(Path.Combine(folder, "skip.log"), "");
			File.WriteAllText(Path.Combine(folder, "new.txt"), "");

			ITriggerResults results = _Host.NextFiring("poll-file");
			Assert.NotNull(results);
			Assert.Equal("new.txt", results.GetValue("FILE"));
			// Item2 of each log entry is the message text.
			Assert.Contains(_Host.Logs, log => log.Item2 == "New file new.txt");
			chain.Remove("poll-file");
		}

		[Fact]
		public void Poll_PreparePollCancels_IgnoreExistingConditionDropsTheFirstPoll()
		{
			ProbeChain chain = Probes(false);
			chain.CancelPolls = true;
			Assert.True(chain.AddAml("<PROBE ID=\"ign\" PATTERN=\"poll\" IGNOREEXISTINGCONDITION=\"True\" />"));
			chain.IsEnabled = true;
			try
			{
				for (int round = 0; round < 3; round++)
					Assert.True(chain.Rounds.Wait(TimeSpan.FromSeconds(15)));
				Assert.Empty(_Host.Fired);

				chain.CancelPolls = false;
				// After polling resumes, the test expects the POLL value 2 in the firing.
				Assert.Equal(2, _Host.NextFiring("ign").GetValue("POLL"));
			}
			finally
			{
				chain.CancelPolls = false;
				chain.Remove("ign");
			}
		}

		[Fact]
		public void Fire_ReachesTheHost_CountsMultiFire_NotWhenDisabled()
		{
			ProbeChain chain = Probes(true);
			Assert.True(chain.AddAml("<PROBE ID=\"fire\" />"));
			Assert.True(chain.AddAml("<PROBE ID=\"fire-multi\" MULTIFIRE=\"True\" MULTIFIREVALUE=\"3\" />"));
			Assert.True(chain.AddAml("<PROBE ID=\"fire-off\" ENABLED=\"False\" />"));

			chain.Instance("fire").Fire(new FiringParameters() { { "DETAIL", "x" } });
			ITriggerResults results = Assert.Single(_Host.Fired);
			string aml = chain.GetAml("fire");
			// The runtime adds AML and TRIGGERTAG (the stored markup), TRIGGER (the tag) and
			// TITLE. The caller's DETAIL passes through.
			Assert.Equal(new object[] { aml, aml, "PROBE", "x", "Probe" }, new[] { "AML", "TRIGGERTAG", "TRIGGER", "DETAIL", "TITLE" }.Select(results.GetValue));
			// The timestamp is a string in MM/dd/yyyy HH:mm:ss form, expected within a minute of
			// now.
			DateTime triggered = DateTime.ParseExact((string)results.GetValue("DATETIMETRIGGERING"), "MM/dd/yyyy HH:mm:ss", null);
			Assert.True(Math.Abs((DateTime.Now - triggered).TotalMinutes) < 1);
			Assert.Equal(results.GetValue("DATETIMETRIGGERING"), results.GetValue("TRIGGEREDDATETIME"));

			for (int i = 0; i < 6; i++)
				chain.Instance("fire-multi").Fire(new FiringParameters());
			chain.Instance("fire-off").Fire(new FiringParameters());
			// A total of 3 means one report from "fire", two from fire-multi's six calls with
			// MULTIFIREVALUE 3, and none from the disabled fire-off.
			Assert.Equal(3, _Host.Fired.Count);
		}

		[Fact]
		public void Instance_ReportsErrorsUpdatesAndLogLinesWithItsAml()
		{
			ProbeChain chain = Probes(true);
			Assert.True(chain.AddAml("<PROBE ID=\"report\" />"));
			ProbeInstance instance = chain.Instance("report");
			string aml = chain.GetAml("report");

			instance.Fail(7, "broken");
			instance.Update();
			instance.Write("found {0}", "a.txt");
			// The malformed format "{x}" ends up as an Error-level log line rather than an
			// exception.
			instance.Write("bad {x}", "a.txt");

			// Errors and updates are reported with the instance's stored markup.
			Assert.Equal(Tuple.Create(aml, 7, "broken"), Assert.Single(_Host.Errors));
			Assert.Equal(aml, Assert.Single(_Host.Updates));
			Assert.Equal(Tuple.Create(aml, "found a.txt", LogLevel.Verbose), _Host.Logs.First());
			Assert.Equal(LogLevel.Error, _Host.Logs.Last().Item3);
		}

		[Fact]
		public void Evaluate_FileTrigger_SucceedsWithTheMatch_FailsWithout()
		{
			TriggerInstanceChain chain = Chain("FILETRIGGER");
			string folder = Folder();
			ITriggerResults results;

			Assert.Equal(EvaluationResult.Failure, chain.Evaluate(_Library.AmlToConstruct(FileAml("eval", folder)), out results));
			// With no matching file, the result is Failure and results is null.
			Assert.Null(results);
			File.WriteAllText(Path.Combine(folder, "here.txt"), "");
			Assert.Equal(EvaluationResult.Success, chain.Evaluate(_Library.AmlToConstruct(FileAml("eval", folder)), out results));
			Assert.Equal("here.txt", results.GetValue("FILE"));
			Assert.Equal("FILETRIGGER", results.GetValue("TRIGGER"));
		}

		[Fact]
		public void Evaluate_GivesUnsupportedAndUndefined_AndImmediateModeCannotFire()
		{
			ProbeChain chain = Probes(true);
			List<TriggerErrorEventArgs> errors = Refusals(chain);
			ITriggerResults results;
			// The probe reads its behaviour from PATTERN. Each call evaluates a construct without
			// adding it to the chain.
			Func<string, EvaluationResult> evaluate = mode => chain.Evaluate(_Library.AmlToConstruct("<PROBE ID=\"ev\" PATTERN=\"" + mode + "\" />"), out results);

			Assert.Equal(EvaluationResult.Success, evaluate("success"));
			Assert.Equal(EvaluationResult.Unsupported, evaluate("ignore"));
			Assert.Equal(EvaluationResult.Undefined, evaluate("undefined"));
			Assert.Empty(errors);
			Assert.Equal(EvaluationResult.Undefined, evaluate("crash"));
			Assert.Equal(EvaluationResult.Undefined, evaluate("fire"));
			Assert.Equal(EvaluationResult.Undefined, evaluate("init-code"));

			// Only the last three modes report errors; success, ignore and undefined report none.
			// Each of the three returns Undefined.
			Assert.Equal(new[] { 5001, 5001, 5150 }, errors.Select(error => error.ErrorCode));
			Assert.Equal(string.Format(R.ErrorTriggerConditionEval_f, "crashed"), errors[0].ErrorMessage);
			Assert.Equal(R.ErrorCannotFireInImmediateMode, errors[1].ErrorMessage);
			Assert.Empty(_Host.Fired);
			// Evaluating does not leave a trigger in the chain, and nothing fires.
			Assert.False(chain.Contains("ev"));
		}

		[Fact]
		public void Chain_ReadsTriggersBack_AsMarkupAndConstructs()
		{
			TriggerInstanceChain chain = Chain("FILETRIGGER");
			string aml = FileAml("read", Folder());
			Assert.True(chain.AddAml(aml));
			TriggerConstruct construct = _Library.AmlToConstruct(FileAml("read-construct", Folder()));
			Assert.True(chain.AddConstruct(construct));

			Assert.Equal(aml, chain.GetAml("read"));
			Assert.Contains(aml, chain.GetAllAml().Cast<string>());
			Assert.Contains(aml, _Library.GetAllInstanceAml().Cast<string>());
			Assert.Equal(construct["FOLDER"], chain.GetConstruct("read-construct")["FOLDER"]);
			Assert.Contains("read-construct", chain.GetAllConstructs().Cast<TriggerConstruct>().Select(each => each["ID"]));
			Assert.Contains("read", _Library.GetAllInstanceConstructs().Cast<TriggerConstruct>().Select(each => each["ID"]));
		}

		[Fact]
		public void Convert_BetweenMarkupAndConstructs_EmptyWhenItFails()
		{
			string aml = FileAml("conv", "in");
			TriggerConstruct construct = _Library.AmlToConstruct(aml);

			Assert.Equal(1001, construct.ConstructId);
			// Construct names ignore case, so "folder" finds FOLDER.
			Assert.Equal("in", construct["folder"]);
			Assert.Equal(aml, _Library.ConstructToAml(construct));
			// A construct id no loaded trigger supports converts to an empty string.
			Assert.Equal(string.Empty, _Library.ConstructToAml(new TriggerConstruct(9999)));
			// Unclosed markup makes AmlToConstruct throw.
			Assert.ThrowsAny<Exception>(() => _Library.AmlToConstruct("<FILETRIGGER ID=\"conv\""));
		}

		[Fact]
		public void Details_DescribeFolderAndPattern()
		{
			TriggerInstanceChain chain = Chain("FILETRIGGER");
			string expected = "Watches the folder in for new files matching *.txt.";

			Assert.Equal(expected, chain.GetDetailsAml(FileAml("det", "in", "*.txt")));
			Assert.Equal(expected, chain.GetDetailsConstruct(_Library.AmlToConstruct(FileAml("det", "in", "*.txt"))));
		}

		[Fact]
		public void Chain_AnswersItsSupportedIdsAndName()
		{
			IInstanceChain chain = Chain("FILETRIGGER");

			Assert.Equal("FileTrigger", chain.Name);
			Assert.Equal("FILETRIGGER", chain.GetSupportedAmlId());
			Assert.Equal(1001, chain.GetSupportedConstructId());
			// The chain name is accepted as an AML id, compared ignoring case.
			Assert.True(chain.IsAmlIdSupported("FileTrigger"));
			Assert.False(chain.IsAmlIdSupported("PROBE"));
			Assert.True(chain.IsConstructIdSupported(1001));
			Assert.False(chain.IsConstructIdSupported(2001));
		}

		[Fact]
		public void Licence_RefusesAddUpdateAndFiringUntilActive()
		{
			ITriggerRuntimeLibrary host = _Library;
			LicensedChain chain = (LicensedChain)Chain("LICENSED");
			chain.IsEnabled = true;
			List<TriggerErrorEventArgs> errors = Refusals(chain);
			// TriggerLicenseIds lists each licence id once.
			Assert.Equal(new object[] { "LIC-A" }, host.TriggerLicenseIds.ToArray());

			host.SetActiveTriggerLicenseIds("");
			Assert.False(chain.AddAml("<LICENSED ID=\"lic\" />"));
			// The list is split on commas and trimmed, and ids are compared ignoring case. So
			// "lic-a" activates LIC-A.
			host.SetActiveTriggerLicenseIds("other, lic-a");
			Assert.True(chain.AddAml("<LICENSED ID=\"lic\" />"));
			chain.Instance("lic").Fire(new FiringParameters());
			Assert.Single(_Host.Fired);

			host.SetActiveTriggerLicenseIds("other");
			chain.Instance("lic").Fire(new FiringParameters());
			Assert.False(chain.UpdateAml("<LICENSED ID=\"lic\" />"));
			Assert.Single(_Host.Fired);
			// Three refusals share one code: the add with no active licence, the firing after
			// deactivation, and the update.
			Assert.Equal(new[] { 5104, 5104, 5104 }, errors.Select(error => error.ErrorCode));
		}

		[Fact]
		public void Results_IgnoreKeyCase_KeepTheFirstValue()
		{
			ProbeChain chain = Probes(true);
			Assert.True(chain.AddAml("<PROBE ID=\"res\" />"));
			// The lower-case "trigger" does not replace the runtime's TRIGGER, and the null EMPTY
			// is still kept.
			chain.Instance("res").Fire(new FiringParameters() { { "trigger", "other" }, { "EMPTY", null } });
			ITriggerResults results = Assert.Single(_Host.Fired);

			Assert.Equal("PROBE", results.GetValue("Trigger"));
			Assert.Null(results.GetValue("missing"));
			// Keys keep insertion order. The caller's parameters sit between the runtime's own
			// keys and TITLE.
			Assert.Equal(new object[] { "AML", "TRIGGERTAG", "DATETIMETRIGGERING", "TRIGGEREDDATETIME", "TRIGGER", "EMPTY", "TITLE" }, results.GetAllKeys().ToArray());
			Assert.Equal(results.GetAllKeys().Cast<string>().Select(results.GetValue), results.GetAllValues().Cast<object>());
			// A null value prints as an empty string after "=".
			Assert.Contains("EMPTY=", results.GetKeyValuePairs().Cast<string>());
			Assert.Contains("TRIGGER=PROBE", results.GetKeyValuePairs().Cast<string>());
		}

		[Fact]
		public void Wildcards_MatchStarQuestionMarkAndAlternatives()
		{
			TriggerInstanceChain chain = Chain("FILETRIGGER");
			string folder = Folder();
			ITriggerResults results;
			// In "a?c*.txt|b", | separates alternatives, ? is one character and * any run. Each
			// alternative must match the whole name, ignoring case.
			Func<EvaluationResult> evaluate = () => chain.Evaluate(_Library.AmlToConstruct(FileAml("wild", folder, "a?c*.txt|b")), out results);

			File.WriteAllText(Path.Combine(folder, "ac.txt"), "");
			File.WriteAllText(Path.Combine(folder, "abc.txt.old"), "");
			File.WriteAllText(Path.Combine(folder, "bb"), "");
			// ac.txt lacks the character ? needs, abc.txt.old has extra text after .txt, and bb is
			// not b. So there is no match yet.
			Assert.Equal(EvaluationResult.Failure, evaluate());
			File.WriteAllText(Path.Combine(folder, "B"), "");
			// B matches the alternative b, since case is ignored.
			Assert.Equal(EvaluationResult.Success, evaluate());
			File.Delete(Path.Combine(folder, "B"));
			File.WriteAllText(Path.Combine(folder, "aXc-1.TXT"), "");
			// aXc-1.TXT matches a?c*.txt, with X for ? and -1 for *.
			Assert.Equal(EvaluationResult.Success, evaluate());
		}
	}
}

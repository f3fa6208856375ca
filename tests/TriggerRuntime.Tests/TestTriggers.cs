/*
 * Defines the trigger types, runtime chains and instance that the runtime tests drive, plus a
 * callback that records what the runtime reports and a fixture that builds one shared library.
 * Each probe binder's pattern serves as a mode string. ProbeInstance reads it during
 * initialization, polling and evaluation to fire, fail or throw on demand. Cases act through the
 * library and read firings, errors, logs and updates back from the Recorder's blocking queues.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

using AutoMate.Triggers;
using AutoMate.Triggers.Runtime;
using FileTriggerExample;
using Xunit;

namespace TriggerRuntime.Tests
{
	// Trigger types that the cases need and the example lacks. They reuse the file trigger's
	// binder; a probe reads what it should do from PATTERN.
	[Trigger("Probe")]
	public class ProbeTrigger : FileTrigger
	{
		public override string Title { get { return "Probe"; } }
		public override string SupportedAmlId { get { return "PROBE"; } }
		/// <summary>
		/// Each test trigger has its own construct id, 2001 through 2004, alongside its own AML id.
		/// </summary>
		public override int SupportedConstructId { get { return 2001; } }
		public override Type BinderType { get { return typeof(ProbeBinder); } }
	}
	public class ProbeBinder : FileTriggerBinder { }

	/// <summary>
	/// Licensed and Monitor triggers both name LIC-A as their license id.
	/// </summary>
	[Trigger("Licensed", LicenseId = "LIC-A")]
	public class LicensedTrigger : ProbeTrigger
	{
		public override string SupportedAmlId { get { return "LICENSED"; } }
		public override int SupportedConstructId { get { return 2002; } }
		public override Type BinderType { get { return typeof(LicensedBinder); } }
	}
	public class LicensedBinder : FileTriggerBinder { }

	[Trigger("Monitor", LicenseId = "LIC-A")]
	public class MonitorTrigger : ProbeTrigger
	{
		public override string SupportedAmlId { get { return "MONITOR"; } }
		public override int SupportedConstructId { get { return 2003; } }
		public override Type BinderType { get { return typeof(MonitorBinder); } }
	}
	public class MonitorBinder : FileTriggerBinder { }

	[Trigger("Startup")]
	public class StartupTrigger : ProbeTrigger
	{
		public override string SupportedAmlId { get { return "STARTUP"; } }
		public override int SupportedConstructId { get { return 2004; } }
		public override Type BinderType { get { return typeof(StartupBinder); } }
	}
	public class StartupBinder : FileTriggerBinder { }

	/// <summary>
	/// Probes are polled every 200 ms in the service host, while the Monitor and Startup chains
	/// name the event monitor host instead.
	/// </summary>
	[TriggerRuntime(typeof(ProbeTrigger), RuntimeInstance = typeof(ProbeInstance), PollIntervalMs = 200, Host = HostProcess.Service)]
	public class ProbeChain : TriggerInstanceChain
	{
		/// <summary>
		/// Volatile so that a value set by a test is seen by the PreparePoll handler without
		/// locking.
		/// </summary>
		public volatile bool CancelPolls;
		public readonly SemaphoreSlim Rounds = new SemaphoreSlim(0);

		public ProbeChain()
		{
			// The semaphore is released even when CancelPolls cancels the round, so a test can
			// count every round that began.
			PreparePoll += (sender, args) => { args.Cancel = CancelPolls; Rounds.Release(); };
		}

		/// <summary>
		/// The cast holds for this chain and LicensedChain because both attributes name
		/// ProbeInstance as the runtime instance.
		/// </summary>
		public ProbeInstance Instance(string id) { return (ProbeInstance)GetInstance(id); }
	}

	[TriggerRuntime(typeof(LicensedTrigger), RuntimeInstance = typeof(ProbeInstance))]
	public class LicensedChain : ProbeChain { }

	[TriggerRuntime(typeof(MonitorTrigger), RuntimeInstance = typeof(ProbeInstance), Host = HostProcess.EventMonitor)]
	public class MonitorChain : TriggerInstanceChain { }

	[TriggerRuntime(typeof(StartupTrigger), RuntimeInstance = typeof(ProbeInstance), Host = HostProcess.EventMonitor)]
	public class StartupInstanceChain : TriggerInstanceChain { }

	// Loaded after the example's chain for the same trigger, so it must never be used.
	[TriggerRuntime(typeof(FileTrigger), RuntimeInstance = typeof(FileTriggerInstance))]
	public class DuplicateFileChain : TriggerInstanceChain { }

	public class ProbeInstance : TriggerInstance
	{
		/// <summary>
		/// Counts this instance's poll firings, and the first carries POLL = 1 because the
		/// increment comes before the value is used.
		/// </summary>
		private int _Polls;

		public ProbeInstance()
		{
			Initialized += (sender, args) =>
			{
				// In init-code mode the failure carries error code 5150, while init-crash throws
				// an ordinary exception instead.
				string mode = ((FileTriggerBinder)args.Binder).Pattern;
				if (mode == "init-code")
					throw new TriggerException(5150, "refused");
				if (mode == "init-crash")
					throw new InvalidOperationException("crashed");
			};
			Poll += (sender, args) =>
			{
				if (Mode == "poll")
					FireTrigger(new FiringParameters() { { "POLL", ++_Polls } });
			};
			Evaluating += (sender, args) =>
			{
				// Unlisted modes leave args untouched, so evaluation keeps whatever status it
				// already had.
				switch (Mode)
				{
					case "success": args.Status = EvaluationResult.Success; args.Parameters["FOUND"] = "yes"; break;
					case "failure": args.Status = EvaluationResult.Failure; break;
					case "undefined": throw new ResultUndefinedException();
					case "crash": throw new InvalidOperationException("crashed");
					case "fire": FireTrigger(); break;
				}
			};
		}

		/// <summary>
		/// Read on every access, so a changed binder pattern applies from the next event on.
		/// </summary>
		private string Mode { get { return ((FileTriggerBinder)Binder).Pattern; } }

		public void Fire(FiringParameters details)
		{
			// Writes into the caller's dictionary and overwrites any TITLE already there.
			details["TITLE"] = Trigger.Title;
			FireTrigger(details);
		}

		public void Write(string format, params object[] args) { LogFormat(format, args); }
		/// <summary>
		/// Reports an error against the current binder without throwing.
		/// </summary>
		public void Fail(int code, string message) { RaiseTriggerError(new TriggerErrorEventArgs() { Binder = Binder, ErrorCode = code, ErrorMessage = message }); }
		public void Update() { RaiseTriggerUpdate(); }
	}

	/// <summary>
	/// The host's part: records what the runtime reports.
	/// </summary>
	public class Recorder : TriggerRuntimeCallback
	{
		/// <summary>
		/// Blocking collections let a test wait for reports that arrive from other threads.
		/// </summary>
		public readonly BlockingCollection<ITriggerResults> Fired = new BlockingCollection<ITriggerResults>();
		public readonly BlockingCollection<Tuple<string, int, string>> Errors = new BlockingCollection<Tuple<string, int, string>>();
		public readonly BlockingCollection<Tuple<string, string, LogLevel>> Logs = new BlockingCollection<Tuple<string, string, LogLevel>>();
		public readonly BlockingCollection<string> Updates = new BlockingCollection<string>();

		public override void TriggerFiredEvent(string aml, ITriggerResults results) { Fired.Add(results); }
		public override void TriggerErrorEvent(string aml, int errorCode, string message) { Errors.Add(Tuple.Create(aml, errorCode, message)); }
		public override void WriteToLogEvent(string aml, string message, LogLevel logLevel) { Logs.Add(Tuple.Create(aml, message, logLevel)); }
		public override void TriggerUpdateEvent(string aml) { Updates.Add(aml); }

		/// <summary>
		/// The next firing of the trigger with this id, or null after 15 seconds.
		/// </summary>
		public ITriggerResults NextFiring(string id)
		{
			ITriggerResults results;
			// Firings for other ids are taken and dropped. The 15 second wait restarts after each
			// one, so steady traffic from other triggers can prolong the call.
			while (Fired.TryTake(out results, TimeSpan.FromSeconds(15)))
				if (((string)results.GetValue("AML")).Contains("ID=\"" + id + "\""))
					return results;
			return null;
		}
	}

	/// <summary>
	/// Initialize waits about a minute, so the cases share one library: the example's, with this
	/// assembly's chains loaded after its own.
	/// </summary>
	public class LibraryFixture
	{
		public readonly FileTriggerLibrary Library = new FileTriggerLibrary();

		public LibraryFixture()
		{
			// Initialize runs before LoadAssembly so the example's chains register first, making
			// DuplicateFileChain the later duplicate.
			Library.Initialize();
			Library.LoadAssembly(typeof(ProbeChain).Assembly);
		}
	}

	/// <summary>
	/// xUnit creates one LibraryFixture for all test classes in the library collection and shares
	/// it among them.
	/// </summary>
	[CollectionDefinition("library")]
	public class LibraryCollection : ICollectionFixture<LibraryFixture> { }
}

/*
 * Acts as a console host. It initializes the library, attaches a printing callback to each chain,
 * adds every tag given on the command line to its chain, and enables the chains. After Enter it
 * evaluates each stored trigger once and disposes the library. Callbacks are attached before any
 * AddAml, so refusals are printed too.
 */
using System;
using System.Collections;
using System.Linq;

using AutoMate.Triggers;
using AutoMate.Triggers.Runtime;

namespace FileTriggerExample
{
	/// <summary>
	/// Plays the host's part: prints what the runtime reports.
	/// </summary>
	public class HostCallback : TriggerRuntimeCallback
	{
		public override void TriggerFiredEvent(string aml, ITriggerResults results)
		{
			// Each pair is a "KEY=value" string, such as "TRIGGER=PROBE" in the tests.
			Console.WriteLine("Fired: " + string.Join(" ", results.GetKeyValuePairs().Cast<string>()));
		}

		public override void TriggerErrorEvent(string aml, int errorCode, string message)
		{
			Console.WriteLine("Error {0}: {1} {2}", errorCode, message, aml);
		}

		public override void WriteToLogEvent(string aml, string message, LogLevel logLevel)
		{
			Console.WriteLine("{0}: {1} {2}", logLevel, message, aml);
		}
	}

	public static class Program
	{
		public static void Main(string[] args)
		{
			FileTriggerLibrary library = new FileTriggerLibrary();
			Console.WriteLine("Loading the trigger runtimes; this takes about a minute...");
			// Must run before any InstantiateChain call.
			library.Initialize();

			HostCallback callback = new HostCallback();
			ArrayList chains = library.InstantiateChains(false);
			foreach (TriggerInstanceChain chain in chains)
				Join(chain, callback);

			foreach (string aml in args)
			{
				AmlTagline tagline = new AmlTagline();
				tagline.ParseAml(aml);
				// Accepts the tag name as well as the chain name. It returns null for an unknown
				// id.
				TriggerInstanceChain chain = (TriggerInstanceChain)library.InstantiateChain(tagline.Id);
				if (chain == null)
				{
					Console.WriteLine("No trigger has the id " + tagline.Id);
					continue;
				}
				// Without this check, a chain joined twice would carry two TriggerError handlers
				// and print each refusal twice.
				if (!chains.Contains(chain))
				{
					chains.Add(chain);
					Join(chain, callback);
				}
				// A false result is not checked here; the refusal is printed through the
				// TriggerError handler.
				chain.AddAml(aml);
			}

			foreach (TriggerInstanceChain chain in chains)
				chain.IsEnabled = true;

			Console.WriteLine("Watching; press Enter to stop.");
			Console.ReadLine();

			foreach (string aml in library.GetAllInstanceAml())
			{
				AmlTagline tagline = new AmlTagline();
				tagline.ParseAml(aml);
				ITriggerResults results;
				// Builds a fresh construct from each stored markup and prints only the result; the
				// results are not shown.
				EvaluationResult result = library.InstantiateChain(tagline.Id).Evaluate(library.AmlToConstruct(aml), out results);
				Console.WriteLine("{0} evaluates to {1}", aml, result);
			}

			// Dispose disables every chain and forgets their triggers, as DisposeTests checks.
			library.Dispose();
		}

		private static void Join(TriggerInstanceChain chain, ITriggerRuntimeCallback callback)
		{
			chain.Callback = callback;
			chain.TriggerError += (sender, error) => Console.WriteLine("Refused ({0}): {1}", error.ErrorCode, error.ErrorMessage);
		}
	}
}

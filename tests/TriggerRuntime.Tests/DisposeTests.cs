/*
 * Checks what Dispose undoes and how ConfigurationPath picks its value. Each test builds its own
 * library instead of using the shared fixture, because disposing it would end every chain.
 */
using System;
using System.IO;

using AutoMate.Triggers;
using AutoMate.Triggers.Runtime;
using FileTriggerExample;
using Xunit;

namespace TriggerRuntime.Tests
{
	public class DisposeTests
	{
		[Fact]
		public void Dispose_DisposesChainsAndForgetsRuntimes()
		{
			FileTriggerLibrary library = new FileTriggerLibrary();
			library.Initialize();
			TriggerInstanceChain chain = (TriggerInstanceChain)library.InstantiateChain("FILETRIGGER");
			// AddAml returns true only when the trigger is accepted.
			Assert.True(chain.AddAml("<FILETRIGGER ID=\"gone\" FOLDER=\"in\" />"));
			chain.IsEnabled = true;

			library.Dispose();

			// After Dispose the chain is disabled, the trigger is gone, and InstantiateChain finds
			// no chain.
			Assert.False(chain.IsEnabled);
			Assert.False(chain.Contains("gone"));
			Assert.Empty(library.GetAllInstanceAml());
			Assert.Null(library.InstantiateChain("FILETRIGGER"));
		}

		[Fact]
		public void ConfigurationPath_DefaultsBySuite_UntilSet()
		{
			FileTriggerLibrary library = new FileTriggerLibrary();
			// The default path sits under CommonApplicationData and depends on Suite.
			string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Automate");

			Assert.Equal(Path.Combine(data, "Automate 2022"), library.ConfigurationPath);
			library.Suite = HostSuite.Premium;
			// Changing Suite changes the default while no explicit path is set.
			Assert.Equal(Path.Combine(data, "Automate Enterprise 2022"), library.ConfigurationPath);
			library.ConfigurationPath = "elsewhere";
			Assert.Equal("elsewhere", library.ConfigurationPath);
			// Setting null goes back to the default for the current Suite.
			library.ConfigurationPath = null;
			Assert.Equal(Path.Combine(data, "Automate Enterprise 2022"), library.ConfigurationPath);
		}
	}
}

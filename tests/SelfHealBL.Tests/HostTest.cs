using System;
using System.IO;
using System.Threading;
using PELVOVANCare.Utilities.VCUtilities;
using PELVOVANCareToolkit;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.PubSub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelfHealBL.Tests
{
    /// <summary>Each test starts the plug-in as the host does, on a fresh data folder, offline.</summary>
    public abstract class HostTest
    {
        /// <summary>
        /// A new random folder per test instance keeps config written by one test from reaching
        /// another.
        /// </summary>
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected HostTest()
        {
            // Environment variables are process-wide, which is why test parallelization is turned
            // off for the assembly. Derived tests override these after this constructor runs.
            Environment.SetEnvironmentVariable("PELVOVANCARE_DATA", DataFolder);
            Environment.SetEnvironmentVariable("PELVOVANCARE_AUDIT", null);
            Environment.SetEnvironmentVariable("PELVOVANCARE_OFFLINE", "1");
            Environment.SetEnvironmentVariable("SELFHEAL_CATALOG", null);
        }

        protected static void Start(VCHostProcess process)
        {
            AppCore.Start(process, typeof(SelfHealBLModuleInit).Assembly);
        }

        /// <summary>Publishes the command line, then waits until the silent self-heal changes LastRunSelfheal,
        /// or gives it 1.5 s when it should leave the value alone.</summary>
        protected static string[] PublishCommandLine(string[] parameters, bool changesLastRun)
        {
            string before = VCCommonFunc.GetRegistryValue("LastRunSelfheal");
            CrossModuleCommunication<CommandLineParametersXME>.Publish(new CommandLineParametersXME { CommandLineParameters = parameters });
            // Polls every 50 ms, giving at most 200 polls (10 s) when a change is expected and 30
            // otherwise. Running out of time is not a failure here; the caller's assertion
            // decides.
            for (int waited = 0; waited < (changesLastRun ? 10000 : 1500); waited += 50)
            {
                if (changesLastRun && VCCommonFunc.GetRegistryValue("LastRunSelfheal") != before)
                    break;
                Thread.Sleep(50);
            }
            Thread.Sleep(300); // the silent self-heal reads its settings after it writes the value
            return parameters;
        }
    }
}

/*
 * Tests how starting the host as the main process or as the admin process handles the self-heal
 * switch. The main process blanks the switch out of the published parameters and records a
 * last-run registry value. The admin process opens a SelfHealAdminHost registered under
 * "SelfHealHost" and leaves the switch in place.
 */
using System.ServiceModel;
using Microsoft.Win32;
using PELVOVANCare.Utilities.VCUtilities;
using PELVOVANCareToolkit;
using PELVOVANCareToolkit.App;
using SelfHealBL.SelfHealWCF;
using Xunit;

namespace SelfHealBL.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void MainProcessTakesSelfHealOffTheCommandLineAndRunsItInSilence()
        {
            // The value is deleted first, without throwing if it is absent, so the NotNull check
            // below proves that this run wrote it.
            Registry.CurrentUser.CreateSubKey(@"Software\PELVOVANCare").DeleteValue("LastRunSelfheal", false);
            Start(VCHostProcess.MainProcess);

            string[] parameters = PublishCommandLine(new[] { "-other", "-SelfHeal" }, true);

            Assert.Equal(new[] { "-other", "" }, parameters);
            Assert.NotNull(VCCommonFunc.GetRegistryValue("LastRunSelfheal"));
        }

        [Fact]
        public void AdminProcessOpensAndRegistersTheSelfHealHost()
        {
            Start(VCHostProcess.AdminProcess);
            ServiceHost host = AppCore.WcfHosts["SelfHealHost"];
            try
            {
                Assert.IsType<SelfHealAdminHost>(host);
                Assert.Equal(CommunicationState.Opened, host.State);
                Assert.Equal(new[] { "-selfheal" }, PublishCommandLine(new[] { "-selfheal" }, false));
            }
            finally
            {
                host.Close();
            }
        }
    }
}

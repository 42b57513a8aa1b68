/*
 * Checks the self-heal plug-in against the stub host and the stub updater. It covers manual
 * self-heal published as SolveSelfHealXME, the silent self-heal started from the command line, and
 * the admin-side SelfHealWCF.SelfHeal service called directly. Each test gets a fresh catalog
 * folder whose en-US.txt holds one pending patch that is not critical, PATCH-2. The updater's work
 * therefore shows up as that file being emptied and installed.txt filling. The admin-service tests
 * never call Start and build the service themselves, while the others start the main process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PELVOVANCare.Utilities.VCUtilities;
using PELVOVANCareToolkit;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.ExternalStatus;
using PELVOVANCareToolkit.StateManager;
using PELVOVANCareToolkit.Webs;
using SelfHeal;
using SelfHealAPI;
using Xunit;

namespace SelfHealBL.Tests
{
    public class SelfHealTests : HostTest
    {
        class NavigationManager : INavigationManager
        {
            public readonly ManualResetEvent Restored = new ManualResetEvent(false);

            public void RestorePluginState()
            {
                Restored.Set();
            }
        }

        readonly string _catalog = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string _updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelfHealUpdate.exe");

        string Pending => Path.Combine(_catalog, "en-US.txt");

        /// <summary>
        /// This runs after the HostTest constructor, which clears SELFHEAL_CATALOG, so the catalog
        /// set here is the one in force; without it the client finds no patches at all.
        /// </summary>
        public SelfHealTests()
        {
            Directory.CreateDirectory(_catalog);
            File.WriteAllText(Pending, "PATCH-2\n");
            Environment.SetEnvironmentVariable("SELFHEAL_CATALOG", _catalog);
        }

        [Fact]
        public void ManualSelfHealWithTheConnectionRefusedRestoresThePageAndRunsNothing()
        {
            // HostTest leaves PELVOVANCARE_OFFLINE at 1, so the stub LaunchBrowser refuses the
            // connection; the page must still be restored within 10 s, and PATCH-2 must still be
            // pending.
            Start(VCHostProcess.MainProcess);
            NavigationManager page = new NavigationManager();

            CrossModuleCommunication<SolveSelfHealXME>.Publish(new SolveSelfHealXME { NavigationManager = page });

            Assert.True(page.Restored.WaitOne(10000));
            Assert.False(ExternalStatus.ExternalFlag);
            Assert.Equal("PATCH-2\n", File.ReadAllText(Pending));
        }

        [Fact]
        public void ManualSelfHealRestoresThePageWhenTheAdminServiceFails()
        {
            // Clearing the offline flag lets the connection through; no admin process runs in this
            // test, yet the page must still be restored within 30 s with ExternalFlag false.
            Environment.SetEnvironmentVariable("PELVOVANCARE_OFFLINE", null);
            Start(VCHostProcess.MainProcess);
            NavigationManager page = new NavigationManager();

            CrossModuleCommunication<SolveSelfHealXME>.Publish(new SolveSelfHealXME { NavigationManager = page });

            Assert.True(page.Restored.WaitOne(30000));
            Assert.False(ExternalStatus.ExternalFlag);
        }

        /// <summary>
        /// Traced row by row: 3 days ago with auto install on is inside the seven days, so nothing
        /// runs; 8 days ago with it off does not run either; only 8 days ago with it on rewrites
        /// LastRunSelfheal.
        /// </summary>
        [Theory]
        [InlineData(3, true, false)]
        [InlineData(8, false, false)]
        [InlineData(8, true, true)]
        public void SilentSelfHealRunsOnceInSevenDaysWhenAutoInstallIsOn(int daysAgo, bool autoInstall, bool runs)
        {
            Start(VCHostProcess.MainProcess);
            ISelfHealConfigSettingManager settings = AppCore.ApplicationService.GetInstanceOf<ISelfHealConfigSettingManager>();
            settings.GetConfigSetting();
            settings.SaveConfigSetting(new SelfHealConfigSettings { AutoInstallUpdates = autoInstall });
            // The invariant culture keeps the slashes and colons of the format from following the
            // machine's culture.
            string lastRun = DateTime.Now.AddDays(-daysAgo).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            new PELVOVANCareToolkit.HighPrivilegeCommonFunc.CommonFunc().SetRegistryValue("LastRunSelfheal", lastRun);

            PublishCommandLine(new[] { "-selfheal" }, runs);

            Assert.Equal(runs, VCCommonFunc.GetRegistryValue("LastRunSelfheal") != lastRun);
        }

        [Fact]
        public void AdminServiceFindsPatchesByPriorityAndRunsTheUpdater()
        {
            SelfHealWCF.SelfHeal service = new SelfHealWCF.SelfHeal();
            // The only pending patch is PATCH-2, which is not critical, so Critical finds nothing
            // and All finds it; the critical line appended next turns the Critical answer to true.
            Assert.False(service.GetPatchesByPriority((int)Priority.Critical, "en-US"));
            Assert.True(service.GetPatchesByPriority((int)Priority.All, "en-US"));
            File.AppendAllText(Pending, "PATCH-1 critical\n");
            Assert.True(service.GetPatchesByPriority((int)Priority.Critical, "en-US"));

            // The stub updater exits with the number of patches it installed, here PATCH-2 and
            // PATCH-1, and LaunchSelfHeal must hand that count back.
            Assert.Equal(2, service.LaunchSelfHeal(_updater, "manual+en-US", AppDomain.CurrentDomain.BaseDirectory, true));

            Assert.Equal("", File.ReadAllText(Pending));
            Assert.Equal(2, File.ReadAllLines(Path.Combine(_catalog, "installed.txt")).Length);
            Assert.False(service.GetPatchesByPriority((int)Priority.All, "en-US"));
        }

        [Fact]
        public void AdminServiceWaitsForAnUpdaterThatPrintsMoreThanThePipeHolds()
        {
            // WriteAllLines replaces PATCH-2 with KB5000001 to KB5004000, and the updater prints
            // one line per patch, such as "Installed KB5000001", which comes to about 84,000 bytes
            // in all.
            File.WriteAllLines(Pending, Enumerable.Range(5000001, 4000).Select(number => "KB" + number));
            SelfHealWCF.SelfHeal service = new SelfHealWCF.SelfHeal();

            // The call runs on a task so that a LaunchSelfHeal that never returns fails the 60 s
            // wait instead of blocking the run.
            Task<int> launch = Task.Run(() => service.LaunchSelfHeal(_updater, "manual+en-US", AppDomain.CurrentDomain.BaseDirectory, true));

            Assert.True(launch.Wait(60000));
            Assert.Equal(4000, File.ReadAllLines(Path.Combine(_catalog, "installed.txt")).Length);
        }

        [Fact]
        public void AdminServiceRefusesAnotherProgramAndAHeldLock()
        {
            SelfHealWCF.SelfHeal service = new SelfHealWCF.SelfHeal();
            // This copy has the same file name and differs only in its folder, yet LaunchSelfHeal
            // must return 0 for it.
            string other = Path.Combine(_catalog, "SelfHealUpdate.exe");
            File.Copy(_updater, other);
            Assert.Equal(0, service.LaunchSelfHeal(other, "manual+en-US", AppDomain.CurrentDomain.BaseDirectory, true));

            Assert.True(AppCore.StateManager.RequestLock(this, LockType.SelfHeal));
            Assert.Equal(0, service.LaunchSelfHeal(_updater, "manual+en-US", AppDomain.CurrentDomain.BaseDirectory, true));
            // The service must not release a lock it did not take; the lock is released here
            // because AppCore.StateManager is one static LockTable that Start never replaces.
            Assert.True(AppCore.StateManager.IsLocked(LockType.SelfHeal));
            AppCore.StateManager.ReleaseLock(LockType.SelfHeal);

            Assert.Equal("PATCH-2\n", File.ReadAllText(Pending));
        }
    }
}

/*
 * Checks the update settings against a fresh data folder: the defaults on first read, then save,
 * restore and cancel, audit mode keeping saved values out of the file, and the host's query
 * answered with PELVOVANCareUpdates.
 */
using System;
using System.IO;
using PELVOVANCareToolkit;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.Reverse_PubSub;
using SelfHealAPI;
using Xunit;

namespace SelfHealBL.Tests
{
    public class SettingsTests : HostTest
    {
        /// <summary>
        /// These are the values a fresh data folder reads, in Describe's order.
        /// </summary>
        const string Defaults = "True False True True";
        static readonly SelfHealConfigSettings Saved = new SelfHealConfigSettings { AutoInstallOnlyCriticalUpdates = true, EnableSelfUpdate = true };

        /// <summary>
        /// DataFolder is the folder HostTest puts in PELVOVANCARE_DATA, so this file sits in a
        /// folder that is new for each test.
        /// </summary>
        string ConfigFile => Path.Combine(DataFolder, "Config", "UpdateSetting.config");

        static string Describe(SelfHealConfigSettings settings)
        {
            return string.Join(" ", settings.AutoInstallUpdates, settings.AutoInstallOnlyCriticalUpdates, settings.PELVOVANCareUpdates, settings.EnableSelfUpdate);
        }

        static ISelfHealConfigSettingManager StartSettings()
        {
            Start(VCHostProcess.MainProcess);
            return AppCore.ApplicationService.GetInstanceOf<ISelfHealConfigSettingManager>();
        }

        [Fact]
        public void SettingsAreReadSavedAndRestored()
        {
            ISelfHealConfigSettingManager settings = StartSettings();

            Assert.Equal(Defaults, Describe(settings.GetConfigSetting()));
            Assert.True(File.Exists(ConfigFile));

            settings.SaveConfigSetting(Saved);
            Assert.Equal("False True False True", Describe(settings.GetConfigSetting()));
            // Restore hands back the defaults without saving them, so Cancel afterwards still
            // gives the saved values.
            Assert.Equal(Defaults, Describe(settings.RestoreConfigSetting()));
            Assert.Equal("False True False True", Describe(settings.Cancel()));
        }

        [Fact]
        public void AuditModeKeepsSavedSettingsInMemoryOnly()
        {
            // With audit mode on, a save changes what GetConfigSetting and Cancel return but
            // leaves the file's text as the first read wrote it.
            Environment.SetEnvironmentVariable("PELVOVANCARE_AUDIT", "1");
            ISelfHealConfigSettingManager settings = StartSettings();
            Assert.Equal(Defaults, Describe(settings.GetConfigSetting()));
            string file = File.ReadAllText(ConfigFile);

            settings.SaveConfigSetting(Saved);

            Assert.Equal("False True False True", Describe(settings.GetConfigSetting()));
            Assert.Equal("False True False True", Describe(settings.Cancel()));
            Assert.Equal(file, File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void HostQueryIsAnsweredWithPELVOVANCareUpdates()
        {
            ISelfHealConfigSettingManager settings = StartSettings();
            // SelfHealBL is the name the query handler is looked up under; if nothing is
            // registered, Query returns null, so the asserts fail rather than throw.
            Func<string, object> query = target => CrossModuleCommunication<QueryPELVOVANCareSettingXME>.Query(
                "SelfHealBL", new QueryPELVOVANCareSettingXME { EventTarget = target });

            // Only the target CheckingPELVOVANCareSetting is answered with PELVOVANCareUpdates,
            // and any other target gets false. After Saved is saved, where that setting is false,
            // that target gets false too.
            Assert.Equal(true, query("CheckingPELVOVANCareSetting"));
            Assert.Equal(false, query("OtherSetting"));
            settings.SaveConfigSetting(Saved);
            Assert.Equal(false, query("CheckingPELVOVANCareSetting"));
        }
    }
}

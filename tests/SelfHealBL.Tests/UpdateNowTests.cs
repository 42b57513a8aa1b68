/*
 * Checks that the self-heal update-now call stays silent when run from the test's base directory
 * but writes a failure line to standard error when run from the data folder. Console.Error and the
 * working directory are swapped, then restored in finally so later tests are unaffected.
 */
using System;
using System.IO;
using PELVOVANCareToolkit;
using PELVOVANCareToolkit.App;
using SelfHealAPI;
using Xunit;

namespace SelfHealBL.Tests
{
    public class UpdateNowTests : HostTest
    {
        [Fact]
        public void UpdateNowStartsTheTrayOrLogsTheFailure()
        {
            Start(VCHostProcess.MainProcess);
            ISelfHeal selfHeal = AppCore.ApplicationService.GetInstanceOf<ISelfHeal>();
            TextWriter error = Console.Error;
            string directory = Environment.CurrentDirectory;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                selfHeal.CheckPELVOVANCareUpdateNow();
                Assert.Equal("", log.ToString());

                // The log was empty after the first call, so the expected text can only come from
                // this second one.
                Environment.CurrentDirectory = Directory.CreateDirectory(DataFolder).FullName;
                selfHeal.CheckPELVOVANCareUpdateNow();
                Assert.Contains("Failed to start VCSystemTray with Self Update manual check : ", log.ToString());
            }
            finally
            {
                Console.SetError(error);
                Environment.CurrentDirectory = directory;
            }
        }
    }
}

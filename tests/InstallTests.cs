using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DynamicSvc.Tests
{
    /// <summary>ProjectInstaller through the InstallUtil stand-in's command line.</summary>
    public class InstallTests
    {
        [Fact]
        public void InstallRegistersTheConfiguredService()
        {
            using (Host host = new Host("<Manual>true</Manual><AccountType>NetworkService</AccountType><ThrowOnUnPlannedShutdown>true</ThrowOnUnPlannedShutdown>"))
            {
                host.Install();

                RegistryKey service = Host.Key(host.Name);
                Assert.Equal("Display " + host.Name, service.GetValue("DisplayName"));
                Assert.Equal("Runs prog.sh", service.GetValue("Description"));
                // Manual true gives 3, the ServiceStartMode.Manual value.
                Assert.Equal(3, service.GetValue("Start"));
                Assert.Equal(@"NT AUTHORITY\NetworkService", service.GetValue("ObjectName"));
                Assert.Equal("\"" + Host.Exe + "\" \"" + host.Name + "\"", service.GetValue("ImagePath"));
                RegistryKey parameters = service.OpenSubKey("Parameters");
                Assert.Equal("\"" + Path.Combine(host.Dir, "prog.sh") + "\"", parameters.GetValue("Arguments"));
                // ThrowOnUnPlannedShutdown true is stored as RestartOnUnplannedShutdown 1.
                Assert.Equal(1, parameters.GetValue("RestartOnUnplannedShutdown"));
            }
        }

        [Fact]
        public void FailedInstallReportsTheErrorAndRegistersNothing()
        {
            // The last config lacks AccountType, so Install fails after the service key was made.
            using (Host host = new Host("<Manual>true</Manual>"))
            {
                String output;
                // With no /Config at all the installer's own message must appear in the output,
                // word for word.
                Assert.NotEqual(0, host.InstallUtilRun("", out output));
                Assert.Contains("/Config={xml} filename not specificed", output);

                String missing = Path.Combine(host.Dir, "missing.xml");
                Assert.NotEqual(0, host.InstallUtilRun("\"/Config=" + missing + "\"", out output));
                Assert.Contains("Missing configuration file: " + missing, output);

                Assert.NotEqual(0, host.InstallUtilRun("\"/Config=" + host.Config + "\"", out output));
                Assert.Null(Host.Key(host.Name));
            }
        }

        [Fact]
        public void UninstallRemovesTheServiceAndSkipsOneNotInstalled()
        {
            using (Host host = new Host("<AccountType>LocalService</AccountType>"))
            {
                String output;
                host.Install();
                Assert.Equal(0, host.InstallUtilRun("/u \"/Config=" + host.Config + "\"", out output));
                Assert.Null(Host.Key(host.Name));
                // A second uninstall still exits 0, since the deletion tolerates a missing key.
                Assert.Equal(0, host.InstallUtilRun("/u \"/Config=" + host.Config + "\"", out output));
            }
        }

        [Fact]
        public void AccountTypeAndManualChooseAccountAndStartType()
        {
            String[,] accounts = {
                { "user", "svcuser" }, { "localsystem", "LocalSystem" }, { "localservice", @"NT AUTHORITY\LocalService" },
                { "networkservice", @"NT AUTHORITY\NetworkService" }, { "other", @"NT AUTHORITY\LocalService" } };
            for (int i = 0; i < accounts.GetLength(0); i++)
            {
                using (Host host = new Host("<Manual>false</Manual><Username>svcuser</Username><AccountType>" + accounts[i, 0] + "</AccountType>"))
                {
                    host.Install();
                    RegistryKey service = Host.Key(host.Name);
                    Assert.Equal(accounts[i, 1], service.GetValue("ObjectName"));
                    // Manual false gives 2, the ServiceStartMode.Automatic value.
                    Assert.Equal(2, service.GetValue("Start"));
                }
            }
        }
    }
}

/*
 * Runs the installed service under mono-service and checks its start, restart and stop behaviour
 * through the pids in "mark" and the event log text.
 */
using System;
using System.IO;
using Xunit;

namespace DynamicSvc.Tests
{
    /// <summary>The service under mono-service, installed by the InstallUtil stand-in.</summary>
    public class ServiceTests
    {
        const String Restart = "<AccountType>LocalService</AccountType><ThrowOnUnPlannedShutdown>true</ThrowOnUnPlannedShutdown>";
        /// <summary>
        /// Same as Restart except that the program is not restarted when it dies.
        /// </summary>
        const String NoRestart = "<AccountType>LocalService</AccountType><ThrowOnUnPlannedShutdown>false</ThrowOnUnPlannedShutdown>";

        [Fact]
        public void StartRunsTheInstalledProgram()
        {
            using (Host host = new Host(Restart))
            {
                Assert.True(host.Start(), host.Log);
                Assert.Contains("Starting Service: " + host.Name, host.Log);
            }
        }

        [Fact]
        public void ProgramThatDiesIsRestartedOnlyWhenConfigured()
        {
            // One second of sleep makes both programs exit on their own, which the service treats
            // as an unplanned shutdown.
            using (Host restart = new Host(Restart, 1))
            using (Host noRestart = new Host(NoRestart, 1))
            {
                Assert.True(restart.Start(), restart.Log);
                Assert.True(noRestart.Start(), noRestart.Log);

                // Two pids within 15 seconds mean the program was started once more.
                Assert.True(Host.WaitFor(() => restart.Marks.Length == 2, 15), restart.Log);
                Assert.Contains("Child-process terminated unexpectedly", restart.Log);
                Assert.Contains("Restart application because RestartOnUnplannedShutdown is True.", restart.Log);

                Assert.Contains("Child-process terminated unexpectedly", noRestart.Log);
                Assert.DoesNotContain("Restart application", noRestart.Log);
                // Without restart only the first run's pid is present.
                Assert.Single(noRestart.Marks);
            }
        }

        [Fact]
        public void TermStopsTheServiceAndKillsTheProgramAfterTenSeconds()
        {
            using (Host host = new Host(Restart))
            {
                Assert.True(host.Start(), host.Log);

                // The program would sleep 30 seconds, so a TERM to mono-service must stop it by
                // killing it after 10.
                host.Run("kill", "-TERM " + host.Service.Id);
                Assert.True(host.Service.WaitForExit(20000));
                Assert.Contains("Process was killed " + Path.Combine(host.Dir, "prog.sh") + " after 10 seconds", host.Log);
                // kill -0 fails once the first pid, which exec kept for sleep, is gone.
                Assert.NotEqual(0, host.Run("kill", "-0 " + host.Marks[0]));
                Assert.False(host.Locked);
            }
        }

        [Fact]
        public void StartWithoutServiceNameThrows()
        {
            using (Host host = new Host(Restart))
            {
                String output;
                // Running the exe without a service name argument must fail with the configuration
                // error.
                Assert.NotEqual(0, host.Run("mono", "\"" + Host.Exe + "\"", out output));
                Assert.Contains("ApplicationException: Configuration error. Failed to receive the servicename as an argument", output);
            }
        }
    }
}

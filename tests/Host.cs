using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace DynamicSvc.Tests
{
    /// <summary>
    /// One service of the tests' own: a config folder with a space in its name, a program that
    /// writes its pid to "mark" and sleeps, and an event log folder. All tests share one temporary
    /// registry, so each host has a service name of its own.
    /// </summary>
    public class Host : IDisposable
    {
        static readonly String Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly String Exe = Path.Combine(Bin, "DynamicSvc.exe");
        static readonly String InstallUtil = Path.Combine(Bin, "InstallUtil.exe");
        /// <summary>
        /// One folder per test run, holding the shared registry and every host's root.
        /// </summary>
        static readonly String Temp = Path.Combine(Path.GetTempPath(), "dynamicsvc-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// "Svc" plus 8 hex digits, for example Svc1a2b3c4d, so hosts never clash in the shared
        /// registry.
        /// </summary>
        public readonly String Name = "Svc" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly String Dir, Config;
        readonly String root, lockFile;
        public Process Service;

        static Host()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
        }

        /// <param name="settings">Config elements beside ServiceName, names and ApplicationToRun.</param>
        /// <param name="seconds">How long the program runs before it exits by itself.</param>
        public Host(String settings, int seconds = 30)
        {
            root = Path.Combine(Temp, Name);
            Dir = Path.Combine(root, "my svc");
            Config = Path.Combine(Dir, "svc.xml");
            lockFile = Path.Combine(root, "lock");
            Directory.CreateDirectory(Dir);
            // The script appends its pid to "mark" beside itself and then uses exec, so sleep
            // keeps that pid; tests later probe it with kill -0.
            File.WriteAllText(Path.Combine(Dir, "prog.sh"), "#!/bin/sh\necho $$ >> \"$(dirname \"$0\")/mark\"\nexec sleep " + seconds + "\n");
            Run("chmod", "+x \"" + Path.Combine(Dir, "prog.sh") + "\"");
            // Settings are inserted verbatim, unescaped, so callers must pass well-formed XML.
            File.WriteAllText(Config, "<DynamicServiceConfig><ServiceName>" + Name + "</ServiceName><DisplayName>Display " + Name
                + "</DisplayName><Description>Runs prog.sh</Description><ApplicationToRun>prog.sh</ApplicationToRun>" + settings + "</DynamicServiceConfig>");
        }

        public int InstallUtilRun(String options, out String output)
        {
            return Run("mono", "\"" + InstallUtil + "\" " + options + " \"" + Exe + "\"", out output);
        }

        public void Install()
        {
            String output;
            // A nonzero exit (usage error or any failed installer) becomes an exception carrying
            // the combined output.
            if (InstallUtilRun("\"/Config=" + Config + "\"", out output) != 0)
                throw new InvalidOperationException(output);
        }

        /// <summary>Installs and starts the service; true once the program has run.</summary>
        public bool Start()
        {
            Install();
            // --no-daemon keeps mono-service in the foreground so Service tracks it; the lock file
            // lives in root, whose path has no space.
            Service = Process.Start(Info("mono-service", "--no-daemon \"-l:" + lockFile + "\" \"" + Exe + "\" " + Name));
            // Up to 10 seconds for the first pid to appear in "mark".
            return WaitFor(() => Marks.Length > 0, 10);
        }

        public bool Locked { get { return File.Exists(lockFile); } }

        public String[] Marks
        {
            get
            {
                String mark = Path.Combine(Dir, "mark");
                return File.Exists(mark) ? File.ReadAllLines(mark) : new String[0];
            }
        }

        /// <summary>The messages of all event log entries, oldest first.</summary>
        public String Log
        {
            get
            {
                String dir = Path.Combine(root, "log", "Application");
                // Files are ordered by their number, not as strings, so 10.log follows 9.log
                // instead of 1.log.
                return !Directory.Exists(dir) ? "" : String.Join("\n", Directory.GetFiles(dir, "*.log")
                    .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Select(File.ReadAllText));
            }
        }

        public static RegistryKey Key(String name)
        {
            return Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\" + name);
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 100 ms, up to seconds × 10 times (10 seconds gives 100 polls); the final
            // check counts a condition that turns true during the last sleep.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        ProcessStartInfo Info(String file, String arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Each host logs to its own folder, which Log reads from root/log/Application.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(root, "log");
            return info;
        }

        public int Run(String file, String arguments, out String output)
        {
            using (Process process = Process.Start(Info(file, arguments)))
            {
                // Both pipes are drained asynchronously before waiting, so a child that fills one
                // pipe cannot block forever.
                var standardOutput = process.StandardOutput.ReadToEndAsync();
                var standardError = process.StandardError.ReadToEndAsync();
                // After 60 seconds the child is killed; the second wait lets the kill finish so
                // ExitCode is available.
                if (!process.WaitForExit(60000))
                    process.Kill();
                process.WaitForExit();
                output = standardOutput.Result + standardError.Result;
                return process.ExitCode;
            }
        }

        public int Run(String file, String arguments)
        {
            String output;
            return Run(file, arguments, out output);
        }

        public void Dispose()
        {
            if (Service != null && !Service.HasExited)
                Service.Kill();
            Directory.Delete(root, true);
        }
    }
}

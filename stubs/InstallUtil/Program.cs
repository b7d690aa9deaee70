// Stand-in for Windows' InstallUtil.exe and for the service control manager's CreateService and
// DeleteService, which Mono lacks (shared/HOST.md). It runs the [RunInstaller(true)] installers of
// an assembly and keeps HKLM\System\CurrentControlSet\Services\<name> as the SCM would.
// Usage: mono InstallUtil.exe [/u] /Key=Value ... <assembly>
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Xml;
using Microsoft.Win32;

namespace InstallUtil
{
    /// <summary>
    /// Loads the given assembly, runs every type that is an Installer marked RunInstaller(true)
    /// under one shared InstallContext, and writes or deletes that service's key under
    /// HKLM\System\CurrentControlSet\Services around each run; the exit code is the number of
    /// installers that failed.
    /// </summary>
    static class Program
    {
        static int Main(String[] args)
        {
            bool uninstall = false;
            String assemblyPath = null;
            InstallContext context = new InstallContext();
            foreach (String arg in args)
            {
                // An absolute path such as /tmp/x/DynamicSvc.exe is the assembly, not an option.
                int equals = arg.IndexOf('=');
                String key = arg.Substring(1, (equals < 0 ? arg.Length : equals) - 1);
                // Only options starting with '/' are read and the last path given wins, unlike
                // Windows' InstallUtil, which also takes '-' options and installs every assembly
                // named; no InstallLog files are written either.
                if (!arg.StartsWith("/") || key.Contains("/"))
                    assemblyPath = Path.GetFullPath(arg);
                else if (equals >= 0)
                    context.Parameters[key] = arg.Substring(equals + 1);
                else if (key.ToLower() == "u")
                    uninstall = true;
            }
            if (assemblyPath == null)
            {
                Console.Error.WriteLine("Usage: InstallUtil.exe [/u] /Key=Value ... <assembly>");
                return 1;
            }
            context.Parameters["assemblypath"] = assemblyPath;

            // Always present on Windows.
            RegistryKey services = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Services");
            int failed = 0;
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (runInstaller == null || !runInstaller.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                    continue;

                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                if (!(uninstall ? Uninstall(installer, services) : Install(installer, services, context)))
                    failed++;
            }
            return failed;
        }

        static bool Install(Installer installer, RegistryKey services, InstallContext context)
        {
            // CreateService: Mono's base.Install runs no child installer, so the key is made here.
            String serviceName = ConfiguredServiceName(context.Parameters["config"]);
            RegistryKey service = serviceName == null ? null : services.CreateSubKey(serviceName);
            if (service != null)
                service.SetValue("ImagePath", "\"" + context.Parameters["assemblypath"] + "\"");

            Hashtable state = new Hashtable();
            try
            {
                installer.Install(state);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                try
                {
                    installer.Rollback(state);
                }
                catch (Exception rollbackError)
                {
                    Console.Error.WriteLine(rollbackError.Message);
                }
                if (service != null)
                    services.DeleteSubKeyTree(serviceName, false);
                return false;
            }

            ServiceInstaller serviceInstaller = installer.Installers.OfType<ServiceInstaller>().First();
            ServiceProcessInstaller processInstaller = installer.Installers.OfType<ServiceProcessInstaller>().First();
            service.SetValue("Start", (int)serviceInstaller.StartType);
            service.SetValue("ObjectName", AccountName(processInstaller));
            service.SetValue("Type", 16);
            installer.Commit(state);
            return true;
        }

        static bool Uninstall(Installer installer, RegistryKey services)
        {
            try
            {
                installer.Uninstall(new Hashtable());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return false;
            }
            // DeleteService
            foreach (ServiceInstaller serviceInstaller in installer.Installers.OfType<ServiceInstaller>())
                services.DeleteSubKeyTree(serviceInstaller.ServiceName, false);
            return true;
        }

        static String AccountName(ServiceProcessInstaller processInstaller)
        {
            switch (processInstaller.Account)
            {
                case ServiceAccount.User:
                    return processInstaller.Username;
                case ServiceAccount.LocalSystem:
                    return "LocalSystem";
                default:
                    return @"NT AUTHORITY\" + processInstaller.Account;
            }
        }

        /// <summary>
        /// Null when the /Config file cannot be read; the installer then reports its own error.
        /// </summary>
        static String ConfiguredServiceName(String configFile)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                using (XmlReader reader = XmlReader.Create(configFile))
                    document.Load(reader);
                return document.DocumentElement["ServiceName"].InnerText;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

/*
 * Installs, commits, rolls back and uninstalls a Windows service whose settings come from the XML
 * file named by the Config installer parameter. Each phase first reloads that file, so the child
 * installers carry the account, start type, name and descriptions before the base class acts on
 * them. After the base install has created the service, Install edits the service's registry key
 * directly. It sets the descriptions, stores the quoted program path and the restart flag under
 * Parameters, and appends the quoted service name to ImagePath; Service and Program later read
 * these values back.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.ComponentModel;
using System.ServiceProcess;

namespace DynamicSvc
{
    // Set the runInstaller so that the Installutil.exe includes it into the installer
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private DynamicServiceConfig _DynamicServiceConfig;
        private ServiceProcessInstaller serviceHostProcessInstaller;
        private ServiceInstaller serviceHostInstaller;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();         
        }

        public override void Install(IDictionary stateSaver)
        {
            // An empty result makes ReadConfigurationFile throw, which aborts the install before
            // anything is written.
            String strConfigFile = GetContextParameter("Config");
            ReadConfigurationFile(strConfigFile);

            // The base call creates the service from the child installers, so the service's
            // registry key exists only after this line.
            base.Install(stateSaver);

            RegistryKey system = Registry.LocalMachine.OpenSubKey("System");
            RegistryKey currentControlSet = system.OpenSubKey("CurrentControlSet");
            RegistryKey services = currentControlSet.OpenSubKey("Services");
            RegistryKey service = services.OpenSubKey(serviceHostInstaller.ServiceName, true);
            service.SetValue("Description", serviceHostInstaller.Description);
            service.SetValue("DisplayName", serviceHostInstaller.DisplayName);

            RegistryKey parameters = service.CreateSubKey("Parameters");
            // Service.ReadArguments reads this back each time it starts the child.
            parameters.SetValue("Arguments", _DynamicServiceConfig.ApplicationToRun);
            // Stored as 1 or 0 because Service compares the value's text with "1".
            parameters.SetValue("RestartOnUnplannedShutdown", _DynamicServiceConfig.ThrowOnUnPlannedShutdown ? 1 : 0);

            // Example: for service name Foo, a space and "Foo" are added to the end of the stored
            // command line, so Program.Main receives Foo as args[0].
            String strImagePath = service.GetValue("ImagePath") + " \"" + serviceHostInstaller.ServiceName + "\"";
            service.SetValue("ImagePath", strImagePath);
        }

        public override void Commit(IDictionary savedState)
        {
            // Commit and Rollback reload the configuration only so that the child installers hold
            // the same settings as during Install before the base call runs.
            String strConfigFile = GetContextParameter("Config");
            ReadConfigurationFile(strConfigFile);

            base.Commit(savedState);
        }
        public override void Uninstall(IDictionary savedState)
        {
            String strConfigFile = GetContextParameter("Config");
            ReadConfigurationFile(strConfigFile);

            RegistryKey system = Registry.LocalMachine.OpenSubKey("System");
            RegistryKey currentControlSet = system.OpenSubKey("CurrentControlSet");
            RegistryKey services = currentControlSet.OpenSubKey("Services");
            // The service name comes from the reloaded configuration, so uninstalling needs the
            // same configuration file that was used to install.
            RegistryKey service = services.OpenSubKey(serviceHostInstaller.ServiceName, true);

            if (service != null)
            {
                // Parameters is removed before base.Uninstall deletes the service itself.
                service.DeleteSubKeyTree("Parameters");
            }

            base.Uninstall(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            String strConfigFile = GetContextParameter("Config");
            ReadConfigurationFile(strConfigFile);
            base.Rollback(savedState);
        }


        public String GetContextParameter(String key)
        {
            // Context.Parameters gives null for an absent key; the exception from ToString is
            // caught, and the method returns an empty string instead.
            String sValue = "";
            try
            {
                sValue = Context.Parameters[key].ToString();
            }
            catch
            {
                sValue = "";
            }
            return sValue;
        }

        /// <summary>
        /// Loads the XML into _DynamicServiceConfig and copies its settings onto the two child
        /// installers. It throws FileNotFoundException for an empty name or a missing file, and
        /// FieldAccessException when deserialization yields null.
        /// </summary>
        private void ReadConfigurationFile(String configurationFile) 
        {
            String startUpPath = "";

            if (configurationFile.Length == 0)
            {
                throw new FileNotFoundException("/Config={xml} filename not specificed");
            }

            if (!File.Exists(configurationFile))
            {
                throw new FileNotFoundException("Missing configuration file: " + configurationFile);
            }

            FileInfo configFile = new FileInfo(configurationFile);
            String directoryName = configFile.Directory.FullName;
            // The config file's directory with a trailing separator, used below to resolve a
            // relative ApplicationToRun.
            startUpPath = directoryName + System.IO.Path.DirectorySeparatorChar;
            FileStream openFileStream = File.OpenRead(configurationFile);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(DynamicServiceConfig));
            // DTDs are rejected and no external resources are resolved while reading.
            XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (openFileStream)
                _DynamicServiceConfig = xmlSerializer.Deserialize(XmlReader.Create(openFileStream, readerSettings)) as DynamicServiceConfig;

            if (_DynamicServiceConfig == null)
            {
                throw new FieldAccessException("File is not a configuration file");
            }

            // An unmatched AccountType leaves Account at the value already set, which is
            // LocalService on a new instance.
            switch (_DynamicServiceConfig.AccountType.ToLower())
            {
                case "user":
                    serviceHostProcessInstaller.Account = ServiceAccount.User;
                    serviceHostProcessInstaller.Username = _DynamicServiceConfig.Username;
                    serviceHostProcessInstaller.Password = _DynamicServiceConfig.Password;
                    break;

                case "localsystem":
                    serviceHostProcessInstaller.Account = ServiceAccount.LocalSystem;
                    break;

                case "localservice":
                    serviceHostProcessInstaller.Account = ServiceAccount.LocalService;
                    break;

                case "networkservice":
                    serviceHostProcessInstaller.Account = ServiceAccount.NetworkService;
                    break;
            }

            if (_DynamicServiceConfig.Manual)
                serviceHostInstaller.StartType = ServiceStartMode.Manual;
            else
                serviceHostInstaller.StartType = ServiceStartMode.Automatic;

            // A path that exists relative to the current directory becomes absolute; any other
            // path is taken as relative to the config file. Example: config C:\svc\app.xml with
            // ApplicationToRun worker.exe, not found in the current directory, gives
            // C:\svc\worker.exe.
            if (File.Exists(_DynamicServiceConfig.ApplicationToRun))
            {
                FileInfo full = new FileInfo(_DynamicServiceConfig.ApplicationToRun);
                _DynamicServiceConfig.ApplicationToRun = full.FullName;
            }
            else
            {
                _DynamicServiceConfig.ApplicationToRun = startUpPath + _DynamicServiceConfig.ApplicationToRun;
            }

            // Stored quoted; Service takes the quotes off before it hands the path to Process.
            _DynamicServiceConfig.ApplicationToRun = "\"" + _DynamicServiceConfig.ApplicationToRun + "\"";
            // This name decides which registry key Install and Uninstall open.
            serviceHostInstaller.ServiceName = _DynamicServiceConfig.ServiceName;
            serviceHostInstaller.Description = _DynamicServiceConfig.Description;
            serviceHostInstaller.DisplayName = _DynamicServiceConfig.DisplayName;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceHostProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceHostInstaller = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceHostProcessInstaller
            // 
            this.serviceHostProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.serviceHostProcessInstaller.Password = null;
            this.serviceHostProcessInstaller.Username = null;

            // 
            // serviceHostInstaller
            // 
            this.serviceHostInstaller.ServiceName = "Service1";

            // ProjectInstaller
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                                                                                      this.serviceHostProcessInstaller,
                                                                                      this.serviceHostInstaller
                                                                                  });
        }

        #endregion Component Designer generated code
    }
}

/*
 * Holds one service's settings as XmlSerializer reads them from the installer's XML file, where
 * each public read/write property maps to an element of the same name. ProjectInstaller applies
 * these settings to its service installers and writes some of them to the registry, and Service
 * reads those values back at run time.
 */
using System;

namespace DynamicSvc
{
    [Serializable]
    public class DynamicServiceConfig
    {
        private String _ServiceName;
        public String ServiceName
        {
            get { return _ServiceName; }
            set { _ServiceName = value; }
        }

        private String _Description;
        public String Description
        {
            get { return _Description; }
            set { _Description = value; }
        }

        private String _DisplayName;
        public String DisplayName
        {
            get { return _DisplayName; }
            set { _DisplayName = value; }
        }

        private bool _Manual;
        public bool Manual
        {
            get { return _Manual; }
            set { _Manual = value; }
        }

        private String _Username;
        public String Username
        {
            get { return _Username; }
            set { _Username = value; }
        }

        private String _Password;
        public String Password
        {
            get { return _Password; }
            set { _Password = value; }
        }

        private String _ApplicationToRun;
        public String ApplicationToRun
        {
            get { return _ApplicationToRun; }
            set { _ApplicationToRun = value; }
        }

        /// <summary>
        /// Matched case-insensitively against user, localsystem, localservice and networkservice;
        /// Username and Password are applied only for user.
        /// </summary>
        private String _AccountType;
        public String AccountType
        {
            get { return _AccountType; }
            set { _AccountType = value; }
        }

        /// <summary>
        /// Written under the service's Parameters key as RestartOnUnplannedShutdown, with 1 for
        /// true and 0 for false.
        /// </summary>
        public bool ThrowOnUnPlannedShutdown { get; set; }

    }
}

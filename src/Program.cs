/*
 * Runs the Service class under the name given as the first command-line argument, which the
 * installer appends to the service's command line; with no argument, startup throws before the
 * service runs.
 */
using System.ServiceProcess;
using System;

namespace DynamicSvc
{
    static class Program
    {
        /// <summary>
        /// Shared with Service, which names its wait handle after it and may replace it from start
        /// parameters.
        /// </summary>
        public static string ServiceName { get; set; }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(String[] args)
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new Service() };
            if (args.Length == 0)
                throw new ApplicationException("Configuration error. Failed to receive the servicename as an argument");

            ServicesToRun[0].ServiceName = args[0];
            Program.ServiceName = args[0];
            ServiceBase.Run(ServicesToRun);
        }
    }
}

/*
 * Runs as the Windows service and keeps one child program running. OnStart opens or creates a
 * manual-reset wait handle named after the service; StartProcess then reads the program path from
 * the service's Parameters registry key and launches it. When the child exits, process_Exited uses
 * that handle to tell a requested stop from an unplanned exit. It then restarts the child or stops
 * the service, depending on the RestartOnUnplannedShutdown registry value. OnStop and OnShutdown
 * both go through StopProcess, which signals the handle, waits up to ten seconds for the child and
 * kills it if it is still running.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;


namespace DynamicSvc
{
    public class Service : ServiceBase
    {
        /// <summary>
        /// The current child; it is replaced on each restart, and the previous instance is disposed
        /// first.
        /// </summary>
        private Process _ExeProcess;
        /// <summary>
        /// Signaled only by StopProcess. Because it is manual-reset and nothing here resets it,
        /// once it is set every later wait on it returns true at once.
        /// </summary>
        private EventWaitHandle _EventWaitHandle;

        /// <summary>
        /// Set only when the registry value exists; otherwise it keeps its last value, which is
        /// false on a new instance.
        /// </summary>
        private bool RestartOnUnplannedShutdown { get; set; }

        public string processName;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        public Service()
        {
            InitializeComponent();         
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Start parameters come from the service controller, not from Main; when given,
                // the first one replaces Program.ServiceName and so names the wait handle.
                if (args.Length != 0)
                {
                    EventLog.WriteEntry(this.ServiceName, String.Format("Starting Service: {0}", args[0]), EventLogEntryType.Information);
                    Program.ServiceName = args[0];
                }
                else
                {
                    EventLog.WriteEntry(this.ServiceName, String.Format("Starting Service: no arguments {0}", Program.ServiceName), EventLogEntryType.Information);
                }

	            // Opening an existing handle of the same name reuses it, including its signaled
	            // state; when none exists, the catch creates one unsignaled.
	            _EventWaitHandle = EventWaitHandle.OpenExisting(Program.ServiceName);

            }
            catch (WaitHandleCannotBeOpenedException)
            {
                _EventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, Program.ServiceName );
            }

	        StartProcess();
        }

        private void StartProcess()
        {
            if (_ExeProcess != null)
                _ExeProcess.Dispose();
            _ExeProcess = new Process();
            // The path is read from the registry on every start, so a changed Arguments value
            // takes effect at the next restart.
            _ExeProcess.StartInfo.FileName = ReadArguments().Trim('"');
            _ExeProcess.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
            // Refreshes RestartOnUnplannedShutdown from the registry before each launch.
            GetRestartOnUnplannedShutdown();
            EventLog.WriteEntry(this.ServiceName, String.Format("Starting Service: {0}", _ExeProcess.StartInfo.FileName), EventLogEntryType.Information);

            if (_ExeProcess.Start())
            {
                // The handler is attached only after a successful start, and Exited fires only
                // once EnableRaisingEvents is true.
                _ExeProcess.Exited += process_Exited;
                _ExeProcess.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Raised when the child exits. If the handle becomes signaled within 100 ms, a stop was
        /// requested, so the handler only logs and returns without trying a restart.
        /// </summary>
        private void process_Exited(object sender, EventArgs e)
        {
            if (_EventWaitHandle.WaitOne(100))
            {
                EventLog.WriteEntry(
                    this.ServiceName, "Child-process did not shutdown gracefully: " 
                    + "\nPlease check Application Logs for details" 
                    + "\nExeName=" + _ExeProcess.StartInfo.FileName,
                    EventLogEntryType.Error);

                return;
            }

            EventLog
                .WriteEntry(this.ServiceName, "Child-process terminated unexpectedly: " 
                    + "\nPlease check Application Logs for details"
                    + "\nExeName=" + _ExeProcess.StartInfo.FileName, 
                    EventLogEntryType.Error);

            // Without restart, Stop ends the service; OnStop then finds the child already exited
            // and does not wait.
            if (this.RestartOnUnplannedShutdown)
            {
                EventLog.WriteEntry(this.ServiceName,
                                            "Restart application because RestartOnUnplannedShutdown is True."
                                            + "\nExeName=" + this._ExeProcess.StartInfo.FileName,
                                            EventLogEntryType.Error);
                // Waits 6 seconds before restarting, so a program that fails at once does not
                // restart in a tight loop. A stop requested during the wait cancels the restart.
                if (!_EventWaitHandle.WaitOne(6000))
                    StartProcess();
            }
            else
                this.Stop();
        }

        /// <summary>
        /// Unsubscribing before Set keeps this deliberate exit from reaching process_Exited.
        /// </summary>
        private void StopProcess()
        {
            _ExeProcess.EnableRaisingEvents = false;
            _ExeProcess.Exited -= process_Exited;
            _EventWaitHandle.Set();

            int nWait = 100; // 100 * 100 = 10000 = 10 seconds
            // The loop ends as soon as the child exits, so a prompt exit is not held for the full
            // wait.
            while (!_ExeProcess.HasExited && nWait > 0)
            {
                Thread.Sleep(100);
                nWait--;
            }

            if (!_ExeProcess.HasExited)
            {
                EventLog.WriteEntry(this.ServiceName, String.Format("Process was killed {0} after 10 seconds", _ExeProcess.StartInfo.FileName), EventLogEntryType.Error);
                _ExeProcess.Kill();
            }
        }
        protected override void OnStop()
        {
            try
            {
                // Exceptions are written to the event log as message and stack trace instead of
                // being passed on.
                this.StopProcess();
            }
            catch (Exception E)
            {
                EventLog.WriteEntry(this.ServiceName,
                    E.Message);
                EventLog.WriteEntry(this.ServiceName,
                    E.StackTrace);
            }
            finally
            {
            }
        }

        protected override void OnShutdown()
        {
            try
            {
                // Takes the same stop path as OnStop, here when the system shuts down.
                this.StopProcess();
            }
            catch (Exception E)
            {
                EventLog.WriteEntry(this.ServiceName,
                    E.Message);
                EventLog.WriteEntry(this.ServiceName,
                    E.StackTrace);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Opens the Parameters subkey of this service's key under CurrentControlSet\Services
        /// read-only and returns the Arguments value the installer wrote, still quoted.
        /// </summary>
        protected String ReadArguments()
        {
            RegistryKey system = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System");
            RegistryKey currentControlSet = system.OpenSubKey("CurrentControlSet");
            RegistryKey services = currentControlSet.OpenSubKey("Services");
            RegistryKey service = services.OpenSubKey(this.ServiceName);
            RegistryKey parameters = service.OpenSubKey("Parameters");
            String arguments = (String)parameters.GetValue("Arguments");
            parameters.Close(); service.Close(); services.Close(); currentControlSet.Close(); system.Close();

            return arguments;
        }

        protected bool GetRestartOnUnplannedShutdown()
        {
            RegistryKey system = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System");
            RegistryKey currentControlSet = system.OpenSubKey("CurrentControlSet");
            RegistryKey services = currentControlSet.OpenSubKey("Services");
            RegistryKey service = services.OpenSubKey(this.ServiceName);
            RegistryKey parameters = service.OpenSubKey("Parameters");
            Object argvalue = parameters.GetValue("RestartOnUnplannedShutdown");
            parameters.Close(); service.Close(); services.Close(); currentControlSet.Close(); system.Close();
            if (argvalue == null)
                return false;

            // The installer writes an integer, so 1 gives the text "1" and true, while 0 gives
            // false.
            RestartOnUnplannedShutdown = argvalue.ToString() == "1";
            return RestartOnUnplannedShutdown;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing && (components != null) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion Component Designer generated code
    }
}

/*
 * Registers and removes the AD FS multi-factor adapter by running Register.ps1 or Unregister.ps1
 * from the executable's folder, in a PowerShell runspace whose execution policy is bypassed. After
 * a successful registration, it sends an application-init request through the two-factor SDK with
 * the system token, secret key and fail mode. Failures are written to the console and, when an
 * event log is given, to it as well. The public entry points turn failures into process exit codes
 * instead of rethrowing them.
 */
using ADFS_Plugin.ADFSAdapters;
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using log4net;
using System.Diagnostics;
using Microsoft.PowerShell;
using Rublon.Sdk.TwoFactor.API;
using Rublon.Sdk.TwoFactor;
using Rublon.Sdk.Core;

namespace InstallTools.Actions
{
    public static class InstallActions
    {
        private static ILog log = LogManager.GetLogger(typeof(Program));

        public static void RegisterADFSModule(EventLog eventLog, AddADFSModule opt)
        {
            try
            {
                LogEvent("Registering Norrora for AD FS",
                    EventLogEntryType.Information, eventLog);
                // Runs first: if the script fails it throws, so the init request below is never
                // sent and the catch exits with code 1.
                RegisterPlugin(eventLog, opt.RegistrationStateDirectory);
                // The comparison is case-sensitive: "bypass" gives True, while "Bypass" or "deny"
                // give False. The bool is sent as its text, "True" or "False", and the UPN flag is
                // always sent as "False".
                bool failmode = opt.FailMode == "bypass";
                PerformAppInitRequestToCore(eventLog, opt.SystemToken, opt.SecretKey, failmode.ToString(), false.ToString(), opt.API);
            }
            catch (Exception ex)
            {
                LogEvent("Error occurred while adding Norrora AD FS: " + ex.ToString(),
                   EventLogEntryType.Error, eventLog);
                System.Environment.Exit(ExitCodes.EXIT_ERROR_OnRegister);
            }
        }

        public static void PerformAppInitRequestToCore(EventLog _eventLog, string systemToken, string key, string failmode, string sendUpn, string api)
        {
            try
            {
                new AppInit(
                     new Rublon.Sdk.TwoFactor.Rublon(systemToken, key, api, "", 0, "", "", 0),
                     Constants.CurrentVersion, failmode, sendUpn, systemToken, key).Perform();
            }
            catch (Exception ex)
            {
                // Errors here are only written to the event log, when there is one, and are never
                // rethrown, so a failed init request does not change the installer's exit code.
                if (_eventLog != null)
                    _eventLog.WriteEntry("CheckApplicationError: " + ex.Message, EventLogEntryType.Error);
            }
        }

        private static void RegisterPlugin(EventLog eventLog, string registrationStateDirectory)
        {
            try
            {
                using (Runspace runspace = CreateInstallationRunspace())
                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    string registerScriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Register.ps1");
                    string adapterAssemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ADFS-Plugin.dll");

                    powerShell.AddCommand(registerScriptPath);
                    powerShell.AddParameter("AssemblyPath", adapterAssemblyPath);
                    powerShell.AddParameter("StateDirectory", registrationStateDirectory);
                    // HadErrors is checked instead of relying on exceptions, because errors a
                    // script writes to its error stream do not make Invoke throw.
                    powerShell.Invoke();

                    if (powerShell.HadErrors)
                    {
                        throw new InvalidOperationException("AD FS provider registration failed.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the cause here, then rethrows so the public caller can log again and choose
                // the exit code.
                LogEvent("Error during Registering adapter: " + ex.Message,
                   EventLogEntryType.Error, eventLog);
                throw;
            }
        }

        private static void UnregisterPlugin(EventLog eventLog)
        {
            try
            {
                using (Runspace runspace = CreateInstallationRunspace())
                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    string unregisterScriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Unregister.ps1");

                    powerShell.AddCommand(unregisterScriptPath);
                    powerShell.Invoke();

                    if (powerShell.HadErrors)
                    {
                        throw new InvalidOperationException("AD FS provider unregistration failed.");
                    }
                }
            }
            catch (Exception ex)
            {
                LogEvent("Error during Unregistering adapter: " + ex.Message,
                   EventLogEntryType.Error, eventLog);
                throw;
            }
        }
        /// <summary>
        /// Opens a runspace with the default session state but with the execution policy set to
        /// Bypass, so the scripts run whatever policy the machine has. The caller owns the returned
        /// open runspace; if Open fails, the runspace is disposed here before the exception
        /// propagates.
        /// </summary>
        private static Runspace CreateInstallationRunspace()
        {
            var state = InitialSessionState.CreateDefault();
            state.ExecutionPolicy = ExecutionPolicy.Bypass;

            var runspace = RunspaceFactory.CreateRunspace(state);
            try
            {
                runspace.Open();
                return runspace;
            }
            catch
            {
                runspace.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Logs through log4net rather than the event log. Any failure, already written to the
        /// event log by UnregisterPlugin, ends the process with exit code 2.
        /// </summary>
        public static void RemoveADFSModule(EventLog eventLog)
        {
            try
            {
                log.Info("Unregistring plugin");
                UnregisterPlugin(eventLog);
            }
            catch (Exception ex)
            {
                log.Error("Error occurred while removing Norrora AD FS", ex);
                System.Environment.Exit(ExitCodes.EXIT_ERROR_OnUnRegister);
            }
        }

        /// <summary>
        /// Always echoes the message to the console; with a null event log the event entry is
        /// skipped, so callers can run without one.
        /// </summary>
        public static void LogEvent(String message, EventLogEntryType type, EventLog _eventLog)
        {
            Console.WriteLine(message);
            if (_eventLog == null)
                return;
            _eventLog.WriteEntry(message, type);
        }
    }
}

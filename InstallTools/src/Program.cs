/*
 * Entry point of the installer: it prepares the Windows event log, then parses the arguments into
 * one of four verbs and dispatches to that verb's action. Actions may end the process themselves
 * with their own exit codes. Otherwise a parse failure exits with 3, an exception escaping an
 * action exits with 5, and a normal return gives 0.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using log4net;
using ADFS_Plugin.ADFSAdapters;
using CommandLine;
using Rublon.Sdk.TwoFactor.API;
using System.Management.Automation.Runspaces;


using InstallTools.Actions;

namespace InstallTools
{
    class Program
    {
        private static EventLog _eventLog;


        const string EVENT_LOG = "Installer for Norrora for AD FS";
        const string EVENT_SOURCE = "Installer for Norrora for AD FS";

        static void Main(string[] args)
        {
            // Runs outside the try, so a failure while creating the event source escapes the
            // exit-code handling below.
            _eventLog = InitEventLog();
            try
            {
                Parser.Default.ParseArguments<AddADFSModule, RemoveADFSModuleOptions, CheckForADFS, SecretSessionKeyOperations>(args)
                       .WithParsed<AddADFSModule>(addOptions =>
                       {
                           InstallActions.RegisterADFSModule(_eventLog, addOptions);
                       })
                       .WithParsed<RemoveADFSModuleOptions>(removeOptions =>
                       {
                           InstallActions.RemoveADFSModule(_eventLog);
                       })
                       .WithParsed<CheckForADFS>(checkOptions =>
                       {
                           checkOptions.Run();
                       })
                       .WithParsed<SecretSessionKeyOperations>(opt =>
                       {
                           opt.Run();
                       })
                       .WithNotParsed(errors =>
                       {
                           System.Environment.Exit(ExitCodes.EXIT_COMMAND_LINE_PARSING_ERROR);
                       });
            }
            catch (Exception)
            {
                System.Environment.Exit(ExitCodes.EXIT_ERROR);
            }
        }

        public static EventLog InitEventLog()
        {
            // Creating an event source needs administrative rights. It is done when either the log
            // or the source is missing, and later runs reuse them.
            if (!EventLog.Exists(EVENT_LOG) || !EventLog.SourceExists(EVENT_SOURCE))
            {
                EventLog.CreateEventSource(new EventSourceCreationData(EVENT_SOURCE, EVENT_LOG));
            }

            _eventLog = new EventLog(EVENT_LOG, ".", EVENT_SOURCE);
            if (_eventLog != null)
            {
                _eventLog.Source = EVENT_SOURCE;
                LogEvent("Event Log source for Norrora added",
                    EventLogEntryType.Information);
            }
            return _eventLog;
        }
        /// <summary>
        /// Writes to the console without a trailing newline, then to the event log once one has
        /// been set.
        /// </summary>
        public static void LogEvent(String message, EventLogEntryType type)
        {
            Console.Write(message);
            if (_eventLog == null)
                return;
            _eventLog.WriteEntry(message, type);
        }
    }
}

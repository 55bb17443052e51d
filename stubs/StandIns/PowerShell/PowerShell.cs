// Stand-in for PowerShell's hosting API (System.Management.Automation), which has no runtime for net48 on
// Mono. It cannot run PowerShell: Invoke checks the runspace and the script file and prints what it would run.
using Microsoft.PowerShell;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;

namespace Microsoft.PowerShell
{
    public enum ExecutionPolicy
    {
        Bypass
    }
}

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// The settings a runspace starts with.
    /// </summary>
    public class InitialSessionState
    {
        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        public ExecutionPolicy ExecutionPolicy { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace();
        }
    }

    /// <summary>
    /// Where commands run; only an open runspace runs them.
    /// </summary>
    public class Runspace : IDisposable
    {
        internal bool IsOpen { get; private set; }

        public void Open()
        {
            IsOpen = true;
        }

        public void Dispose()
        {
            IsOpen = false;
        }
    }
}

namespace System.Management.Automation
{
    /// <summary>
    /// One command with its parameters, run in a runspace.
    /// </summary>
    public class PowerShell : IDisposable
    {
        private string command;
        private readonly List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace { get; set; }

        public bool HadErrors { get; private set; }

        public PowerShell AddCommand(string cmdlet)
        {
            command = cmdlet;
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            parameters.Add(new KeyValuePair<string, object>(parameterName, value));
            return this;
        }

        /// <summary>
        /// A script that does not exist is an error, as PowerShell reports an unknown command.
        /// </summary>
        public void Invoke()
        {
            if (Runspace == null || !Runspace.IsOpen)
                throw new InvalidOperationException("The runspace is not open.");
            if (!File.Exists(command))
            {
                HadErrors = true;
                Console.Error.WriteLine("The term '" + command + "' is not recognized as the name of a script file.");
                return;
            }
            Console.WriteLine("PowerShell stand-in would run: " + command + string.Concat(parameters.Select(p => " -" + p.Key + " '" + p.Value + "'")));
        }

        public void Dispose()
        {
        }
    }
}

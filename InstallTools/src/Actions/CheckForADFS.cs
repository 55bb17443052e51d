namespace InstallTools.Actions
{
    using CommandLine;
    using Microsoft.Win32;
    /// <summary>
    /// Exits with EXIT_TRUE when AD FS is installed, that is when its registry key
    /// HKLM\SOFTWARE\Microsoft\ADFS exists, and with EXIT_FALSE when not.
    /// </summary>
    [Verb("checkADFS", HelpText = "Checks whether AD FS is installed")]
    class CheckForADFS
    {
        internal void Run()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ADFS"))
            {
                System.Environment.Exit(key != null ? ExitCodes.EXIT_TRUE : ExitCodes.EXIT_FALSE);
            }
        }
    }
}

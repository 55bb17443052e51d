namespace InstallTools.Actions
{
    using CommandLine;
    /// <summary>
    /// Run has an empty body, so this verb currently exits with code zero without checking
    /// anything.
    /// </summary>
    [Verb("checkADFS", HelpText = "Checks whether AD FS is installed")]
    class CheckForADFS
    {
        internal void Run()
        {
        }
    }
}

/*
 * Declares the removeADFSModule verb, which takes no options and triggers adapter unregistration.
 */
using CommandLine;

namespace InstallTools.Actions
{
    [Verb("removeADFSModule", HelpText = "Removes AD FS MFA module to the AD FS")]
    public class RemoveADFSModuleOptions
    {

    }

}

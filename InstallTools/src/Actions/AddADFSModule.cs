/*
 * Declares the options of the addADFSModule verb. The command-line parser fills them, and Program
 * passes them to InstallActions.RegisterADFSModule. All five options are required.
 */
using CommandLine;
namespace InstallTools.Actions
{
    [Verb("addADFSModule", HelpText = "Adds AD FS MFA module to the AD FS")]
    public class AddADFSModule
    {
        [Option('t', "systemToken", Required = true)]
        public string SystemToken { get; set; }

        [Option('k', "secretKey", Required = true)]
        public string SecretKey { get; set; }

        /// <summary>
        /// Only the exact, lower-case text "bypass" turns bypass on.
        /// </summary>
        [Option('f', "failMode", Required = true)]
        public string FailMode { get; set; }

        [Option('a', "api", Required = true)]
        public string API { get; set; }

        [Option('r', "registrationState", Required = true)]
        public string RegistrationStateDirectory { get; set; }
    }
}

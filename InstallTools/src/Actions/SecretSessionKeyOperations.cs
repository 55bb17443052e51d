/*
 * Handles the secretSessionKey verb: for the generate operation it creates a new random key and
 * stores it as a string value in the local machine registry. Program calls Run after parsing.
 * Failures are logged through log4net and end the process with exit code 4.
 */
using System;
using Microsoft.Win32;
using log4net;
using CommandLine;

namespace InstallTools.Actions
{
    [Verb("secretSessionKey", HelpText = "Operations related to secret session key")]
    public class SecretSessionKeyOperations
    {
        private ILog log = LogManager.GetLogger(typeof(SecretSessionKeyOperations));

        [Option('o', "operation", Required = true, HelpText = "supported operations:\n"+
                                                                " generate - generates new secret session key and places it under given registry key\n")]
        public string OperationType { get; set; }


        [Option('r', "registryKey", Required = true, HelpText = "registry key value")]
        public string RegistryKey { get; set; }


        [Option('n', "registrySubKeyName", Required = true, HelpText = "registry sub key name")]
        public string SubKeyName { get; set; }

        internal void Run()
        {
            try
            {
                // The comparison ignores case, so "Generate" also works; any other operation does
                // nothing and the process ends normally.
                if (OperationType.ToLower() == "generate")
                {
                    GenerateAndSetSessionKeyInRegistry();
                }
            }
            catch (Exception ex)
            {
                log.Error("Operation failed.", ex);
                System.Environment.Exit(ExitCodes.EXIT_FALSE);
            }
        }

        private void GenerateAndSetSessionKeyInRegistry() {

            log.InfoFormat("Generating secret session key and placing it under: {0} ", RegistryKey);
            string sessionSecretKey = SecretSessionKeyGenerator.GenerateKey();
            log.InfoFormat("Opening registry key");
            log.Info("Saving key in a registry");
            // Builds a full path such as HKEY_LOCAL_MACHINE\SOFTWARE\Example. Registry.SetValue
            // creates the key if it is missing, and SubKeyName becomes the name of the value, not
            // of a subkey.
            Registry.SetValue(Registry.LocalMachine.Name + @"\" + RegistryKey, SubKeyName, sessionSecretKey, RegistryValueKind.String);

        }

        
    }
}

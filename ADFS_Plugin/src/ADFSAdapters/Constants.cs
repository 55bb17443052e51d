/*
 * Holds the registry key path for the plugin's settings and a version string read from the
 * executing assembly.
 */
using System;
using System.Reflection;

namespace ADFS_Plugin.ADFSAdapters
{
    public class Constants
    {
        public static readonly string BASE_REGISTRY_PATH = @"SOFTWARE\Rublon\ADFS";

        public static string CurrentVersion
        {
            get
            {
                return string.Format("{0}.{1}.{2}", Assembly.GetExecutingAssembly().GetName().Version.Major,
                    Assembly.GetExecutingAssembly().GetName().Version.Minor,
                    Assembly.GetExecutingAssembly().GetName().Version.Build
                    );
            }
        }
    }

}

/*
 * Reports the program's base folder from the current application domain, and reads the version,
 * build number and installation id from the appSettings of the program's configuration file.
 */
using System;
using System.Configuration;

namespace LANDETRO.FaxMaker.Common
{
    /// <summary>
    /// The suite's root directory (the program's folder) and its installation details
    /// </summary>
    public static class FMDirectory
    {
        public static string GetRootDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static string GetVersion()
        {
            // Returns null when the key is absent from appSettings, as do the build number and
            // installation id lookups.
            return ConfigurationManager.AppSettings["Version"];
        }

        public static string GetBuildNumber()
        {
            return ConfigurationManager.AppSettings["BuildNumber"];
        }

        public static string GetInstallationId()
        {
            return ConfigurationManager.AppSettings["InstallationId"];
        }
    }
}

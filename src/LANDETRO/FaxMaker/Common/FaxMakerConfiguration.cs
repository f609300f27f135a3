/*
 * Reads the licence key from appSettings and wraps the ConfigurationRules connection string in an
 * IConnectionString. Its URI keeps only the host and the database, so the location can be shown
 * without the credentials carried in the full string.
 */
using LANDETRO.FaxMaker.Common.ConnectionStrings;
using System.Configuration;
using System.Data.Common;

namespace LANDETRO.FaxMaker.Common.ConnectionStrings
{
    public interface IConnectionString
    {
        /// <summary>
        /// Server and database, without the credentials
        /// </summary>
        string URI { get; }
        string ConnectionString { get; }
    }
}

namespace LANDETRO.FaxMaker.Common
{
    /// <summary>
    /// The suite's configuration: licence key and database connections
    /// </summary>
    public static class FaxMakerConfiguration
    {
        public static string GetLicenseKey()
        {
            return ConfigurationManager.AppSettings["LicenseKey"];
        }

        /// <returns>null when the ConfigurationRules connection is not configured</returns>
        public static IConnectionString GetConfigurationRulesConnection()
        {
            var setting = ConfigurationManager.ConnectionStrings["ConfigurationRules"];
            // Returns null when the named connection string is absent, so callers must check for
            // null before using the result.
            return setting == null ? null : new ConfiguredConnection(setting.ConnectionString);
        }

        private class ConfiguredConnection : IConnectionString
        {
            public ConfiguredConnection(string connectionString)
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                // Example: "Host=db1;Database=rules;Username=u;Password=p" gives "db1/rules". The
                // builder's indexer throws when a key is missing, so a string without Host or
                // Database fails here.
                URI = string.Format("{0}/{1}", builder["Host"], builder["Database"]);
                ConnectionString = connectionString;
            }

            public string URI { get; private set; }
            public string ConnectionString { get; private set; }
        }
    }
}

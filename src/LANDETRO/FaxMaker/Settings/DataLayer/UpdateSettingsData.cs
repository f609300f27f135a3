/*
 * Reads and writes the single update-settings row, id 1, of a PostgreSQL table through Npgsql,
 * mapping its four columns onto UpdatesConfiguration; the Updates list is not stored. The
 * constructor opens a connection that stays open for every later call until Dispose. Code outside
 * the assembly gets an instance through FactoryDataConnection, because the class itself is
 * internal.
 */
using Npgsql;
using System;
using System.Linq;

namespace LANDETRO.FaxMaker.Settings.DataLayer
{
    /// <summary>
    /// Persistent storage of the update settings
    /// </summary>
    public interface IUpdateSettingsData : IDisposable
    {
        UpdatesConfiguration GetUpdateSettings();
        bool SaveUpdateSettings(UpdatesConfiguration updateSettings);
    }

    /// <summary>
    /// The update settings row of the configuration database (schema.sql)
    /// </summary>
    internal class UpdateSettingsData : IUpdateSettingsData
    {
        private readonly NpgsqlConnection connection;

        public UpdateSettingsData(string connectionString)
        {
            connection = new NpgsqlConnection(connectionString);
            connection.Open();
        }

        public UpdatesConfiguration GetUpdateSettings()
        {
            // Columns are read by position 0 to 3, so the SELECT list order must match the reader
            // calls below.
            using (var command = new NpgsqlCommand("SELECT new_updates_notifications, updates_installed_notifications, notify_administrators, notification_recipients FROM update_settings WHERE id = 1", connection))
            using (var reader = command.ExecuteReader())
            {
                reader.Read();
                return new UpdatesConfiguration
                {
                    NewUpdatesNotifications = reader.GetBoolean(0),
                    UpdatesInstalledNotifications = reader.GetBoolean(1),
                    NotifyAdministrators = reader.GetBoolean(2),
                    NotificationRecipients = reader.GetFieldValue<string[]>(3).ToList()
                };
            }
        }

        public bool SaveUpdateSettings(UpdatesConfiguration updateSettings)
        {
            using (var command = new NpgsqlCommand("UPDATE update_settings SET new_updates_notifications = @new, updates_installed_notifications = @installed, notify_administrators = @administrators, notification_recipients = @recipients WHERE id = 1", connection))
            {
                command.Parameters.AddWithValue("new", updateSettings.NewUpdatesNotifications);
                command.Parameters.AddWithValue("installed", updateSettings.UpdatesInstalledNotifications);
                command.Parameters.AddWithValue("administrators", updateSettings.NotifyAdministrators);
                // A null recipient list is stored as an empty array rather than a database null;
                // the string array is sent as a PostgreSQL text array.
                command.Parameters.AddWithValue("recipients", (updateSettings.NotificationRecipients ?? Enumerable.Empty<string>()).ToArray());
                // Returns true only when exactly one row changed, so a missing row 1 yields false
                // rather than an exception.
                return command.ExecuteNonQuery() == 1;
            }
        }

        public void Dispose()
        {
            // Closes the connection that the constructor opened; the instance cannot be used after
            // this.
            connection.Dispose();
        }
    }
}

namespace LANDETRO.FaxMaker.Settings.DataLayer.DatabaseConnections
{
    public static class FactoryDataConnection
    {
        public static IUpdateSettingsData GetUpdateSettingsStore(string connectionString)
        {
            return new UpdateSettingsData(connectionString);
        }
    }
}

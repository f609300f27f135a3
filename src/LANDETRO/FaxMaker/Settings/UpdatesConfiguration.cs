/*
 * Data classes for the update settings and for single updates. The first four settings properties
 * round-trip through the settings store. Updates is not among the stored columns and has to be
 * filled separately.
 */
using System;
using System.Collections.Generic;

namespace LANDETRO.FaxMaker.Settings
{
    /// <summary>
    /// The update settings, with the updates when they are asked for
    /// </summary>
    public class UpdatesConfiguration
    {
        public bool NewUpdatesNotifications { get; set; }
        public bool UpdatesInstalledNotifications { get; set; }
        public bool NotifyAdministrators { get; set; }
        /// <summary>
        /// May be null when saving, which the store writes as an empty array; reading always gives
        /// a list.
        /// </summary>
        public List<string> NotificationRecipients { get; set; }
        public List<UpdateDefinition> Updates { get; set; }
    }

    public enum UpdateStatus
    {
        Available,
        Installed
    }

    public class UpdateDefinition
    {
        public string Name { get; set; }
        public int Number { get; set; }
        public DateTime ReleaseDate { get; set; }
        public string FileName { get; set; }
        public long Size { get; set; }
        public string Description { get; set; }
        public string Info { get; set; }
        public string Classification { get; set; }
        /// <summary>
        /// Only two states exist: Available or Installed.
        /// </summary>
        public UpdateStatus Status { get; set; }
        public string Folder { get; set; }
    }
}

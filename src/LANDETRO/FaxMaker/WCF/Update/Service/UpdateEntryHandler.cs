/*
 * Keeps the updater's XML settings file in step with the installed product and serves update
 * settings, update lists and installs over a WCF service. UpdaterConfiguration reads the license,
 * version, build, install id and paths once, when the type first initializes. It encrypts the
 * license through a native library and writes the values into updateSettings.xml, saving only if
 * something differed. Each UpdateSettingsService instance runs that refresh first. Its methods
 * then read and save settings through a database store and query the updater for installed and new
 * updates. They install new updates and email administrators or configured recipients about the
 * outcome. Most methods log failures and return false, null or empty lists instead of throwing.
 */
using LANDETRO.Common.Logging;
using LANDETRO.FaxMaker.Logging;
using LANDETRO.FaxMaker.Settings;
using LANDETRO.FaxMaker.UserManagement;
using LANDETRO.FaxMaker.Common;
using LANDETRO.FaxMaker.WCF.Update.ServiceObjects;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Linq;

namespace LANDETRO.FaxMaker.WCF.Update.Service
{
    public static class UpdaterConfiguration
    {
        /// <summary>
        /// Native encryption entry point with the Cdecl convention; the string goes in as a UTF-16
        /// pointer, and bufferCharSize is both the buffer size passed in and the size reported
        /// back.
        /// </summary>
        [DllImport("updaterapi.dll", EntryPoint = "EncryptUpdateString", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EncryptAPI([MarshalAs(UnmanagedType.LPWStr)] string data,
                                            IntPtr buffer,
                                            ref int bufferCharSize);

        /// <summary>
        /// HRESULT codes compared against the native return value.
        /// </summary>
        private const int S_OK = 0;
        /// <summary>
        /// unchecked is required because the 0x80070057 literal exceeds int.MaxValue and must wrap
        /// to a negative int.
        /// </summary>
        private const int E_INVALIDARG = unchecked((int)0x80070057);


        /// <summary>
        /// Uses a two-call protocol: a null buffer makes the native side report the needed size
        /// with E_INVALIDARG, and a second call fills a buffer of that size. Any other outcome ends
        /// in the thrown Exception.
        /// </summary>
        private static string Encrypt(string text)
        {
            var read = 0;

            // when 0 is passed, read is filled with the character size
            if (EncryptAPI(text, IntPtr.Zero, ref read) == E_INVALIDARG)
            {
                // Sized from the count the first call reported.
                var buffer = new byte[read];
                // Pinned so the garbage collector cannot move the array while native code writes
                // into its address.
                var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    // Only S_OK yields a result; the final byte of the buffer is left out of the
                    // decoded string.
                    if (EncryptAPI(text, Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0), ref read) == S_OK)
                        return Encoding.Default.GetString(buffer, 0, buffer.Length - 1);
                }
                finally
                {
                    // Released in finally so the pin is dropped even when the native call or
                    // decoding throws.
                    handle.Free();
                }
            }

            throw new Exception("Failed to encrypt!");
        }

        /// <summary>
        /// Runs on every service construction and throws on a missing or malformed file; the
        /// constructor logs that failure.
        /// </summary>
        public static void FillUpdatePointConfiguration()
        {
            // Captured by the Changed handler below, so any edit made by SetXmlValue flips it.
            bool xmlChanged = false;

            var updatesPath = Path.Combine(FMDirectory.GetRootDirectory(), "data\\updates\\updateSettings.xml");
            XDocument xml = XDocument.Load(updatesPath);
            // SetXmlValue skips equal values, so the file is rewritten only when at least one
            // value really differs.
            xml.Changed += (sender, args) => { xmlChanged = true; };

            // The license is stored encrypted and wrapped in CDATA; the comparison in SetXmlValue
            // is against the encrypted text.
            xml.SetXmlValue("//UpdatePoint/License", Encrypt(LicenseKey), true);
            xml.SetXmlValue("//UpdatePoint/ProductVer", Version);
            xml.SetXmlValue("//UpdatePoint/Build", BuildNumber);
            xml.SetXmlValue("//UpdatePoint/InstallId", InstallationId);
            // The // axis matches every ProductName at any depth under UpdateSections, and all
            // matches are updated.
            xml.SetXmlValue("//UpdateSections//ProductName", ProductName);
            xml.SetXmlValue("//UpdateSections//LocalRepository", LocalRepository);
            
            if (xmlChanged)
            {
                xml.Save(updatesPath);
            }
        }

        /// <summary>
        /// Updates every element the XPath selects; when nothing matches, the document is left
        /// unchanged and no element is created.
        /// </summary>
        private static void SetXmlValue(this XDocument xml, string xPath, string value, bool bCDATA = false)
        {
            var elements = xml.XPathSelectElements(xPath);
            foreach (var element in elements)
            {
                // XElement.Value returns the text of CDATA and text nodes alike, so an unchanged
                // CDATA value is not rewritten.
                if (element.Value != value)
                {
                    if (bCDATA)
                    {
                        // ReplaceNodes removes all child content and inserts a single CDATA
                        // section.
                        element.ReplaceNodes(new XCData(value));
                    }
                    else
                    {
                        element.SetValue(value);
                    }
                }
            }
        }

        public static string LicenseKey { get; private set; }
        public static string Version { get; private set; }
        public static string BuildNumber { get; private set; }
        public static string InstallationId { get; private set; }
        public static string ProductName { get; private set; }
        public static string LocalRepository { get; private set; }

        /// <summary>
        /// Runs once per process on first use of the type; if any lookup throws, later uses fail
        /// with a TypeInitializationException.
        /// </summary>
        static UpdaterConfiguration()
        {
            LicenseKey = FaxMakerConfiguration.GetLicenseKey();
            Version = FMDirectory.GetVersion();
            BuildNumber = FMDirectory.GetBuildNumber();
            InstallationId = FMDirectory.GetInstallationId();
            // Example: version "10" gives "LANDETRO FaxMaker 10".
            ProductName = string.Format("LANDETRO FaxMaker {0}", Version);
            // Also copied into the Folder of every UpdateDefinition built by
            // ConvertToUpdateDefinitions.
            LocalRepository = Path.Combine(FMDirectory.GetRootDirectory(), "Updates");
        }
    }

    /// <summary>
    /// The Update Settings Service class.
    /// </summary>
    public class UpdateSettingsService : LANDETRO.Common.WCF.Base.WCFServiceBase, IUpdatesConfiguration
    {
        #region .Ctor
        /// <summary>
        /// Default .ctor for the <see cref="UpdateSettingsService"/> class.
        /// </summary>
        public UpdateSettingsService()
        {
            // Construction never fails because of the XML refresh; the service still starts with
            // the file left as it was.
            try
            {
                UpdaterConfiguration.FillUpdatePointConfiguration();
            }
            catch (Exception ex)
            {
                Logger.FileLogger.Error(ex);
            }
        }
        #endregion

        #region IUpdatesConfiguration implementation
        /// <summary>
        /// Retrieve the update settings from persistent storage
        /// </summary>
        /// <returns>The stored settings, or null when they cannot be read.</returns>
        public UpdatesConfiguration GetUpdateSettings(bool includeUpdateEntries = false)
        {
            try
            {
                // If the store lookup returns null, the using block accepts it, but the next line
                // throws and the catch returns null.
                using (var store = this.GetUpdateSettingsStore())
                {
                    var updateSettings = store.GetUpdateSettings();
                    
                    //retrieve updates only when specified explicitly, it might be too much data to send over the network
                    if (includeUpdateEntries)
                    {
                        // Installed entries come first, then available ones.
                        updateSettings.Updates = GetAllUpdates();
                    }
                    else
                    {
                        // On success Updates is always set, never left null.
                        updateSettings.Updates = new List<UpdateDefinition>();
                    }
                    
                    return updateSettings;
                }
            }
            catch (Exception ex)
            {
                Logger.FileLogger.Error(ex);
                // CheckForUpdates dereferences this result, so null ends up in its catch block;
                // InstallAvailableUpdates and GetUpdateMailer then send no notification.
                return null;
            }
        }

        /// <summary>
        /// Persist update settings
        /// </summary>
        /// <returns>Success flag.</returns>
        public bool SaveUpdateSettings(UpdatesConfiguration updateSettings)
        {
            try
            {
                using (var store = this.GetUpdateSettingsStore())
                {
                    // The scheduler is refreshed only after a successful save. If that refresh
                    // throws, false is returned even though the settings were stored.
                    var success = store.SaveUpdateSettings(updateSettings);
                    // Notify the update scheduler about the change
                    if (success)
                    {
                        RefreshUpdateTaskScheduler();
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {                
                Logger.FileLogger.Error(ex);
                return (false);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Checks available updates and sends notification email if there any
        /// </summary>
        /// <returns></returns>
        public bool CheckForUpdates()
        {
            // True means the check ran without error, including when nothing new was found.
            bool success = true;
            try
            {
                var updateSettings = GetUpdateSettings(includeUpdateEntries: true);
                // A deferred query, evaluated again by Any, Count, the log serializer and the
                // mailer.
                var updates = updateSettings.Updates.Where(u => u.Status == UpdateStatus.Available);
                if (updates.Any())
                {
                    Logger.LogUpdateEvent(string.Format("Auto Update: {0} new update(s) are available", updates.Count()), updates);

                    if (updateSettings.NewUpdatesNotifications)
                    {
                        // GetUpdateMailer reads the settings a second time to pick recipients.
                        GetUpdateMailer().SendNewUpdatesEmail(updates);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.FileLogger.ErrorFormat("Failed to check for new updates: {0}", ex);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Retrieves all updates entries
        /// </summary>
        /// <returns></returns>
        public List<UpdateDefinition> GetAllUpdates()
        {
            // Each source catches its own errors, so a failed source contributes nothing and the
            // other still appears.
            var updateEntries = new List<UpdateDefinition>();
            updateEntries.AddRange(GetInstalledUpdates());
            updateEntries.AddRange(GetAvailableUpdates());
            return updateEntries;
        }

        private List<UpdateDefinition> GetInstalledUpdates()
        {
            // Starts empty so a failed read converts to an empty list.
            Updater.UpdateEntry[] installedUpdates = new Updater.UpdateEntry[0];
            try
            {
                using (var settings = new Updater.UpdateSettings())
                {
                    installedUpdates = settings.InstalledUpdates;
                }
            }
            catch (Exception ex)
            {
                Logger.FileLogger.ErrorFormat("Failed to retrieve installed updates: {0}", ex);
            }
            
            return ConvertToUpdateDefinitions(installedUpdates, false);
        }

        private List<UpdateDefinition> GetAvailableUpdates()
        {
            Updater.UpdateEntry[] availableUpdates = new Updater.UpdateEntry[0];
            try
            {
                // The progress callback is a no-op; only the final result is used.
                using (var updaterTool = new Updater.UpdaterTool((type, progress) => { }))
                {
                    // .Result blocks the calling thread; a task failure surfaces as an
                    // AggregateException and is logged.
                    availableUpdates = updaterTool.GetNewUpdates().Result;
                }
            }
            catch (Exception ex)
            {
                Logger.FileLogger.ErrorFormat("Failed to check for new updates: {0}", ex);
            }

            return ConvertToUpdateDefinitions(availableUpdates, true);
        }

        private List<UpdateDefinition> ConvertToUpdateDefinitions(IEnumerable<Updater.UpdateEntry> updateEntries, bool markAsNew)
        {
            // markAsNew only chooses the status, Available for new and Installed otherwise; every
            // other field is copied straight from the updater entry.
            return updateEntries.Select(u => new UpdateDefinition
            {
                Name = u.name,
                Number = u.patchNumber,
                ReleaseDate = u.date,
                FileName = u.fileName,
                Size = u.updateSize,
                Description = u.description,
                Info = u.updateInfo,
                Classification = u.updateStatus,
                Status = markAsNew ? UpdateStatus.Available : UpdateStatus.Installed,
                Folder = UpdaterConfiguration.LocalRepository,
            }).ToList();
        }

        public bool InstallAvailableUpdates()
        {
            // Stays false unless download, install and the success log all complete.
            var updatesInstalled = false;
            var updateEntries = new List<UpdateDefinition>();
            try
            {                
                // May be null; it only gates the success email, and the failure path sends its
                // email regardless of it.
                var updateSettings = GetUpdateSettings();

                using (var updaterTool = new Updater.UpdaterTool((type, progress) => { }))
                {
                    var updates = updaterTool.GetNewUpdates().Result;
                    // Converted before downloading, so a later download or install failure can
                    // still report the affected packages.
                    updateEntries = ConvertToUpdateDefinitions(updates, true);
                    
                    // Download must finish before Install starts; both block on their tasks.
                    updaterTool.Download(updates).Wait();                    
                    updaterTool.Install(updates).Wait();
                }

                Logger.LogUpdateEvent(string.Format("Auto Update: {0} new update(s) have been installed", updateEntries.Count), updateEntries);
                updatesInstalled = true;

                if (updateSettings != null && updateSettings.UpdatesInstalledNotifications)
                {
                    GetUpdateMailer().SendUpdatesInstalledEmail(updateEntries);
                }
            }
            catch (Exception ex)
            {
                Logger.FileLogger.ErrorFormat("InstallAvailableUpdates:: updates installer encountered an error: {0}", ex);
                // Empty here means the failure happened before the update list was fetched, so
                // there is nothing to report by email.
                if (updateEntries.Any())
                {
                    Logger.LogUpdateEvent(string.Format("Auto Update: update has failed for {0} new package(s)", updateEntries.Count), updateEntries);
                    GetUpdateMailer().SendUpdatesFailedEmail(updateEntries);
                }
                else
                {
                    Logger.FileLogger.Debug("InstallAvailableUpdates:: No updates available...Discarding notfication email.");
                }
            }

            return updatesInstalled;
        }

        /// <summary>
        /// Returns null when no configuration connection is available; callers reach the null
        /// inside their using block and their catch blocks handle the resulting exception.
        /// </summary>
        private LANDETRO.FaxMaker.Settings.DataLayer.IUpdateSettingsData GetUpdateSettingsStore()
        {
            Logger.FileLogger.Info("GetUpdateSettingsStore:: GetConfigurationRulesConnection");
            LANDETRO.FaxMaker.Common.ConnectionStrings.IConnectionString connectionString =
                LANDETRO.FaxMaker.Common.FaxMakerConfiguration.GetConfigurationRulesConnection();

            if (connectionString != null)
            {
                Logger.FileLogger.Info("GetUpdateSettingsStore:: Connection retrieved ({0}), get database store", connectionString.URI);
                return LANDETRO.FaxMaker.Settings.DataLayer.DatabaseConnections
                    .FactoryDataConnection
                    .GetUpdateSettingsStore(connectionString.ConnectionString);
            }

            Logger.FileLogger.Error("GetUpdateSettingsStore:: Connection could not be retrieved");
            return null;
        }

        private static void RefreshUpdateTaskScheduler()
        {
            // Calls the scheduler service so it recalculates the next job run from the newly saved
            // settings.
            using (var client = new LANDETRO.Common.WCF.Base.WCFClient<LANDETRO.FaxMaker.WCF.Update.ServiceObjects.IUpdateScheduler, LANDETRO.Common.WCF.Base.WindowsClientMessageInspector>())
            {
                client.Client.CalculateNextJobRun();
            }
        }

        private LANDETRO.FaxMaker.Update.Mailer.UpdateNotification GetUpdateMailer()
        {
            // Falls back to default settings when the store cannot be read.
            var updateSettings = GetUpdateSettings() ?? new UpdatesConfiguration();
            var mailer = new LANDETRO.FaxMaker.Update.Mailer.UpdateNotification();

            var recipients = new List<string>();
            // With NotifyAdministrators set, the configured list is ignored. For example, three
            // server administrators with one blank address give two recipients. Duplicate
            // addresses are kept.
            if (updateSettings.NotifyAdministrators)
            {
                foreach (var adminUser in WCFUserManagementClient.GetFMUsers(FMPermissionSet.SERVER_ADMINISTRATE))
                {
                    if (!string.IsNullOrWhiteSpace(adminUser.EmailAddress))
                    {
                        recipients.Add(adminUser.EmailAddress);
                    }
                }
            }
            else
            {
                // The configured list object itself is assigned, not a copy.
                recipients = updateSettings.NotificationRecipients;
            }

            mailer.EmailRecipients = recipients;
            return mailer;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Only logs; the service holds nothing to release.
        /// </summary>
        public void Dispose()
        {
            Logger.FileLogger.Info("Method: Dispose");
        }
        #endregion        
    }
}

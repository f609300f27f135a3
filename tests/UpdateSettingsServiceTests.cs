using LANDETRO.FaxMaker.Common;
using LANDETRO.FaxMaker.Settings;
using LANDETRO.FaxMaker.UserManagement;
using LANDETRO.FaxMaker.WCF.Update.Service;
using LANDETRO.FaxMaker.WCF.Update.ServiceObjects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using System.Xml.Serialization;
using Npgsql;
using Updater;
using Xunit;

/// <summary>
/// xUnit builds this fixture once for the test class and disposes it after the last test, so all
/// tests share the three hosts.
/// </summary>
public class Hosts : IDisposable
{
    public ServiceHost Service = Program.StartHost();
    /// <summary>
    /// A field that can be set, because one test closes the scheduler and puts a new host here.
    /// Dispose then closes the replacement.
    /// </summary>
    public ServiceHost Scheduler = Stubs.Services.Host(typeof(IUpdateScheduler));
    public ServiceHost UserManagement = Stubs.Services.Host(typeof(IFMUserManagement));

    public void Dispose()
    {
        Service.Close();
        Scheduler.Close();
        UserManagement.Close();
    }
}

public class UpdateSettingsServiceTests : IClassFixture<Hosts>
{
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    private readonly Hosts hosts;
    private readonly IUpdatesConfiguration client;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test's update name is unique. Mail() and
    /// the event log search use it to pick out this test's output among what earlier tests left.
    /// </summary>
    private readonly string updateName = "Update " + Guid.NewGuid();

    public UpdateSettingsServiceTests(Hosts hosts)
    {
        this.hosts = hosts;
        // Built from the host's actual address instead of configuration.
        client = new ChannelFactory<IUpdatesConfiguration>(new BasicHttpBinding(), hosts.Service.Description.Endpoints[0].Address).CreateChannel();
        // Removing the local repository also removes installed.xml, so every test starts with
        // nothing installed.
        if (Directory.Exists(Path.Combine(Root, "Updates")))
            Directory.Delete(Path.Combine(Root, "Updates"), true);
    }

    private void Save(bool newUpdates = false, bool installed = false, bool administrators = false)
    {
        // True means the row with id 1 exists and was updated.
        Assert.True(client.SaveUpdateSettings(new UpdatesConfiguration
        {
            NewUpdatesNotifications = newUpdates,
            UpdatesInstalledNotifications = installed,
            NotifyAdministrators = administrators,
            NotificationRecipients = new List<string> { "ops@example.com" }
        }));
    }

    /// <summary>Puts one update on the stand-in update server, with its file or without.</summary>
    private void Publish(bool withFile = true)
    {
        var server = Directory.CreateDirectory(Path.Combine(Root, "UpdateServer")).FullName;
        var entry = new UpdateEntry { name = updateName, patchNumber = 7, fileName = Guid.NewGuid() + ".bin", description = "Fixes routing" };
        // Without the file the download copy fails, so the install fails.
        if (withFile)
            File.WriteAllText(Path.Combine(server, entry.fileName), "payload");
        using (var stream = File.Create(Path.Combine(server, "catalogue.xml")))
            new XmlSerializer(typeof(UpdateEntry[])).Serialize(stream, new[] { entry });
    }

    /// <summary>The mail that lists this test's update, from the mail server's Maildir.</summary>
    private string Mail()
    {
        // MAILDIR is the mail server's Maildir. Single also asserts that exactly one mail names
        // this update.
        return Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("MAILDIR"), "new"))
            .Select(File.ReadAllText).Single(mail => mail.Contains(updateName));
    }

    [Fact]
    public void SavedSettingsComeBackOverWcfWithoutUpdates()
    {
        // Publishing first means there is an update for the false case to leave out.
        Publish();
        Save(newUpdates: true);
        var settings = client.GetUpdateSettings(false);
        Assert.True(settings.NewUpdatesNotifications);
        Assert.False(settings.NotifyAdministrators);
        Assert.Equal(new[] { "ops@example.com" }, settings.NotificationRecipients);
        Assert.Empty(settings.Updates);
        Assert.Contains(client.GetUpdateSettings(true).Updates, u => u.Name == updateName && u.Status == UpdateStatus.Available);
    }

    [Fact]
    public void SaveFailsWhenTheSchedulerCannotBeReached()
    {
        // A closed ServiceHost cannot be reopened, so the finally block hosts a new one for the
        // later tests.
        hosts.Scheduler.Close();
        try
        {
            Assert.False(client.SaveUpdateSettings(new UpdatesConfiguration { NotificationRecipients = new List<string>() }));
        }
        finally
        {
            hosts.Scheduler = Stubs.Services.Host(typeof(IUpdateScheduler));
        }
    }

    [Fact]
    public void NewServiceWritesTheUpdatePointOnlyWhenItChanged()
    {
        var path = Path.Combine(Root, "data", "updates", "updateSettings.xml");
        var xml = XDocument.Load(path);
        // Stale values force the constructor to rewrite the file.
        xml.Descendants("License").Single().Value = "stale";
        xml.Descendants("Build").Single().Value = "1";
        xml.Save(path);

        new UpdateSettingsService();
        xml = XDocument.Load(path);
        Assert.IsType<XCData>(xml.Descendants("License").Single().FirstNode);
        Assert.Equal("200", xml.Descendants("Build").Single().Value);
        Assert.Equal("LANDETRO FaxMaker 20", xml.Descendants("ProductName").Single().Value);
        Assert.Equal(Path.Combine(Root, "Updates"), xml.Descendants("LocalRepository").Single().Value);

        // Constructing again with unchanged values must leave the write time as it was.
        var written = File.GetLastWriteTimeUtc(path);
        new UpdateSettingsService();
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));
    }

    [Fact]
    public void InstallListsTheUpdateAsInstalledAndMailsIt()
    {
        Publish();
        Save(installed: true);
        Assert.True(new UpdateSettingsService().InstallAvailableUpdates());
        var update = new UpdateSettingsService().GetAllUpdates().Single(u => u.Name == updateName);
        Assert.Equal(UpdateStatus.Installed, update.Status);
        Assert.Equal(Path.Combine(Root, "Updates"), update.Folder);
        Assert.Contains("Subject: LANDETRO FaxMaker: Updates have been installed", Mail());
    }

    [Fact]
    public void FailedInstallMailsFailedEvenWithNotificationsOff()
    {
        // The missing file makes the install fail. All notifications are off, yet the failure mail
        // is still expected.
        Publish(withFile: false);
        Save();
        Assert.False(new UpdateSettingsService().InstallAvailableUpdates());
        Assert.Contains("Subject: LANDETRO FaxMaker: Updates have failed to install", Mail());
    }

    [Fact]
    public void InstallReportsItsResultWithoutRecipientsOrSettingsStore()
    {
        Publish(withFile: false);
        // Empty recipients mean no mail is sent, yet the result must still be false.
        Assert.True(client.SaveUpdateSettings(new UpdatesConfiguration { NotificationRecipients = new List<string>() }));
        Assert.False(new UpdateSettingsService().InstallAvailableUpdates());

        // Renaming the table makes the settings unreadable. The install must still run and report
        // its result. The finally block restores the name for the other tests.
        Sql("ALTER TABLE update_settings RENAME TO update_settings_away");
        try
        {
            Assert.False(new UpdateSettingsService().InstallAvailableUpdates());
            Publish();
            // With the file present, the install succeeds even though the settings cannot be read.
            Assert.True(new UpdateSettingsService().InstallAvailableUpdates());
        }
        finally
        {
            Sql("ALTER TABLE update_settings_away RENAME TO update_settings");
        }
    }

    private static void Sql(string sql)
    {
        // Throws NullReferenceException when ConfigurationRules is not configured.
        using (var connection = new NpgsqlConnection(FaxMakerConfiguration.GetConfigurationRulesConnection().ConnectionString))
        {
            connection.Open();
            new NpgsqlCommand(sql, connection).ExecuteNonQuery();
        }
    }

    [Fact]
    public void CheckLogsTheUpdatesAndMailsTheRecipients()
    {
        Publish();
        Save(newUpdates: true);
        Assert.True(new UpdateSettingsService().CheckForUpdates());
        var mail = Mail();
        Assert.Contains("To: ops@example.com", mail);
        Assert.Contains("Subject: LANDETRO FaxMaker: New updates are available", mail);
        // Mono's local event log, set by "local:<folder>", stores entries as files under that
        // folder, so the prefix is stripped to get the folder.
        var eventLog = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length);
        Assert.Contains(Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText),
            entry => entry.Contains("Auto Update: 1 new update(s) are available") && entry.Contains("\"Name\": \"" + updateName + "\""));
    }

    [Fact]
    public void CheckMailsOnlyTheAdministratorsWithAnAddress()
    {
        Publish();
        Save(newUpdates: true, administrators: true);
        Assert.True(new UpdateSettingsService().CheckForUpdates());
        // Lines are trimmed because mail lines end in "\r\n" and the split leaves the "\r".
        Assert.Contains("X-RcptTo: admin@example.com", Mail().Split('\n').Select(line => line.Trim()));
    }
}

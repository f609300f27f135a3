// Stand-in for the updater component and its update server. The update server is the folder that
// data/updates/updateSettings.xml names in UpdatePoint/Url (relative to the program's folder): its
// catalogue.xml lists the updates (an ArrayOfUpdateEntry) and the folder holds their files. Downloads
// go to the LocalRepository named there; installed.xml in it records what was installed.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Updater
{
    public class UpdateEntry
    {
        public string name;
        public int patchNumber;
        public DateTime date;
        public string fileName;
        public long updateSize;
        public string description;
        public string updateInfo;
        public string updateStatus;
    }

    /// <summary>
    /// The updater's settings file and its record of installed updates
    /// </summary>
    public class UpdateSettings : IDisposable
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(UpdateEntry[]));
        private readonly XDocument xml;

        public UpdateSettings()
        {
            xml = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "updates", "updateSettings.xml"));
        }

        internal string ServerFolder { get { return Folder("Url"); } }
        internal string LocalRepository { get { return Folder("LocalRepository"); } }

        public UpdateEntry[] InstalledUpdates
        {
            get { return Read(Path.Combine(LocalRepository, "installed.xml")); }
            internal set
            {
                Directory.CreateDirectory(LocalRepository);
                using (var stream = File.Create(Path.Combine(LocalRepository, "installed.xml")))
                    Serializer.Serialize(stream, value);
            }
        }

        internal static UpdateEntry[] Read(string path)
        {
            if (!File.Exists(path))
                return new UpdateEntry[0];
            using (var stream = File.OpenRead(path))
                return (UpdateEntry[])Serializer.Deserialize(stream);
        }

        private string Folder(string element)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, xml.Descendants(element).First().Value);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Finds, downloads and installs the updates of the update server
    /// </summary>
    public class UpdaterTool : IDisposable
    {
        private readonly Action<string, int> progress;
        private readonly UpdateSettings settings = new UpdateSettings();

        public UpdaterTool(Action<string, int> progress)
        {
            this.progress = progress;
        }

        public Task<UpdateEntry[]> GetNewUpdates()
        {
            return Task.Run(() =>
            {
                var installed = settings.InstalledUpdates;
                return UpdateSettings.Read(Path.Combine(settings.ServerFolder, "catalogue.xml"))
                    .Where(u => !installed.Any(i => i.name == u.name && i.patchNumber == u.patchNumber))
                    .ToArray();
            });
        }

        public Task Download(UpdateEntry[] updates)
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(settings.LocalRepository);
                foreach (var update in updates)
                {
                    File.Copy(Path.Combine(settings.ServerFolder, update.fileName), Path.Combine(settings.LocalRepository, update.fileName), true);
                    progress("Download", update.patchNumber);
                }
            });
        }

        public Task Install(UpdateEntry[] updates)
        {
            return Task.Run(() =>
            {
                settings.InstalledUpdates = settings.InstalledUpdates.Concat(updates).ToArray();
                progress("Install", updates.Length);
            });
        }

        public void Dispose()
        {
            settings.Dispose();
        }
    }
}

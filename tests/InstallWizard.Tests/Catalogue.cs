using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using AMTANGEE.Cloud.SoftwareService.Models;
using InstallWizard.Settings;

namespace InstallWizard.Tests
{
    /// <summary>
    /// A software-release catalogue folder made by a test, served through Global's client, and an
    /// update path to install into. Tests start behind the licence check: they choose the licence
    /// themselves.
    /// </summary>
    internal sealed class Catalogue
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "iw-catalogue-" + Guid.NewGuid().ToString("N"));
        public string UpdatePath { get; } = Path.Combine(Path.GetTempPath(), "iw-updatepath-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<string, SoftwareList> _lists = new Dictionary<string, SoftwareList>();

        public Catalogue(string licenceVersion = "52")
        {
            Directory.CreateDirectory(Folder);
            Directory.CreateDirectory(UpdatePath);
            Global.EndpointDefinitions = new EndpointDefinitions();
            Global.EndpointDefinitions.SoftwareService.BasePath = Folder;
            // Global keeps its client and the service list for the rest of the run.
            foreach (var field in new[] { "_softwareServiceClient", "availableServices" })
                typeof(Global).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Global.ChosenLicense = new AMTANGEE.Cloud.LicenseService.Models.License { Version = licenceVersion };
            Global.UpdatepathOnly = false;
            UpdatePathSettings.UpdatePathLocation = UpdatePath;
        }

        /// <summary>
        /// Adds an entry whose package holds the given files (relative path and content); the
        /// entry lists each file with its MD5 under <paramref name="path"/>.
        /// </summary>
        public Software Add(string category, string displayname, string version, string path, params (string Name, string Content)[] files)
        {
            var zip = $"{displayname}-{version}.zip".Replace(' ', '_');
            using (var archive = ZipFile.Open(Path.Combine(Folder, zip), ZipArchiveMode.Create))
            {
                // Folder entries end in "/", as zip tools write them.
                foreach (var folder in files.Select(x => Path.GetDirectoryName(x.Name)).Where(x => x != "").Distinct())
                    archive.CreateEntry(folder + "/");
                foreach (var file in files)
                    using (var writer = new StreamWriter(archive.CreateEntry(file.Name).Open()))
                        writer.Write(file.Content);
            }

            var software = new Software
            {
                Name = displayname.Replace(" ", ""),
                Displayname = displayname,
                Version = version,
                Path = path,
                Url = zip,
                Files = files.Select(x => new AMTANGEE.Cloud.SoftwareService.Models.File
                {
                    Path = Path.Combine(path, Path.GetDirectoryName(x.Name)),
                    Name = Path.GetFileName(x.Name),
                    Md5 = Md5(x.Content)
                }).ToList()
            };
            if (!_lists.TryGetValue(category, out var list))
                _lists[category] = list = new SoftwareList();
            list.Software.Add(software);
            using (var stream = System.IO.File.Create(Path.Combine(Folder, category + ".xml")))
                new XmlSerializer(typeof(SoftwareList)).Serialize(stream, list);
            return software;
        }

        public static string Md5(string content) =>
            BitConverter.ToString(MD5.HashData(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLower();
    }
}

// Small working replacement for the maker's software-release server and its client. The client's
// base path names a folder on this machine; the folder holds one catalogue per category,
// "<category>.xml" (a SoftwareList written with XmlSerializer), and the package files. A package
// Url that is not absolute is taken relative to the folder and handed out as a file URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AMTANGEE.Cloud.BaseApiClient;
using AMTANGEE.Cloud.SoftwareService.Models;

namespace AMTANGEE.Cloud.SoftwareService
{
    public enum SoftwareCategories
    {
        Services,
        AMTANGEEClient,
        SQLServer
    }

    public class Client
    {
        private readonly string _basePath;

        public Client(string basePath, string subPath)
        {
            _basePath = basePath;
        }

        public BaseGenericResponse<SoftwareList> GetSoftware(SoftwareCategories category)
        {
            var file = Path.Combine(_basePath ?? "", category + ".xml");
            if (!System.IO.File.Exists(file))
                return new BaseGenericResponse<SoftwareList> { Success = false, Message = "No catalogue for " + category + " in " + _basePath };

            SoftwareList list;
            using (var stream = System.IO.File.OpenRead(file))
                list = (SoftwareList)new XmlSerializer(typeof(SoftwareList)).Deserialize(stream);

            foreach (var software in list.Software.Where(x => !string.IsNullOrEmpty(x.Url) && !Uri.IsWellFormedUriString(x.Url, UriKind.Absolute)))
                software.Url = new Uri(Path.GetFullPath(Path.Combine(_basePath, software.Url))).AbsoluteUri;

            return new BaseGenericResponse<SoftwareList> { Success = true, Data = list };
        }

        /// <summary>For each display name, the entries at the highest version that matches <paramref name="version"/>.</summary>
        public Dictionary<string, List<Software>> GetHighestVersionForEachDisplayname(SoftwareCategories category, string version)
        {
            var software = GetSoftware(category).Data?.Software ?? new List<Software>();
            return software.GroupBy(x => x.Displayname)
                           .Select(x => new { x.Key, Highest = x.GetHighestVersion(version).ToList() })
                           .Where(x => x.Highest.Count > 0)
                           .ToDictionary(x => x.Key, x => x.Highest);
        }
    }

    public static class SoftwareExtensions
    {
        /// <summary>
        /// The entries at the highest version among those whose version is <paramref name="version"/>
        /// or starts with it followed by a dot ("5.2" matches "5.2" and "5.2.3", not "5.20"); all
        /// entries when no version is given.
        /// </summary>
        public static IEnumerable<Software> GetHighestVersion(this IEnumerable<Software> software, string version = null)
        {
            var matching = software.Where(x => string.IsNullOrEmpty(version) || x.Version == version || (x.Version ?? "").StartsWith(version + ".")).ToList();
            if (matching.Count == 0)
                return matching;
            var highest = matching.Select(x => x.Version).Aggregate((a, b) => Compare(a, b) >= 0 ? a : b);
            return matching.Where(x => Compare(x.Version, highest) == 0);
        }

        private static int Compare(string a, string b)
        {
            var partsA = (a ?? "").Split('.');
            var partsB = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
            {
                int.TryParse(i < partsA.Length ? partsA[i] : "0", out var x);
                int.TryParse(i < partsB.Length ? partsB[i] : "0", out var y);
                if (x != y)
                    return x.CompareTo(y);
            }
            return 0;
        }
    }
}

namespace AMTANGEE.Cloud.SoftwareService.Models
{
    public class SoftwareList
    {
        public List<Software> Software { get; set; } = new List<Software>();
    }

    public class Software
    {
        public string Name { get; set; }
        public string Displayname { get; set; }
        public string Filename { get; set; }
        public string Path { get; set; }
        public string Notes { get; set; }
        public string Version { get; set; }
        public string Url { get; set; }
        public string Eula { get; set; }
        public string Arguments { get; set; }
        public List<File> Files { get; set; } = new List<File>();
    }

    public class File
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Md5 { get; set; }
    }
}

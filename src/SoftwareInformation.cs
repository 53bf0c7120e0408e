/*
 * Wraps one Software entry from the service models as a bindable item for the wizard. The
 * constructor copies the entry's fields into read-only properties and derives a display name. It
 * also creates a Downloader that saves to a zip file in Global.TempPath, optionally extracting to
 * a given location; download and extraction state are then read through that Downloader.
 * StatusText raises PropertyChanged so bound views update, and the static status images are loaded
 * once and shared. A set of Is... flags classifies the product by words in its names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using AMTANGEE.Cloud.SoftwareService.Models;

namespace InstallWizard
{
    public class SoftwareInformation : INotifyPropertyChanged
    {
        private static BitmapImage _installedImage;
        /// <summary>
        /// Loaded on first use and cached for all instances; Freeze makes the image immutable so it
        /// can be shared across threads and bindings. The other status images follow the same
        /// pattern.
        /// </summary>
        public static BitmapImage InstalledImage
        {
            get
            {
                if (_installedImage == null)
                {
                    _installedImage = new BitmapImage();
                    _installedImage.BeginInit();
                    _installedImage.UriSource = new Uri(@"Images/Installed.png", UriKind.RelativeOrAbsolute);
                    _installedImage.EndInit();
                    _installedImage.Freeze();
                }

                return _installedImage;
            }
        }

        private static BitmapImage _errorImage;
        public static BitmapImage ErrorImage
        {
            get
            {
                if (_errorImage == null)
                {
                    _errorImage = new BitmapImage();
                    _errorImage.BeginInit();
                    _errorImage.UriSource = new Uri(@"Images/Error2.png", UriKind.RelativeOrAbsolute);
                    _errorImage.EndInit();
                    _errorImage.Freeze();
                }

                return _errorImage;
            }
        }

        private static BitmapImage _waitImage;
        public static BitmapImage WaitImage
        {
            get
            {
                if (_waitImage == null)
                {
                    _waitImage = new BitmapImage();
                    _waitImage.BeginInit();
                    _waitImage.UriSource = new Uri(@"Images/Wait.png", UriKind.RelativeOrAbsolute);
                    _waitImage.EndInit();
                    _waitImage.Freeze();
                }

                return _waitImage;
            }
        }

        private static BitmapImage _runImage;
        public static BitmapImage RunImage
        {
            get
            {
                if (_runImage == null)
                {
                    _runImage = new BitmapImage();
                    _runImage.BeginInit();
                    _runImage.UriSource = new Uri(@"Images/Run.png", UriKind.RelativeOrAbsolute);
                    _runImage.EndInit();
                    _runImage.Freeze();
                }

                return _runImage;
            }
        }

        public Software SoftwareEntry { get; set; }
        public ServiceInformation ServiceInformation { get; set; }

        public Guid Guid { get; private set; }

        public string Name { get; private set; }

        public string DisplayName { get; private set; }

        public string MsiPath { get; private set; }

        public string RelativePath { get; private set; }

        public string Description { get; private set; }

        public string Version { get; private set; }

        public string Url { get; private set; }

        public string EulaUrl { get; private set; }

        public string Arguments { get; private set; }

        public List<File> Files { get; set; }

        public bool IsDownloaded => Downloader.DownloadFinished;

        public Downloader Downloader { get; private set; }

        /// <summary>
        /// Null when no Downloader exists, as after the parameterless constructor.
        /// </summary>
        public Extractor Extractor => Downloader?.Extractor;

        public bool IsExtracted => false;

        private string _statusText;

        /// <summary>
        /// Setting this raises PropertyChanged on every assignment, even when the value is
        /// unchanged, so bound text refreshes each time.
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            set
            {
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        /// <summary>
        /// Each flag lower-cases DisplayName and Name and tests either for a substring, so matching
        /// ignores case and position. For example, Name "File Sync Agent" becomes "file sync
        /// agent", which contains "sync" and sets IsSync.
        /// </summary>
        public bool IsMessaging => DisplayName.ToLower().Contains("messaging") || Name.ToLower().Contains("messaging");
        public bool IsReplication => DisplayName.ToLower().Contains("replikation") || DisplayName.ToLower().Contains("replication") || DisplayName.ToLower().Contains("replizierung") || Name.ToLower().Contains("replikation") || Name.ToLower().Contains("replication") || Name.ToLower().Contains("replizierung");
        public bool IsMobile => DisplayName.ToLower().Contains("mobile") || Name.ToLower().Contains("mobile");
        public bool IsSync => DisplayName.ToLower().Contains("sync") || Name.ToLower().Contains("sync");
        public bool IsIndex => DisplayName.ToLower().Contains("index") || Name.ToLower().Contains("index");
        public bool IsWebclient => DisplayName.ToLower().Contains("web client") || Name.ToLower().Contains("web client") || DisplayName.ToLower().Contains("webclient") || Name.ToLower().Contains("webclient");
        public bool IsEcs => DisplayName.ToLower().Contains("ecs") || Name.ToLower().Contains("ecs");
        public bool IsDms => DisplayName.ToLower().Contains("dms") || Name.ToLower().Contains("dms");
        public bool IsCalCardDav => DisplayName.ToLower().Contains("caldav") || Name.ToLower().Contains("caldav") || DisplayName.ToLower().Contains("carddav") || Name.ToLower().Contains("carddav") || DisplayName.ToLower().Contains("cal") || Name.ToLower().Contains("cal") || DisplayName.ToLower().Contains("calendar") || Name.ToLower().Contains("calendar");


        public event EventHandler.SetupProgressBarEventHandler OnSetupProgressBar;
        /// <summary>
        /// Matches a line of the form Version = value, with Multiline letting ^ and $ anchor at
        /// each line. The quoted alternative is tried first, so Version = "1.2" captures 1.2
        /// without quotes, while Version=1.2 captures 1.2 through the second alternative.
        /// </summary>
        static Regex _regex = new Regex(@"^Version\s*=\s*(""(?<Version>.*)""|(?<Version>.*))$", RegexOptions.Multiline);

        public SoftwareInformation()
        {

        }
        /// <summary>
        /// softwareEntry must not be null, since its fields are read at once.
        /// </summary>
        public SoftwareInformation(Software softwareEntry, string extractLocation = null)
        {
            SoftwareEntry = softwareEntry;

            Name = softwareEntry.Name;
            // A blank Displayname falls back to Name; otherwise a leading "Cloud " is removed, so
            // "Cloud Sync" becomes "Sync". "cloud sync" keeps its text because the prefix test is
            // case-sensitive.
            DisplayName = string.IsNullOrWhiteSpace(softwareEntry.Displayname)
                ? softwareEntry.Name :
                softwareEntry.Displayname.StartsWith("Cloud ") ?
                    softwareEntry.Displayname.Substring("Cloud ".Length) :
                    softwareEntry.Displayname;
            MsiPath = softwareEntry.Filename;
            RelativePath = softwareEntry.Path;
            Description = softwareEntry.Notes;
            Version = softwareEntry.Version;
            Url = softwareEntry.Url;
            EulaUrl = softwareEntry.Eula;
            Arguments = softwareEntry.Arguments;
            Files = softwareEntry.Files;

            // The download target is Global.TempPath joined with Name, after
            // ToolBox.ReplaceInvalidChars with an underscore replacement, plus .zip;
            // extractLocation passes through unchanged and is null by default.
            Downloader = new Downloader(Url, System.IO.Path.Combine(Global.TempPath, ToolBox.ReplaceInvalidChars(Name, "_") + ".zip"), extractLocation);
        }

        public bool CheckFolder(string rootPath)
        {
            // Delegates to FileInformation.CheckFolder with this product's file list and the given
            // root folder.
            return FileInformation.CheckFolder(Files, rootPath);
        }

        public override string ToString()
        {
            return DisplayName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call does nothing when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}

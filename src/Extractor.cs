/*
 * Opens a zip archive and writes its file entries below a target folder, reporting progress
 * through events. Setting ZipPath opens the archive and recounts the entries to extract, and the
 * constructor does this, so each instance has an open archive. Start copies every filtered entry.
 * Entries that resolve outside the target are refused, and failures are logged per entry so the
 * loop can go on. At the end it raises the hide and finished events and returns the names it
 * wrote. CheckMd5 passes file verification to FileInformation.CheckFolder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using InstallWizard.Settings;


namespace InstallWizard
{
    public class Extractor
    {
        #region vars
        private string _zipPath;
        #endregion vars

        #region props
        #region status
        public string ZipPath
        {
            get => _zipPath;
            // Each assignment opens a new archive. A missing file or one that is not a zip throws
            // here, and from the constructor.
            set
            {
                _zipPath = value;
                ZipArchive = ZipFile.OpenRead(value);
                // Uses the same filter as Start, so the progress total matches the loop. Example:
                // the entries "a/", "a/b.dll" and "update_x.exe" give 1.
                ItemCount = EntriesToExtract.Count();
            }
        }

        public ZipArchive ZipArchive { get; private set; }
        /// <summary>File entries, without folder entries (ending in "\" or "/") and update_ entries.</summary>
        private IEnumerable<ZipArchiveEntry> EntriesToExtract => ZipArchive.Entries.Where(x => !x.FullName.EndsWith(@"\") && !x.FullName.EndsWith("/") && !x.FullName.ToLower().Contains("update_"));
        public int ItemCount { get; private set; }
        public string TargetFolder { get; set; }



        /// <summary>
        /// Set once the loop ends, even if some entries failed.
        /// </summary>
        public bool IsExtracted { get; private set; } = false;
        #endregion status
        #endregion props

        #region events
        public event EventHandler.SetupProgressBarEventHandler OnSetupProgressBar;
        public event EventHandler.AdjustProgressBarValueEventHandler OnAdjustProgressBarValue;
        public event EventHandler.HideProgressBarEventHandler OnHideProgressBar;
        public event System.EventHandler OnExtractFinished;
        #endregion events


        #region constructor & init
        /// <summary>
        /// Unlike Downloader, a blank zipPath throws to the caller. Only a null targetFolder falls
        /// back to the configured update path.
        /// </summary>
        public Extractor(string zipPath, string targetFolder = null)
        {
            if (string.IsNullOrWhiteSpace(zipPath))
                throw new ArgumentNullException(zipPath);

            ZipPath = zipPath;
            TargetFolder = targetFolder ?? UpdatePathSettings.UpdatePathLocation;
        }
        #endregion constructor & init

        #region methods
        public List<string> Start(string targetFolder = null)
        {
            try
            {
                // Overrides the folder for this call only; TargetFolder is not changed.
                targetFolder = targetFolder ?? TargetFolder;

                int curProc = 0;
                var parsedFiles = new List<string>();
                foreach (ZipArchiveEntry file in EntriesToExtract)
                {
                    string destinationPath = Path.Combine(targetFolder, file.FullName.Replace(@"\", "/"));

                    try
                    {
                        // An entry such as "../x.dll" resolves above the target, so it is logged
                        // through the per-entry catch, skipped and left out of the result.
                        if (!IsInsideFolder(targetFolder, destinationPath))
                            throw new IOException($"zip entry points outside of the target folder: {file.FullName}");

                        ToolBox.CreateDirectory(destinationPath);

                        // File.Create truncates any existing file at the destination.
                        using (var stream = file.Open())
                        using (var fileStream = System.IO.File.Create(destinationPath))
                        {
                          stream.CopyTo(fileStream);
                        }

                        // Added once the content is written, so a later failure of
                        // SetLastWriteTime still leaves the name listed, with an error logged.
                        parsedFiles.Add(file.FullName);
                        
                        // Gives the file the modification time stored in the entry.
                        System.IO.File.SetLastWriteTime(destinationPath, file.LastWriteTime.DateTime);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // If this logging call throws, the catch below logs again with the
                            // archive object in place of the path.
                            Global.WriteErrorLog(ex, $"cannot update file: {file.FullName}\r\nfrom: {targetFolder}\r\nto {targetFolder}", MethodBase.GetCurrentMethod(), new object[]{ ZipPath, targetFolder });
                        }
                        catch (Exception exEx)
                        {
                            Global.WriteInfoLog($"saving information: {exEx.Message}");

                            Global.WriteErrorLog(ex, $"cannot update file: {file.FullName}\r\nfrom: {targetFolder}\r\nto {targetFolder}", MethodBase.GetCurrentMethod(), new object[]{ ZipArchive, targetFolder });
                        }
                    }

                    // Failed entries are counted too, so the progress reaches ItemCount.
                    curProc++;
                    // With an adjust subscriber the bar steps by one. Otherwise setup is called
                    // again for each entry, with the total and the current count.
                    if (OnAdjustProgressBarValue != null)
                        OnAdjustProgressBarValue.Invoke(null, 1, null, null);
                    else
                    {
                        OnSetupProgressBar?.Invoke(null, "Extracting", ItemCount, curProc);
                    }
                }

                OnHideProgressBar?.Invoke(null);

                IsExtracted = true;
                OnExtractFinished?.Invoke(this, EventArgs.Empty);

                return parsedFiles;
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
                // IsExtracted stays false on this path.
                return null;
            }
        }

        /// <summary>
        /// An empty folder means the current directory. The trailing separator keeps "C:\app" from
        /// matching "C:\app2\x", and the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;

            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        public bool CheckMd5(SoftwareInformation software, string rootPath = null) => CheckMd5(software.Files, rootPath);

        public bool CheckMd5(List<AMTANGEE.Cloud.SoftwareService.Models.File> files, string rootPath = null)
        {
            // Without a rootPath, the files are checked under TargetFolder.
            rootPath = rootPath ?? TargetFolder;
            return FileInformation.CheckFolder(files, rootPath);
        }
        #endregion methods
    }
}

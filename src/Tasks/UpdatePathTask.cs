using InstallWizard.Settings;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading.Tasks;

namespace InstallWizard.Tasks
{
    /// <summary>
    /// Task to handle the download and extraction of ZENREREX updates if the updatepath is not found
    /// </summary>
    public class UpdatePathTask : ITask, IUpdatesProgressBar
    {
        #region Properties

        /// <inheritdoc/>
        public string TaskDisplayName { get; set; }

        /// <inheritdoc/>
        public ITask NextTask { get; set; }

        /// <inheritdoc/>
        public event EventHandler.SetupProgressBarEventHandler OnSetupProgressBar;

        /// <inheritdoc/>
        public event EventHandler.AdjustProgressBarValueEventHandler OnAdjustProgressBarValue;

        /// <inheritdoc/>
        public event EventHandler.HideProgressBarEventHandler OnHideProgressBar;

        /// <summary>
        /// Event is fired when the download and extraction of all updates is finished
        /// </summary>
        public event EventHandler.TaskFinished DownloadFinished;

        /// <summary>
        /// Event is fired when this task is finished
        /// </summary>
        public event EventHandler.TaskFinished MainTaskFinished;

        /// <inheritdoc cref="ITask.Task"/>
        public Task DownloadTask { get; set; }

        /// <summary>
        /// Local path where the update zip will be saved
        /// </summary>
        public string ZipPath;

        /// <inheritdoc cref="ITask.Complete"/>
        public bool DownloadComplete { get; set; }

        /// <inheritdoc cref="ITask.Running"/>
        public bool DownloadRunning { get; set; }

        private Downloader _downloader;

        /// <inheritdoc cref="ITask.Task"/>
        public Task<int> MainTask { get; set; }

        /// <inheritdoc cref="ITask.Complete"/>
        public bool MainTaskComplete { get; set; }

        /// <inheritdoc cref="ITask.Running"/>
        public bool MainTaskRunning { get; set; }

        #endregion Properties

        /// <summary>
        /// Constructor of the UpdatePathTask class
        /// </summary>
        public UpdatePathTask()
        {
            this.TaskDisplayName = "Update path Task";
            // Every instance uses the same file name under Global.TempPath.
            this.ZipPath = Path.Combine(Global.TempPath, "Updatepath.zip");

            // The task is created unstarted so that Start decides when it runs. Task.Start can
            // only be called once, so a second Start throws InvalidOperationException.
            DownloadTask = new Task(StartDownload);
        }

        /// <inheritdoc/>
        public void Start()
        {
            DownloadTask.Start();
        }

        /// <summary>
        /// Runs on DownloadTask. It ends in one of three ways: a skip that reports true, an
        /// exception that reports false, or a started download whose result arrives later through
        /// DownloadFileCompleted.
        /// </summary>
        private void StartDownload()
        {
            try
            {
                DownloadRunning = true;

                //if the update file check is started or still running then wait for it to finish to not interrupt the compare process
                if (UpdatePathSettings.FileCheckTask.Status == TaskStatus.Running || UpdatePathSettings.FileCheckTask.Status == TaskStatus.WaitingToRun)
                {
                    OnSetupProgressBar?.Invoke(this, "update file check", 1);
                    // Blocking here only holds up DownloadTask's thread, not the caller of Start.
                    // The progress bar set up just before stays visible while waiting.
                    UpdatePathSettings.FileCheckTask.Wait();
                }

                //no download checked so skip this task
                if (!UpdatePathSettings.DownloadUpdatepath)
                {
                    // With the download option off, the task reports success without touching
                    // UpdatePathLocation.
                    DownloadRunning = false;
                    DownloadComplete = true;
                    DownloadFinished(this, true);
                    return;
                }

                //show the progessbar with indeterminated source if it is used for checking the update files
                OnSetupProgressBar?.Invoke(this, "Initializing download", 1);

                //the updatepath source is already there so don`t download the update zip and skip the task
                if (UpdatePathSettings.Software.CheckFolder(UpdatePathSettings.UpdatePathLocation))
                {
                    // Finding the source counts as success, so DownloadFinished reports true.
                    // Nothing is backed up, downloaded or shared on this path.
                    Global.WriteDebugLog("Software source already exists");
                    DownloadRunning = false;
                    DownloadComplete = true;
                    DownloadFinished(this, true);
                    return;
                }

                //moving old software version
                if (UpdatePathSettings.BackupOldData)
                {
                    string backupFolder = Path.Combine(UpdatePathSettings.UpdatePathLocation, Constants.BackupLocation);

                    // CreateDirectory is a no-op when the folder exists, so repeated runs share
                    // one backup folder. A name already present there makes the Move throw, which
                    // ends in the catch below.
                    Directory.CreateDirectory(backupFolder);

                    // The backup folder lies inside UpdatePathLocation itself, so it is filtered
                    // out here. Otherwise Directory.Move would be asked to move it into itself and
                    // throw.
                    foreach (string folder in Directory.GetDirectories(UpdatePathSettings.UpdatePathLocation).Where(x => !x.EndsWith(Constants.BackupLocation)))
                    {
                        Directory.Move(folder, Path.Combine(backupFolder, Path.GetFileName(folder)));
                    }

                    // Only top-level files are moved, because subfolders went with their
                    // directories above. The backup folder is a directory, so this list never
                    // includes it.
                    foreach (string file in Directory.GetFiles(UpdatePathSettings.UpdatePathLocation))
                    {
                        File.Move(file, Path.Combine(backupFolder, Path.GetFileName(file)));
                    }
                }

                _downloader = new Downloader(UpdatePathSettings.Software.Url, ZipPath, null);

                _downloader.OnAdjustProgressBarValue += DownloadProgress;
                _downloader.OnDownloadCompleted += DownloadFileCompleted;

                Global.WriteDebugLog("Update path: Starting download");

                // This call does not wait for the download. DownloadRunning therefore stays true
                // after this method returns, and only DownloadFileCompleted or the catch below
                // clears it.
                _downloader.StartDownloadAsync();
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Update path: Starting download failed");
                // DownloadComplete stays false here, so a failure never looks like a finished
                // download.
                DownloadRunning = false;
                Global.WriteErrorLog(ex);
                DownloadFinished?.Invoke(this, false);
            }
        }

        private void DownloadProgressChanged(int valueChange, int maximum = 0)
        {
            OnAdjustProgressBarValue?.Invoke(this, valueChange, null, maximum);
        }

        private void DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            try
            {
                // A failed or cancelled download leaves no complete zip to extract.
                if (e.Error != null || e.Cancelled)
                {
                    DownloadRunning = false;
                    DownloadFinished(this, false);
                    return;
                }

                Global.WriteDebugLog("Update path: Download of update file completed");

                //extract software source
                Global.WriteDebugLog("Update path: Starting extraction of update files");

                //extract software source
                Extractor extractor = new Extractor(ZipPath, UpdatePathSettings.UpdatePathLocation);

                // The archive's item count is the maximum, so each ExtractionProgress step
                // advances against that total.
                OnSetupProgressBar(this, "Extraction", extractor.ItemCount, 0);

                extractor.OnAdjustProgressBarValue += ExtractionProgress;

                var extriactedFiles = extractor.Start();

                // Any difference between the archive's item count and the files actually extracted
                // counts as failure. In that case no share is created and DownloadComplete stays
                // false.
                if (extractor.ItemCount != extriactedFiles.Count)
                {
                    DownloadRunning = false;
                    DownloadFinished(this, false);
                    return;
                }

                // The share is only created when the option is set and no existing share already
                // covers the path. Failures inside CreateShare are only logged and never turn the
                // result to false.
                if (UpdatePathSettings.CreateShare && !ToolBox.GetSharedFolders().Contains(UpdatePathSettings.UpdatePathLocation))
                    CreateShare();

                DownloadRunning = false;
                DownloadComplete = true;
                DownloadFinished(this, true);

                Global.WriteDebugLog("Update path: Extraction complete");
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Update path: Extraction failed");
                DownloadRunning = false;
                Global.WriteErrorLog(ex);
                DownloadFinished?.Invoke(this, false);
            }
        }

        /// <summary>
        /// Shares UpdatePathLocation under UpdatePathSettings.ShareName with a DACL holding a
        /// single access-allowed ACE for Everyone. Every failure, thrown or returned, is only
        /// written to the debug log.
        /// </summary>
        private void CreateShare()
        {
            try
            {
                // Get the ManagementClass for creating new shares.

                const int ACE_ACCESS_ALLOWED = 0;

                ManagementClass klass = new ManagementClass("Win32_Share");

                // Get the parameters for the method to invoke.
                ManagementBaseObject inParams = klass.GetMethodParameters("Create");
                // Fill in the input parameters
                inParams["Description"] = "Cloud software source";   // Share is the resource to be shared.
                inParams["Name"] = UpdatePathSettings.ShareName;
                inParams["Path"] = UpdatePathSettings.UpdatePathLocation;
                inParams["Type"] = 0;  // a disk drive share.

                //Get SID of the EveryOne group - we need to translate the predefined alias into a SID There are a large number of predefined
                //aliases on CLients and Servers. However, this particular on can be done with the predefined alias string since it is
                //documented as a FYI at
                //https://msdn.microsoft.com/en-us/library/windows/desktop/aa379649.aspx

                NTAccount NTAccount = new NTAccount(null, @"Everyone");
                // Translating the Everyone alias gives the SID that Win32_Trustee takes as a byte
                // array.
                SecurityIdentifier SID = (SecurityIdentifier)NTAccount.Translate(typeof(SecurityIdentifier));
                byte[] SIDArray = new byte[SID.BinaryLength];
                SID.GetBinaryForm(SIDArray, 0);

                //Create ManagementObject for ACE (Access Allowed). We trustee this ACE to the Everyone SID and give it read and execute share permission
                ManagementObject everyoneACE = new ManagementClass("Win32_ACE")
                {
                    ["AccessMask"] = 1179817,
                    ["AceFlags"] = 3,
                    ["AceType"] = ACE_ACCESS_ALLOWED,
                    ["Trustee"] = new ManagementClass("Win32_Trustee")
                    {
                        ["Domain"] = null,
                        ["Name"] = "Everyone",
                        ["SID"] = SIDArray
                    }
                };

                //Create the security descriptor with an inline initializer
                ManagementObject securityDescriptor = new ManagementClass("Win32_SecurityDescriptor")
                {
                    ["ControlFlags"] = 4, //SE_DACL_PRESENT flag
                    ["DACL"] = new object[] { everyoneACE }
                };

                //Set the inParam SecurityDescriptor parameter
                inParams["Access"] = securityDescriptor;

                //Perform the Invoke to create the share - we've set up the passed
                //securityDescriptor as the Access parameter.

                ManagementBaseObject OutParams = klass.InvokeMethod("Create", inParams, null);

                // Win32_Share.Create returns a uint32. Zero means success, and every other code is
                // only logged.
                uint retVal = (uint)OutParams.Properties["ReturnValue"].Value;

                switch (retVal)
                {
                    case 0:
                        Global.WriteDebugLog("Update path: Network share creation successfull");
                        break;

                    case 2:
                        Global.WriteDebugLog("Update path: Network share already exists");
                        break;

                    case 8:
                        Global.WriteDebugLog("Update path: Network share creation failed - unknown failure");
                        break;

                    case 9:
                        Global.WriteDebugLog("Update path: Network share creation failed - invalid name");
                        break;

                    case 10:
                        Global.WriteDebugLog("Update path: Network share creation failed - invalid level");
                        break;

                    case 21:
                        Global.WriteDebugLog("Update path: Network share creation failed - invalid parameter");
                        break;

                    case 22:
                        Global.WriteDebugLog("Update path: Network share creation failed - duplicate share");
                        break;

                    case 23:
                        Global.WriteDebugLog("Update path: Network share creation failed - redirected path");
                        break;

                    case 24:
                        Global.WriteDebugLog("Update path: Network share creation failed - unknown device or directory");
                        break;

                    case 25:
                        Global.WriteDebugLog("Update path: Network share creation failed - net name not found");
                        break;

                    default:
                        Global.WriteDebugLog("Update path: Network share creation failed - unknown error");
                        break;
                }
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Update path: Network share creation failed");
                Global.WriteDebugLog(ex);
            }
        }

        private void DownloadProgress(IUpdatesProgressBar sender, int? valueChange, string statusText, int? maximum)
        {
            // Null values become 0 before being passed on, while ExtractionProgress forwards them
            // unchanged.
            DownloadProgressChanged(valueChange ?? 0, maximum ?? 0);
        }

        private void ExtractionProgress(IUpdatesProgressBar sender, int? valueChange, string statusText, int? maximum)
        {
            OnAdjustProgressBarValue?.Invoke(this, valueChange, null, maximum);
        }
    }
}

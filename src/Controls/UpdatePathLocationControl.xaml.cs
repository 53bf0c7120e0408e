/*
 * Provides a wizard page where the user chooses a folder for update data and, optionally, a share
 * name shown as a UNC path. Activate fills in defaults, and CheckInput validates the input and
 * inspects any existing content in the folder, comparing its assembly version with the chosen
 * license and asking about a backup. DoYourThing writes the choices into UpdatePathSettings,
 * starts file checks, and may relink the page sections to skip the SQL section. State is shared
 * through the static UpdatePathSettings, SqlServerInstallSettings and Global members, not kept on
 * the control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using InstallWizard.Settings;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for UpdatePathLocationControl.xaml
    /// </summary>
    public partial class UpdatePathLocationControl : UserControl, IPageControl
    {
        #region IPageControl Members

        private IPageContainer pageContainer;
        public IPageContainer PageContainer { get => pageContainer; set => pageContainer = value; }
        public UserControl ThisControl { get => this; }
        public string Title { get => "Specify update path settings:"; }
        public string Headline { get => Title; }

        /// <summary>
        /// The getter is true only when the panel is Visible. Activate overwrites this setting from
        /// the license each time it runs.
        /// </summary>
        public bool ShowCreateShare { set => SpCreateShare.Visibility = value ? Visibility.Visible : Visibility.Collapsed; get => SpCreateShare.Visibility == Visibility.Visible; }

        #endregion

        /// <summary>
        /// InitializeComponent can raise TextChanged and Checked while XAML applies its initial
        /// values, before every named element exists. The handlers return early until this flag is
        /// set.
        /// </summary>
        bool _initialized;
        public UpdatePathLocationControl()
        {
            _initialized = false;
            InitializeComponent();
            _initialized = true;
            // Builds a UNC path from the machine's FQDN and the share name. For example,
            // host.domain with share Updates gives \\host.domain\Updates.
            TbUpdatePathUncPath.Text = "\\\\" + ToolBox.GetFQDN() + "\\" + TbShareName.Text;
        }

        bool resolverAdded = false;
        public void Activate()
        {
            SpCreateShare.Visibility = Global.LicenseIsReplikation == true ? Visibility.Collapsed : Visibility.Visible;

            // Defaults are applied only while the path is empty, so a path the user already chose
            // survives when the page is activated again.
            if (String.IsNullOrWhiteSpace(TbTargetPath.Text))
            {
                TbTargetPath.Text = Constants.Path_Software_Program_Repository_Shared_TargetPath;
                TbUpdatePathUncPath.Text = "\\\\" + ToolBox.GetFQDN() + "\\" + TbShareName.Text;
            }
        }

        public bool CheckInput()
        {
            TbTargetPath.Focus();
            if (Global.IgnoreAllChecks)
                return true;
            List<String> errorMessages = new List<String>();

            if (String.IsNullOrWhiteSpace(TbTargetPath.Text))
                errorMessages.Add("Please enter the location of the update folder.");
            else if (!ToolBox.DirectoryExistsOrIsCreated(TbTargetPath.Text))
                errorMessages.Add("The folder does not exists and could not be created.");

            // The share name is only required when the create-share box is checked.
            if (ChkBCreateShare.IsChecked == true)
            {
                if (!(TbShareName.Text.Length > 0))
                    errorMessages.Add("Please enter a name for the share.");
            }

            if (errorMessages.Count > 0)
            {
                ToolBox.ShowCheckInputMessageBox(errorMessages.ToArray());
                return false;
            }

            // The folder counts as occupied if it has any subfolder other than a drive-root
            // recycle bin, or any file outside a .faillog path. Lowercasing makes these tests
            // case-insensitive. For example, D:\ holding only D:\$RECYCLE.BIN counts as empty, and
            // no version check or backup prompt follows.
            if (Directory.Exists(TbTargetPath.Text) && (Directory.GetDirectories(TbTargetPath.Text).Count(x => !x.ToLower().EndsWith(@":\$recycle.bin")) > 0 || Directory.GetFiles(TbTargetPath.Text).Count(x => !(x.ToLower().Contains(@"\.faillog") || x.ToLower().EndsWith(@":\$recycle.bin"))) > 0))
            {
                var assemblyFile = Path.Combine(TbTargetPath.Text, Constants.Assembly, Constants.CaveAssembly);
                if (File.Exists(assemblyFile))
                {
                    var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyFile);
                    var current = versionInfo.FileMajorPart.ToString() + "." + versionInfo.FileMinorPart.ToString();
                    var vergl = current.CompareVersions(Global.ChosenLicense.Version);
                    Global.WriteDebugLog($"current={current}");
                    Global.WriteDebugLog($"ChosenLicense.Version={Global.ChosenLicense.Version}");
                    Global.WriteDebugLog($"vergl={vergl.ToString()}");
                    // Existing data of the same or a newer version means no download. A negative
                    // result is treated as older data, and the page only proceeds if the user
                    // agrees to a backup.
                    if (vergl > 0)
                    {
                        UpdatePathSettings.DownloadUpdatepath = false;
                    }
                    else if (vergl == 0)
                    {
                        UpdatePathSettings.DownloadUpdatepath = false;
                    }
                    else
                    {
                        if (MessageBox.Show("The existing data is from an older AMOS version. Should the existing data be backupped?", "Value check!", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                            return false;

                        UpdatePathSettings.BackupOldData = true;
                    }
                }
                else
                {
                    // When the assembly file is missing, the version cannot be checked. The user
                    // must agree to a backup to continue.
                    if (MessageBox.Show("The existing data could not be verified. Should the existing data be backupped?", "Value check!", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return false;

                    UpdatePathSettings.BackupOldData = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Contains no await, so it runs synchronously and returns a completed task. Any exception
        /// is logged and reported as false.
        /// </summary>
        public async Task<bool> DoYourThing()
        {
            if (Global.IgnoreAllChecks)
                return true;
            try
            {
                Directory.CreateDirectory(TbTargetPath.Text);
                UpdatePathSettings.UpdatePathLocation = TbTargetPath.Text;
                // In license-only mode, the assembly location is recorded as the Assembly
                // subfolder of the chosen path.
                if (Global.LicenseOnly) Global.LicenseOnlyAssemblyLocation = Path.Combine(TbTargetPath.Text, Constants.Assembly);
                UpdatePathSettings.StartFileCheck();
                var createShare = ChkBCreateShare.IsChecked == true;
                UpdatePathSettings.CreateShare = createShare;
                if (createShare) UpdatePathSettings.ShareName = TbShareName.Text;



                if (!Global.UpdatepathOnly)
                {
                    if (SqlServerInstallSettings.InstallSqlServer) SqlServerInstallSettings.StartFileCheck();
                }
                else
                {
                    // In update-path-only mode, when the next section is the SQL section, this
                    // page is linked straight to the install service section in both directions,
                    // so the SQL pages are skipped.
                    if (PageContainer.PageSection?.NextSection == Global.SqlSection)
                    {
                        PageContainer.PageSection.NextSection = Global.InstallServiceSection;
                        Global.InstallServiceSection.PreviousSection = PageContainer.PageSection;
                    }
                }

                // Registers the Assembly subfolder of the chosen path with
                // App.AddAssemblyResolver.
                App.AddAssemblyResolver(Path.Combine(TbTargetPath.Text, Constants.Assembly));

                return true;
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
                return false;
            }
        }

        #region Eventhandler

        private void BtnUpdatePath_Click(object sender, RoutedEventArgs e)
        {
            using (var selectFolderDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Cancelling the dialog leaves the current path untouched. The using block
                // disposes the dialog either way.
                if (selectFolderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;
                TbTargetPath.Text = selectFolderDialog.SelectedPath;
            }
        }

        private void ShareName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_initialized)
                return;
            // An empty share name clears the UNC path and hides the location text, since no path
            // can be built.
            if (TbShareName.Text.Length == 0)
            {
                TbUpdatePathUncPath.Text = "";
                TbShareLocationText.Visibility = Visibility.Hidden;
                return;
            }
            TbUpdatePathUncPath.Text = "\\\\" + ToolBox.GetFQDN() + "\\" + TbShareName.Text;
            // The location text becomes visible again only while the create-share box is checked.
            if (ChkBCreateShare.IsChecked == true) TbShareLocationText.Visibility = Visibility.Visible;
        }

        private void ChkBCreateShare_Checked(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
                return;
            // The UNC panel is enabled exactly when the box is checked. The location text is
            // refreshed only when a share name exists to build it from.
            SpUnc.IsEnabled = ChkBCreateShare.IsChecked == true;
            if (ChkBCreateShare.IsChecked != true) TbShareLocationText.Visibility = Visibility.Hidden;
            else if (TbShareName.Text.Length > 0)
            {
                TbShareLocationText.Visibility = Visibility.Visible;
                TbUpdatePathUncPath.Text = "\\\\" + ToolBox.GetFQDN() + "\\" + TbShareName.Text;
            }
        }

        #endregion
    }
}

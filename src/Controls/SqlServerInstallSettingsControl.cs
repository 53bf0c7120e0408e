/*
 * Collects the settings for installing a new SQL Server instance and turns them into the wizard's
 * shared install and connection settings. Activate fills the version list from the software
 * service, filters it by Windows version and UI language, and shows the current Windows account.
 * CheckInput validates the instance name, port and sa password and reports all field problems in
 * one message box; only then does it check whether the instance already exists and whether the
 * port is free. DoYourThing copies the values into SqlServerInstallSettings and
 * SqlConnectionSettings, builds Global.SqlConnection, and adds or refreshes a license page after
 * this one when the chosen version has a downloadable EULA.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AMTANGEE.Cloud.SoftwareService;
using InstallWizard.Settings;

namespace InstallWizard.Controls
{
    public partial class SqlServerInstallSettingsControl : UserControl, IPageControl
    {
        public IPageContainer PageContainer { get; set; }
        public UserControl ThisControl => this;

        public string Title => InstallWizard.Resources.SqlServer_InstallSettings;
        public string Headline => Title;


        public SqlServerInstallSettingsControl()
        {
            InitializeComponent();
        }

        public void Activate()
        {
            CbSqlVersion.Focus();

            if (Global.IgnoreAllChecks) return;

            // The Select is deferred, so the filters below stack on top of it until a ToList
            // materialises them.
            IEnumerable<SoftwareInformation> sqls = Global.SoftwareServiceClient.GetSoftware(SoftwareCategories.SQLServer).Data.Software.Select(x => new SoftwareInformation(x));

            try
            {
                // The first two characters of Version are parsed as the major number. On Windows
                // 6.1 or earlier only entries up to 12 remain, and on 6.2 and 6.3 only entries up
                // to 15; e.g. "15.0.2000" is kept on 6.3 but dropped on 6.1. Because ToList forces
                // the parsing inside the try, a version that does not parse only logs and leaves
                // sqls unfiltered.
                if (ToolBox.OsVersion.Major < 6 || (ToolBox.OsVersion.Major == 6 && ToolBox.OsVersion.Minor <= 1)) sqls = sqls.Where(x => int.Parse(x.Version.Substring(0, 2)) <= 12).ToList();
                else if (ToolBox.OsVersion.Major < 10) sqls = sqls.Where(x => int.Parse(x.Version.Substring(0, 2)) <= 15).ToList();
                // else: Windows 10 and later
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
            }

            // filter Sql server not matching the system language
            if (!CultureInfo.InstalledUICulture.Name.StartsWith("en"))
                sqls = sqls.Where(x => x.DisplayName.Contains(Language.German));
            
            // The list is materialised here so the ComboBox does not re-run the deferred LINQ
            // filters, and the preselection below picks one of the very items it shows.
            CbSqlVersion.ItemsSource = sqls = sqls.OrderByDescending(x => x.Name).ToList();
            // On an English UI the preselection is the entry with the highest DisplayName
            // containing "SQL Server 2014", or none when no entry contains it. On other UIs it is
            // the first item in Name-descending order.
            if ((sqls?.Count() ?? 0) > 0)
                if (CultureInfo.InstalledUICulture.Name.StartsWith("en"))
                    CbSqlVersion.SelectedItem = sqls.OrderByDescending(x => x.DisplayName).FirstOrDefault(x => x.DisplayName.Contains(Language.EnglishSS1));
                else
                    CbSqlVersion.SelectedIndex = 0;

            // The account of the running process is only displayed here; DoYourThing does not
            // store it.
            TbWinUserName.Text = WindowsIdentity.GetCurrent().Name;

        }

        public bool CheckInput()
        {
            if (Global.IgnoreAllChecks) return true;

            // Each field adds at most one problem, the first rule in its chain that fails, so a
            // blank field reports just its label.
            var probs = new List<string>();

            // check instance name
            if (string.IsNullOrWhiteSpace(TbInstanceName.Text))
                probs.Add(InstallWizard.Resources.SqlServer_InstanceNameLabel);
            else if (TbInstanceName.Text.Length > 16)
                probs.Add(InstallWizard.Resources.SqlServer_InstanceNameLabel + ": " + InstallWizard.Resources.SqlServer_InstanceNameTooLong);
            else if (!ToolBox.InstanceNameIsOfValidCharacters(TbInstanceName.Text))
                probs.Add(InstallWizard.Resources.SqlServer_InstanceNameLabel + ": " + Language.InstanceNameInvalidCharacters);
            else
            {
                // Reached only for a non-blank name of at most 16 valid characters; every reserved
                // keyword found is listed, joined by commas, in a single entry.
                List<string> keywords = ToolBox.InstanceNameContainsSpecialKeywords(TbInstanceName.Text);
                if (keywords.Count > 0) probs.Add(InstallWizard.Resources.SqlServer_InstanceNameLabel + ": " + string.Format(Language.InstanceNameContainsSpecialKeyword, string.Join(", ", keywords)));
            }

            // check port
            if (string.IsNullOrWhiteSpace(TbPort.Text))
                probs.Add(InstallWizard.Resources.SqlServer_PortLabel);
            else
            {
                int port;
                // The port must parse as an int and lie in 1..65535; an occupied port is asked
                // about further down.
                if (!int.TryParse(TbPort.Text, out port))
                    probs.Add(InstallWizard.Resources.SqlServer_PortLabel + ": " + InstallWizard.Resources.SqlServer_PortMustBeANumber);
                else if (port > 65535 || port < 1)
                    probs.Add(InstallWizard.Resources.SqlServer_PortLabel + ": " + InstallWizard.Resources.SqlServer_PortMustBeBetween1And65535);
            }

            // check SQL user password
            if (string.IsNullOrWhiteSpace(TbSaPassword.Password))
                probs.Add(InstallWizard.Resources.PasswordLabel);
            else if (TbSaPassword.Password != TbSaPasswordConfirm.Password)
                probs.Add(InstallWizard.Resources.PasswordLabel + ": " + InstallWizard.Resources.PasswordConfirmationError);
            else if (TbSaPassword.Password.Length < 8)
                probs.Add(InstallWizard.Resources.PasswordLabel + ": " + InstallWizard.Resources.PasswordLength8Error);
            else if (TbSaPassword.Password.Length > 128)
                probs.Add(InstallWizard.Resources.PasswordLabel + ": " + InstallWizard.Resources.PasswordLength128Error);
            else if (!ToolBox.SqlPasswordIsValid(TbSaPassword.Password))
                probs.Add(InstallWizard.Resources.PasswordLabel + ": " + InstallWizard.Resources.SqlPasswordError);


            // Field problems stop the page before any system lookup, so the instance and port
            // checks below run only on well-formed input.
            if (probs.Count > 0)
            {
                ToolBox.ShowCheckInputMessageBox(probs.ToArray());
                return false;
            }

            // An existing instance with the same name is a hard stop that the user cannot
            // override.
            if (ToolBox.SqlInstanceExists(TbInstanceName.Text))
            {
                System.Windows.MessageBox.Show(InstallWizard.Resources.SqlInstanceAlreadyExist
                        , InstallWizard.Resources.SqlInstanceAlreadyExistTitle
                        , MessageBoxButton.OK
                        , MessageBoxImage.Error);

                return false;
            }

            

            // Check if port is occupied
            if (!ToolBox.PortIsAvailable(int.Parse(TbPort.Text)))
            {
                // The int.Parse above cannot fail, because a port that did not parse has already
                // returned. The user may accept an occupied port with Yes; any other answer
                // reveals the port editor and hides the summary so another port can be chosen.
                if (MessageBoxResult.Yes != System.Windows.MessageBox.Show(InstallWizard.Resources.PortIsOccupiedMessage
                        , InstallWizard.Resources.PortIsOccupied
                        , MessageBoxButton.YesNo
                        , MessageBoxImage.Question))
                {
                    SpPort.Visibility = Visibility.Visible;
                    TbPortSummary.Visibility = Visibility.Collapsed;
                    return false;
                }
            }

            return true;
        }

        public async Task<bool> DoYourThing()
        {
            // With IgnoreAllChecks set, nothing is stored and no license page is added.
            if (Global.IgnoreAllChecks) return true;

            // Points the section's ContinuePage at this page's container; skipped when either one
            // is null.
            if (PageContainer?.PageSection != null) PageContainer.PageSection.ContinuePage = PageContainer;

            SqlServerInstallSettings.InstanceName = TbInstanceName.Text;
            SqlServerInstallSettings.SaPassword = TbSaPassword.Password;
            SqlServerInstallSettings.InstallSqlServer = true;
            // Null when nothing is selected, which also skips the license handling below.
            SqlServerInstallSettings.ChosenSqlServer = CbSqlVersion.SelectedItem as SoftwareInformation;
            // Parsed again from the text box; once CheckInput has passed, it is a number from 1 to
            // 65535.
            SqlServerInstallSettings.Port = int.Parse(TbPort.Text);

            var csb = new SqlConnectionStringBuilder();
            // The same value goes into the connection string and SqlConnectionSettings: a local
            // server with the instance name appended, e.g. SQL1 gives .\SQL1, and a blank name
            // gives just ".".
            csb.DataSource = SqlConnectionSettings.DataSource = "." + (string.IsNullOrWhiteSpace(TbInstanceName.Text) ? "" : @"\" + TbInstanceName.Text);
            csb.Encrypt = false;
            // The sa login with the chosen password is used, and both values are also written to
            // SqlConnectionSettings.
            csb.UserID = SqlConnectionSettings.UserName = "sa";
            csb.Password = SqlConnectionSettings.Password = TbSaPassword.Password;

            Global.SqlConnection = new SqlConnection(csb.ConnectionString);

            if (!string.IsNullOrWhiteSpace(SqlServerInstallSettings.ChosenSqlServer?.EulaUrl))
            {
                // A failed download returns null and leaves the page chain unchanged.
                string licenseText = LicenseControl.GetLicenseText(SqlServerInstallSettings.ChosenSqlServer.EulaUrl);

                if (!string.IsNullOrWhiteSpace(licenseText))
                {
                    // If the next page already is a license page, reuse it
                    LicenseControl licenseControl = PageContainer?.NextPage?.PageControl as LicenseControl;
                    if (licenseControl == null)
                    {
                        // Otherwise insert a new license page after this page

                        licenseControl = new LicenseControl(licenseText);
                        licenseControl.EulaNameAndArticle = Language.MicrosoftSoftwareLicenseTerms;
                        licenseControl.TextAccept = Language.IHaveReadAndAcceptTheseTerms;
                        licenseControl.TextDecline = Language.NoIDoNotAcceptTheseTerms;

                        var newPage = new PageTemplate(licenseControl);
                        newPage.PreviousPage = PageContainer;
                        // The new page is spliced in between this page and the former next page;
                        // NextPage has to be read before it is overwritten, or the rest of the
                        // wizard would be cut off.
                        newPage.NextPage = PageContainer.NextPage;
                        PageContainer.NextPage = newPage;
                    }
                    else
                    {
                        // SetText resets the reused page to Decline, so an earlier acceptance does
                        // not carry over to the newly loaded terms.
                        licenseControl.SetText(licenseText);
                        licenseControl.EulaNameAndArticle = Language.MicrosoftSoftwareLicenseTerms;
                        licenseControl.TextAccept = Language.IHaveReadAndAcceptTheseTerms;
                        licenseControl.TextDecline = Language.NoIDoNotAcceptTheseTerms;
                    }
                }
            }



            return true;
        }

        /// <summary>
        /// True only when a selected version with at least one file passes
        /// FileInformation.CheckFolder for the Sql subfolder of the update path.
        /// </summary>
        private bool CheckFolder()
        {
            SoftwareInformation sw = CbSqlVersion?.SelectedItem as SoftwareInformation;
            if (sw == null || !((sw.Files?.Count ?? 0) > 0)) return false;
            return FileInformation.CheckFolder(sw, System.IO.Path.Combine(UpdatePathSettings.UpdatePathLocation, "Sql"));
        }

        /// <summary>
        /// Runs the same folder check when the checkbox is ticked and shows a files-not-found error
        /// if it fails; with no selection or no files, nothing is checked.
        /// </summary>
        private void ChkBSqlAlreadyExists_Checked(object sender, RoutedEventArgs e)
        {
            SoftwareInformation sw = CbSqlVersion?.SelectedItem as SoftwareInformation;
            if (sw == null || !((sw.Files?.Count ?? 0) > 0)) return;

            if (!FileInformation.CheckFolder(sw, System.IO.Path.Combine(UpdatePathSettings.UpdatePathLocation, "Sql")))
            {
                ToolBox.ShowErrorMessageBox(InstallWizard.Language.SourceNotExist, InstallWizard.Language.FilesNotFound);
            }
        }

        private void HlChangePort_Click(object sender, RoutedEventArgs e)
        {
            // Swaps the port summary for the port editor, the same swap CheckInput makes when an
            // occupied port is refused.
            SpPort.Visibility = Visibility.Visible;
            TbPortSummary.Visibility = Visibility.Collapsed;
        }

        private void TbSaPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            // The alert appears on leaving the password box whenever a password has been typed,
            // and hides again when the box is empty.
            AlertBox.Visibility = TbSaPassword.Password.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Resource lookups plus two literal markers that Activate matches against DisplayName: one
        /// for the English preselection and one for the non-English filter.
        /// </summary>
        private class Language
        {
            public static string InstanceNameInvalidCharacters => InstallWizard.Resources.SqlServer_InstanceNameInvalidCharacters;
            static public string InstanceNameContainsSpecialKeyword
            {
                get
                {
                    return InstallWizard.Resources.SqlServer_InstanceNameContainsSpecialKeyword;
                }
            }
            public static string MicrosoftSoftwareLicenseTerms => InstallWizard.Resources.General_MicrosoftSoftwareLicenseTerms;
            public static string IHaveReadAndAcceptTheseTerms => InstallWizard.Resources.General_IHaveReadAndAcceptTheseTerms;
            public static string NoIDoNotAcceptTheseTerms => InstallWizard.Resources.General_NoIDoNotAcceptTheseTerms;
            public static string EnglishSS1 => "SQL Server 2014";
            public static string German => "German";
        }
    }
}

/*
 * Runs a wizard page that either backs up the database before going on or lets the user skip the
 * backup after typing a confirmation phrase. A backup can go to the SQL Server's own backup
 * directory or to a file the user picks. Activate fills in default paths and reads the server's
 * backup directory, first through SMO and then through a registry read with xp_instance_regread.
 * It also reads the server's machine name, which decides which controls show and which warnings
 * CheckInput raises. Control events call CheckInput(false) and report through OnCanContinue
 * whether the page may continue. DoYourThing writes the choice into BackupDbSettings and inserts a
 * DoBackupDatabaseControl page after this one, and a confirmed skip in CheckInput links past that
 * page again.
 */
using System;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using InstallWizard.Settings;

using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaktionslogik für BackupDatabaseControl.xaml
    /// </summary>
    public partial class BackupDatabaseControl : UserControl,
        IPageControl, IDelayedContinue
    {
        public IPageContainer PageContainer { get; set; }
        public UserControl ThisControl
        { get { return this; } }


        public string Title
        { get { return Headline; } }
        public string Headline
        {
            get { return "Create a backup of your database"; }
        }

        /// <summary>
        /// Raised with true or false whenever the page's ability to continue may have changed; it
        /// is invoked without a null check, so a handler must be attached before any of the raising
        /// methods run.
        /// </summary>
        public event EventHandler.CanContinueEventHandler OnCanContinue;

        public int? DatabaseSizeInMb { get; private set; }

        /// <summary>
        /// Stays false during InitializeComponent, so Checked and similar events raised while the
        /// XAML loads return early instead of touching controls that may not exist yet.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Machine name reported by the SQL Server, queried once in Activate and then reused; it
        /// stays null while unknown, including when that query fails.
        /// </summary>
        private string sqlServerHostName;

        public BackupDatabaseControl()
        {
            _isInitialized = false;
            sqlServerHostName = null;
            InitializeComponent();
            // Only from here on do the guarded handlers react to control events.
            _isInitialized = true;
        }

        private void BtnSearchTarget_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            // The dialog starts in the update path folder only when that setting is non-null and
            // the folder exists.
            if (UpdatePathSettings.UpdatePathLocation != null && Directory.Exists(UpdatePathSettings.UpdatePathLocation))
                dialog.InitialDirectory = UpdatePathSettings.UpdatePathLocation;
            dialog.Filter = "Backup Files (*.bak)|*.bak|All Files (*.*)|*.*";
            dialog.AddExtension = true;
            dialog.DefaultExt = ".bak";
            if (dialog.ShowDialog() != true)
                return;

            TbTarget.Text = dialog.FileName;
            // Picking a file enables Continue directly, without running CheckInput and its
            // local-path warnings.
            OnCanContinue(this, true);
        }

        /// <summary>
        /// Clicking the label text selects the create-backup option, which in turn runs
        /// RbCreateBackup_Checked.
        /// </summary>
        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isInitialized == false)
                return;
            if (RbCreateBackup.IsChecked != true)
                RbCreateBackup.IsChecked = true;
        }

        private void RbCreateBackup_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitialized == false)
                return;
            SpConfirm.Visibility = Visibility.Collapsed;
            SpCreateBackup.IsEnabled = true;
            TbConfirmation.Text = "";
            SpCreateBackup.Visibility = Visibility.Visible;
            // Continue is re-enabled only for a non-empty target that is not an existing
            // directory; otherwise the previous state is left as it was.
            if (TbTarget.Text.Length > 0 && !Directory.Exists(TbTarget.Text))
                OnCanContinue(this, true);
        }

        private void RbCreateBackup_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isInitialized == false)
                return;
            // Choosing to skip shows and clears the confirmation box and blocks Continue;
            // TbConfirmation_TextChanged re-checks after each edit until the phrase matches.
            SpConfirm.Visibility = Visibility.Visible;
            SpCreateBackup.IsEnabled = false;
            TbConfirmation.Text = "";
            SpCreateBackup.Visibility = Visibility.Collapsed;
            TbConfirmation.Focus();
            OnCanContinue(this, false);
        }

        public void Activate()
        {
            // The target is filled only when empty, so a path set on an earlier visit is kept; the
            // timestamp uses dashes in the time part because colons are not allowed in Windows
            // file names.
            if (TbTarget.Text.Length <= 0)
                TbTarget.Text = Path.Combine(UpdatePathSettings.UpdatePathLocation, Constants.BackupLocation, "BackupDB_" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".bak");
            try
            {
                // SMO's Server.BackupDirectory is tried first; any exception falls through to
                // reading the registry value through SQL.
                Server server = new Server(new ServerConnection(Global.SqlConnection));
                this.TbDefaultPath.Text = Path.Combine(server.BackupDirectory, "BackupDB_" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".bak");
                this.TbDefaultPath.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Konnte Backup Verzeichnis nicht über Smo Server-Klasse lesen.");
                Global.WriteErrorLog(ex);
                try
                {
                    Global.WriteDebugLog("Versuche Backup Verzeichnis mittels SQL-Command zu lesen.");
                    // xp_instance_regread returns one row whose second column, index 1, holds the
                    // registry value's data, here the server's backup directory.
                    using (SqlDataReader readBackupPath = new SqlCommand("exec master..xp_instance_regread N'HKEY_LOCAL_MACHINE', N'Software\\Microsoft\\MSSQLServer\\MSSQLServer', N'BackupDirectory'", Global.SqlConnection).ExecuteReader())
                    {
                        readBackupPath.Read();
                        this.TbDefaultPath.Text = Path.Combine((string)readBackupPath[1], "BackupDB_" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".bak");
                    }
                    this.TbDefaultPath.Visibility = Visibility.Visible;
                }
                catch (Exception ex2)
                {
                    // If both lookups fail, TbDefaultPath keeps its previous visibility, because
                    // it is only made visible on success.
                    Global.WriteDebugLog("Konnte Backup Verzeichnis nicht über SQL-Command lesen.");
                    Global.WriteErrorLog(ex2);
                }
            }

            try
            {
                // The query runs only while the name is still unknown, so later activations reuse
                // the cached value.
                if (string.IsNullOrWhiteSpace(this.sqlServerHostName))
                    this.sqlServerHostName = (string)new SqlCommand("SELECT CAST(SERVERPROPERTY('MachineName') AS NVARCHAR(128))", Global.SqlConnection).ExecuteScalar();
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Konnte Machine Name des SQL-Servers nicht lesen.");
                Global.WriteErrorLog(ex);
            }
            // BACKUP DATABASE writes the file on the server, so when the server is another host
            // the local browse dialog is hidden.
            if (!string.IsNullOrWhiteSpace(this.sqlServerHostName) && this.sqlServerHostName != Environment.MachineName)
                this.BtnSearchTarget.Visibility = Visibility.Collapsed;

            // A silent check, so no message box appears just from opening the page.
            this.OnCanContinue(this, this.CheckInput(false));
        }

        public bool CheckInput()
        { return CheckInput(true); }
        /// <summary>
        /// Returns true for a skip whose confirmation text matches "backups erstellt" ignoring
        /// case, for the default path, for a UNC path, or for a local path when the check is
        /// silent, the server is this machine, or the user answers Yes to the warning. Every other
        /// case returns false.
        /// </summary>
        public bool CheckInput(bool showMessageBox)
        {
            if (_isInitialized == false)
                return false;

            // Cleared on every call, so a confirmation that was later edited away does not stay
            // recorded.
            BackupDbSettings.AlreadyBackedUp = false;

            if (RbCreateBackup.IsChecked != true)
            {
                if (TbConfirmation.Text.ToLower() == "backups erstellt")
                {
                    // On a confirmed skip, a backup page inserted earlier by DoYourThing is
                    // bypassed by linking this page straight to the page after it.
                    var doControl = PageContainer.NextPage?.PageControl as InstallWizard.Controls.DoBackupDatabaseControl;
                    if (doControl != null)
                        PageContainer.NextPage = doControl.PageContainer.NextPage;
                    BackupDbSettings.AlreadyBackedUp = true;
                    return true;
                }
                else
                {
                    if (showMessageBox)
                    {
                        MessageBox.Show("Bitte bestätigen Sie, dass Sie ein aktuelles Backup erstellt haben. \r\nGeben Sie hierfür den Text \"Backups erstellt\" in das Textfeld ein, um Ihre Aktion zu bestätigen.", "Bestätigung", MessageBoxButton.OK, MessageBoxImage.Error);
                        TbConfirmation.Focus();
                    }
                }
            }
            else
            {
                if (RbPathDefault.IsChecked == true)
                {
                    return true;
                }
                else if (RbPathOwn.IsChecked == true)
                {
                    if (TbTarget.Text.Length > 0)
                    {
                        // Paths starting with \\ are UNC shares and are accepted without asking.
                        if (!this.TbTarget.Text.StartsWith(@"\\"))
                        {
                            // Without message boxes the question below waits for the next check
                            // that may show them.
                            if (!showMessageBox)
                                return true;
                            // The server host is unknown, so the user must confirm that the SQL
                            // Server service can write to this local path.
                            if (string.IsNullOrWhiteSpace(this.sqlServerHostName))
                            {
                                MessageBoxResult result = MessageBox.Show("Sie haben einen lokalen Pfad angegeben. Es ist nicht bekannt, ob sich der SQL-Server auf diesem Host befindet. Der SQL-Server-Dienst muss auf diesen Speicherort Schreibrechte haben!\r\nMöchten Sie fortfahren?\r\nAuf dem SQL-Server ist eine Datei nach dem angegebenen Schema zu finden.", "Warnung", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                                if (result == MessageBoxResult.Yes)
                                    return true;
                            }
                            else if (this.sqlServerHostName != Environment.MachineName)
                            {
                                // The server runs elsewhere, so the local path is read on that
                                // server's host; the warning names the server and asks for
                                // confirmation.
                                MessageBoxResult result = MessageBox.Show("Sie haben einen lokalen Pfad angegeben. Der SQL-Server ist\r\n'" + this.sqlServerHostName + "'\r\n Der SQL-Server-Dienst muss auf diesen Speicherort Schreibrechte haben!\r\nMöchten Sie fortfahren?\r\nAuf dem SQL-Server ist eine Datei nach dem angegebenen Schema zu finden.", "Warnung", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                                if (result == MessageBoxResult.Yes)
                                    return true;
                            }
                            else
                                return true;
                        }
                        else
                            return true;
                    }
                    else if (showMessageBox)
                        MessageBox.Show("Bitte wählen Sie einen gültigen Dateipfad um ein Backup zu erstellen.", "Ungültiger Dateipfad", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // Reached for a missing confirmation, a declined warning, an empty own path, or when
            // neither path option is checked.
            return false;
        }

        /// <summary>
        /// Called when moving on; it always returns true and only records the choice and adjusts
        /// the page chain.
        /// </summary>
        public async Task<bool> DoYourThing()
        {
            if (RbCreateBackup.IsChecked == true)
            {
                BackupDbSettings.CreateBackup = true;
                // The default-path option stores the server-side path shown in TbDefaultPath, and
                // the own-path option stores TbTarget.
                BackupDbSettings.BackupLocation = RbPathDefault.IsChecked == true ? TbDefaultPath.Text : TbTarget.Text;
                // The backup page is inserted only if it is not already next, so going back and
                // forward again does not chain duplicates; the new page sits between this page and
                // the former next page.
                if (!(PageContainer.NextPage?.PageControl is DoBackupDatabaseControl))
                {
                    PageTemplate newPage = new PageTemplate(new DoBackupDatabaseControl());
                    newPage.NextPage = PageContainer.NextPage;
                    PageContainer.NextPage = newPage;
                    newPage.PreviousPage = PageContainer;
                }
            }
            else
            {
                // Skipping clears the location so no stale path from an earlier choice is used.
                BackupDbSettings.CreateBackup = false;
                BackupDbSettings.BackupLocation = null;
            }
            return true;
        }

        private void TbConfirmation_TextChanged(object sender, TextChangedEventArgs e)
        {
            OnCanContinue(this, CheckInput(false));
        }

        private void RbPathOwn_Checked(object sender, RoutedEventArgs e)
        {
            this.SpPathOwnContent.IsEnabled = true;
            // The disclaimer shows and the target becomes editable when the server host is
            // unknown, differs from this machine, or this machine is named "SQL-SERVER".
            if (Environment.MachineName == "SQL-SERVER" || string.IsNullOrWhiteSpace(this.sqlServerHostName) || this.sqlServerHostName != Environment.MachineName)
            {
                this.TbDisclaimer.Visibility = Visibility.Visible;
                this.TbTarget.IsReadOnly = false;
            }
            else
                this.TbDisclaimer.Visibility = Visibility.Collapsed;
        }

        private void RbPathOwn_Unchecked(object sender, RoutedEventArgs e)
        {
            // Disabling the panel keeps the own-path controls visible but not usable while the
            // default path is chosen.
            this.SpPathOwnContent.IsEnabled = false;
        }
    }
}

/*
 * Shows why the backup failed and lets the user either abort the installation or continue without
 * a backup. Continuing requires RbContinue plus typing "continue" in any letter case; aborting
 * needs no confirmation. Setting FirstException fills the details box with every exception in the
 * inner chain, including stack traces. DoYourThing closes the main window on abort, or records the
 * settings so no further backup is tried.
 */
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using InstallWizard.Settings;
using System.Diagnostics;
using System.Threading.Tasks;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for DoBackupFailedControl.xaml
    /// </summary>
    public partial class DoBackupFailedControl : UserControl, IPageControl, IDelayedContinue
    {
        private IPageContainer _pageContainer;
        public IPageContainer PageContainer
        {
            get { return _pageContainer; }
            set { _pageContainer = value; }
        }

        public UserControl ThisControl
        {
            get { return this; }
        }

        public string Title
        {
            get { return "Backup configuration"; }
        }

        public string Headline
        {
            get { return Title; }
        }

        EventHandler.CanContinueEventHandler _onCanContinue = (_, __) => { };
        public event EventHandler.CanContinueEventHandler OnCanContinue
        {
            add { _onCanContinue += value; }
            remove { _onCanContinue -= value; }
        }

        /// <summary>
        /// Setting null keeps the earlier details text, since the setter returns before updating
        /// it.
        /// </summary>
        private Exception firstException;
        public Exception FirstException
        {
            get => firstException;
            set
            {
                firstException = value;
                if (value == null)
                    return;
                else
                    TbErrorDetails.Text = GetMoreAddionalInformation(value);
            }
        }

        public DoBackupFailedControl()
        {
            InitializeComponent();
        }

        public DoBackupFailedControl(Exception ex)
        {
            InitializeComponent();
            FirstException = ex;
        }

        /// <summary>
        /// Walks the inner-exception chain and skips FailedOperationException levels: a
        /// FailedOperationException wrapping an SqlException yields only the SqlException's type
        /// and message.
        /// </summary>
        public string GetAddionalInformation(Exception ex)
        {
            var stackTexts = new List<string>();
            while (ex != null)
            {
                if (!(ex is FailedOperationException))
                    stackTexts.Add($"{ex.GetType()}:\n{ex.Message}");
                ex = ex.InnerException;
            }
            return string.Join(Environment.NewLine + Environment.NewLine, stackTexts);
        }

        /// <summary>
        /// Includes every level with its stack trace, separated by a blank line.
        /// </summary>
        public string GetMoreAddionalInformation(Exception ex)
        {
            var stackTexts = new List<string>();
            while (ex != null)
            {
                stackTexts.Add($"{ex.GetType()}:\n{ex.Message}{Environment.NewLine}{ex.StackTrace}");
                ex = ex.InnerException;
            }
            return string.Join(Environment.NewLine + Environment.NewLine, stackTexts);
        }

        private void TbConfirmation_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Lower-casing the entry first means "Continue" or "CONTINUE" also enable Next.
            _onCanContinue(this, TbConfirmation.Text.ToLower() == "continue");
        }

        public void Activate()
        {
            // Clearing an old entry can raise TextChanged and report false, so the abort choice is
            // re-reported afterwards.
            TbConfirmation.Text = "";
            SpAdditionalInformation.Visibility = System.Windows.Visibility.Collapsed;
            TbShow.Visibility = System.Windows.Visibility.Visible;
            TbErrorDetails.Visibility = System.Windows.Visibility.Visible;
            if (RbAbortInstall.IsChecked == true)
                _onCanContinue(this, true);
        }

        public bool CheckInput()
        {
            // Abort needs no confirmation; continuing requires the typed word.
            if (RbContinue.IsChecked == true)
                return TbConfirmation.Text.ToLower() == "continue";
            else
                return true;
        }

        public async Task<bool> DoYourThing()
        {
            if (RbAbortInstall.IsChecked == true)
            {
                // Closing the main window ends the wizard, and false keeps it from advancing.
                System.Windows.Application.Current.MainWindow.Close();
                return false;
            }

            // To disable another backup try as there already is one
            BackupDbSettings.BackupCreated = false;
            // AlreadyBackedUp marks that the backup step has been dealt with.
            BackupDbSettings.AlreadyBackedUp = true;

            return true;
        }

        private void HlShow_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The show link hides itself while the details are open, and the hide link below
            // restores it.
            SpAdditionalInformation.Visibility = System.Windows.Visibility.Visible;
            TbShow.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void HlHide_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SpAdditionalInformation.Visibility = System.Windows.Visibility.Collapsed;
            TbShow.Visibility = System.Windows.Visibility.Visible;
        }

        private void RbAbortInstall_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            SpDisclaimer.Visibility = System.Windows.Visibility.Collapsed;
            _onCanContinue(this, true);
        }

        private void RbContinue_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            SpDisclaimer.Visibility = System.Windows.Visibility.Visible;

            // Text typed before this choice is checked again here, and focus moves to the box so
            // the word can be typed straight away.
            _onCanContinue(this, TbConfirmation.Text.ToLower() == "continue");
            TbConfirmation.Focus();
        }
    }
}

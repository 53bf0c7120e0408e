/*
 * Wizard page where the user picks how the web client connects: a new Windows account, an existing
 * Windows account, SQL authentication, or the RbDiy option. Activate decides whether the SQL
 * option is offered. CheckInput checks only the fields of the chosen option, collects every
 * problem, and shows them in one message box. For an existing account it also tests the Windows
 * login against the domain taken from the name. DoYourThing then writes the choice into the shared
 * WebClientSettings, while the event handlers show or hide panels and preview the parsed domain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for WebClientUserControl.xaml
    /// </summary>
    public partial class WebClientUserControl : UserControl, IPageControl
    {
        public IPageContainer PageContainer { get; set; }
        static string forbiddenUsernameCharacters = "\"/[]:;|,+*?<>=.";

        public UserControl ThisControl => this;

        public string Title { get => Headline; }
        public string Headline => Properties.Resources.WebClientUC_Headline;

        public WebClientUserControl()
        {
            InitializeComponent();
        }

        public void Activate()
        {
            // SQL authentication is offered when the database step creates a user or when the SQL
            // connection does not use integrated security; with integrated security and no
            // database user creation, the button is collapsed.
            RbUseSqlAuth.Visibility = InstallWizard.Settings.CreateDbSettings.CreateUserForDatabase || !InstallWizard.Settings.SqlConnectionSettings.IntegratedSecurity ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Checks the input of the selected option. For an existing user the windows login is verified.
        /// </summary>
        public bool CheckInput()
        {
            // Messages are gathered here so that name and password problems are reported together
            // in a single box.
            List<string> errorMsgs = new List<string>();

            if (RbCreateUser.IsChecked.GetValueOrDefault())
            {
                // The name rules are chained with else-if, so only the first failing rule is
                // reported, and the Windows account lookup runs only for names that already passed
                // the format and length checks.
                if (string.IsNullOrWhiteSpace(TbNewName.Text))
                {
                    errorMsgs.Add(Properties.Resources.WebClientUC_NoUserSpecified);
                }
                else if (TbNewName.Text.Any(x => forbiddenUsernameCharacters.Contains(x)) || TbNewName.Text.Contains("\\") || TbNewName.Text.Contains("@"))
                {
                    errorMsgs.Add(Properties.Resources.WebClientUC_UseOnlyValidForBothPossibilitiesCharsInUsername);
                }
                else if (TbNewName.Text.Length > 20)
                {
                    errorMsgs.Add(Properties.Resources.WebClientUC_MaxLengthOfUsername20);
                }
                else if(ToolBox.CheckIfWindowsUserExists(TbNewName.Text))
                {
                    errorMsgs.Add(Properties.Resources.CheckInput_UserNameAlreadyExists);
                }
                

                // The password checks are separate from the name checks, so one attempt can report
                // both a name error and a password error.
                if (string.IsNullOrWhiteSpace(TbNewPw.Password))
                {
                    errorMsgs.Add(Properties.Resources.WebClientUC_NoPasswordSpecified);
                }
                else if(TbNewPw.Password != TbNewPwConfirm.Password)
                {
                    errorMsgs.Add(Properties.Resources.WebClientUC_PasswordsDoNotMatch);
                }
            }
            else if (RbUseExistingUser.IsChecked.GetValueOrDefault())
            {
                if (string.IsNullOrWhiteSpace(TbExistingName.Text))
                {
                    errorMsgs.Add(Properties.Resources.WebClientUC_NoUserSpecified);
                }
                else if (TbExistingName.Text.Any(x => forbiddenUsernameCharacters.Contains(x)) || TbExistingName.Text.Count(x => x == '\\') > 1 || TbExistingName.Text.Count(x => x == '@') > 1 || (TbExistingName.Text.Contains("\\") && TbExistingName.Text.Contains("@")))
                {
                    errorMsgs.Add(Properties.Resources.WebClientUC_UseOnlyValidForBothPossibilitiesCharsInUsername);
                }

                if (string.IsNullOrWhiteSpace(TbExistingPw.Password))
                {
                    errorMsgs.Add(Properties.Resources.WebClientUC_NoPasswordSpecified);
                }

                // The login is tested only when no format error was found, so a malformed name
                // never reaches CheckWindowsLogin.
                if (errorMsgs.Count == 0)
                {
                    string domain = null;

                    if (TbExistingName.Text.Contains(@"\"))
                    {
                        domain = TbExistingName.Text.Split('\\').First();
                    }
                    else if (TbExistingName.Text.Contains("@"))
                    {
                        domain = TbExistingName.Text.Split('@').Last();
                    }

                    if (!ToolBox.CheckWindowsLogin(TbExistingName.Text, TbExistingPw.Password, domain))
                    {
                        errorMsgs.Add(Properties.Resources.WebClientUC_NoValidWindowsLogin);
                    }
                }
            }
            else
            {
                // SQL authentication and RbDiy need no fields, so either of them falls through to
                // return true. Only having no option checked at all stops here.
                if(!RbUseSqlAuth.IsChecked.GetValueOrDefault() && !RbDiy.IsChecked.GetValueOrDefault())
                {
                    MessageBox.Show($"{Properties.Resources.WebClientUC_NoOptionChecked}", $"{Properties.Resources.WebClientUC_NoOptionChecked_Header}", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                    return false;
                }
            }


            // Reached by both Windows options; returning false keeps the wizard on this page.
            if (errorMsgs.Count > 0)
            {
                ToolBox.ShowCheckInputMessageBox(errorMsgs.ToArray());

                return false;
            }

            return true;
        }

        /// <summary>
        /// Stores the selected option in the web client settings.
        /// </summary>
        public async Task<bool> DoYourThing()
        {
            try
            {
                // Each branch sets all five settings, so nothing from an earlier pass through this
                // page survives. The buttons are tested in this order; if none is checked, no
                // setting changes and true is still returned, although CheckInput returns false in
                // that case.
                if(RbUseSqlAuth.IsChecked.GetValueOrDefault())
                {
                    InstallWizard.Settings.WebClientSettings.CreateWindowsUser = false;
                    InstallWizard.Settings.WebClientSettings.UseWinAuth = false;
                    // Credentials are cleared to null for the non-Windows options, so any stored
                    // user name and password are discarded.
                    InstallWizard.Settings.WebClientSettings.WinUserPassword = null;
                    InstallWizard.Settings.WebClientSettings.WinUserName = null;
                    InstallWizard.Settings.WebClientSettings.SkipConnection = false;
                }
                else if(RbUseExistingUser.IsChecked.GetValueOrDefault())
                {
                    InstallWizard.Settings.WebClientSettings.UseWinAuth = true;
                    InstallWizard.Settings.WebClientSettings.CreateWindowsUser = false;
                    InstallWizard.Settings.WebClientSettings.WinUserName = TbExistingName.Text;
                    InstallWizard.Settings.WebClientSettings.WinUserPassword = TbExistingPw.Password;
                    InstallWizard.Settings.WebClientSettings.SkipConnection = false;
                }
                else if (RbCreateUser.IsChecked.GetValueOrDefault())
                {
                    InstallWizard.Settings.WebClientSettings.CreateWindowsUser = true;
                    InstallWizard.Settings.WebClientSettings.UseWinAuth = true;
                    InstallWizard.Settings.WebClientSettings.WinUserName = TbNewName.Text;
                    InstallWizard.Settings.WebClientSettings.WinUserPassword = TbNewPw.Password;
                    InstallWizard.Settings.WebClientSettings.SkipConnection = false;
                }
                else if(RbDiy.IsChecked.GetValueOrDefault())
                {
                    // This branch differs from the SQL authentication branch only in setting
                    // SkipConnection to true.
                    InstallWizard.Settings.WebClientSettings.CreateWindowsUser = false;
                    InstallWizard.Settings.WebClientSettings.UseWinAuth = false;
                    InstallWizard.Settings.WebClientSettings.WinUserPassword = null;
                    InstallWizard.Settings.WebClientSettings.WinUserName = null;
                    InstallWizard.Settings.WebClientSettings.SkipConnection = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Creating Windows User Failed [Outer]");
                Global.WriteErrorLog(ex);
                return false;
            }
        }

        private void RbUseExistingUser_Checked(object sender, RoutedEventArgs e)
        {
            // These handlers can fire while the XAML is still loading, before the named elements
            // are assigned, so they bail out until the elements exist.
            if (RbUseExistingUser != null && SpUseExistingUser != null)
            {
                SpUseExistingUser.IsEnabled = RbUseExistingUser.IsChecked.GetValueOrDefault();
                SpUseExistingUser.Visibility = RbUseExistingUser.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void RbCreateUser_Checked(object sender, RoutedEventArgs e)
        {
            if (SpCreateNewUser != null && SpCreateNewUser != null)
            {
                SpCreateNewUser.IsEnabled = RbCreateUser.IsChecked.GetValueOrDefault();
                SpCreateNewUser.Visibility = RbCreateUser.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void RbUseSqlAuth_Checked(object sender, RoutedEventArgs e)
        {
            // The warning box is visible only while SQL authentication is selected.
            if(AlertBox != null)
            {
                if(RbUseSqlAuth.IsChecked.GetValueOrDefault())
                {
                    AlertBox.Visibility = Visibility.Visible;
                }
                else
                {
                    AlertBox.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void TbExistingName_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if((!TbExistingName.Text.Contains("\\") || !TbExistingName.Text.Contains("@")) && TbExistingName.Text.Count(x => x == '\\') <= 1 && TbExistingName.Text.Count(x => x == '@') <= 1)
                {
                    if (TbExistingName.Text.Contains("\\"))
                    {
                        TbDomainName.Text = TbExistingName.Text.Split('\\').First();
                    }
                    else if (TbExistingName.Text.Contains("@"))
                    {
                        TbDomainName.Text = TbExistingName.Text.Split('@').Last();
                    }
                    else
                    {
                        TbDomainName.Text = "";
                    }
                }
                else
                {
                    TbDomainName.Text = "";
                }

                // The domain label appears only when a domain was parsed, so an empty preview
                // hides it.
                LbDomainName.Visibility = TbDomainName.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch(Exception)
            {

            }
        }

        private void RbDiy_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}

/*
 * A link-style text block that runs a system-browser login through the global identity client,
 * then looks up the user and switches the view from the login text to the logged-in name. A
 * successful login stores the token and user, raises OnLogIn on the UI thread and brings the main
 * window forward. A null token or an exception re-enables the control and brings the window
 * forward without changing the view. Logging out raises OnLogOut with the old token before LogOut
 * clears the state and restores the login view.
 */
using AMTANGEE.Cloud.BaseApiClient;
using AMTANGEE.Cloud.IdentityService.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for LoginLinkControl.xaml
    /// </summary>
    public partial class LoginLinkControl : TextBlock
    {
        #region Properties
        public TokenContainer CurrentToken { get; private set; }
        public CloudUser CurrentUserInformation { get; private set; }
        #endregion

        #region ctors
        public LoginLinkControl()
        {
            CurrentToken = null;
            CurrentUserInformation = null;
            // Empty handlers let OnLogIn and OnLogOut be raised without null checks.
            OnLogIn += delegate { };
            OnLogOut += delegate { };
            InitializeComponent();
            TbLoginText.Text = "Alternativ können Sie sich auch im Browser anmelden";
        }

        public LoginLinkControl(string linkText = "Alternativ können Sie sich auch im Browser anmelden")
        {
            CurrentToken = null;
            CurrentUserInformation = null;
            OnLogIn += delegate { };
            OnLogOut += delegate { };
            InitializeComponent();
            TbLoginText.Text = linkText;
        }
        #endregion

        #region Delegates
        public delegate void LoggedInHandler(object sender, TokenContainer tokenContainer, CloudUser userInformation);
        public delegate void LoggedOutHandler(object sender, TokenContainer tokenContainer);
        #endregion

        public event LoggedInHandler OnLogIn;
        public event LoggedOutHandler OnLogOut;

        private void BrintToFront()
        {
            Dispatcher?.Invoke(delegate ()
            {
                Global.MainWindow.Activate();
                // Setting Topmost on and then off raises the main window above others without
                // leaving it pinned on top.
                Global.MainWindow.Topmost = true;
                Global.MainWindow.Topmost = false;
                Global.MainWindow.Focus();
            });
        }

        private async void HlLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled while the browser login runs, so a second click cannot start another
                // login.
                Dispatcher?.Invoke(() => IsEnabled = false);

                CurrentToken = await Global.IdentityModelClient.DoLoginWithSystemBrowserAsync();
                if (CurrentToken == null)
                {
                    Dispatcher?.Invoke(() => IsEnabled = true);
                    BrintToFront();
                }
                else
                {
                    // The null-conditional yields null user data when the lookup returns no
                    // response.
                    CurrentUserInformation = Global.IdentityServiceClient.GetUser(CurrentToken.UserGuid.Value)?.Data;
                    Dispatcher?.Invoke(delegate ()
                    {
                        IsEnabled = true;
                        TbUsername.Text = string.IsNullOrWhiteSpace(CurrentUserInformation.Displayname) ? CurrentUserInformation.Username : CurrentUserInformation.Displayname;
                        TbLoggedIn.Visibility = Visibility.Visible;
                        TbLogin.Visibility = Visibility.Collapsed;
                        BrintToFront();
                        // Raised inside the dispatcher call after the view shows the user, so
                        // handlers run on the UI thread.
                        OnLogIn(this, CurrentToken, CurrentUserInformation);
                    });
                }
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
                // The view stays logged out, so no token is kept either.
                CurrentToken = null;
                Dispatcher?.Invoke(() => IsEnabled = true);
                BrintToFront();
            }

        }

        private void HlLogout_Click(object sender, RoutedEventArgs e)
        {
            // Raised before LogOut so handlers still receive the token being discarded.
            OnLogOut(this, CurrentToken);
            LogOut();
        }

        public void LogOut()
        {
            CurrentToken = null;
            CurrentUserInformation = null;
            TbLoggedIn.Visibility = Visibility.Collapsed;
            TbLogin.Visibility = Visibility.Visible;
        }
    }
}

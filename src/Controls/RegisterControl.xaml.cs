/*
 * Registration page of the wizard: it asks for a registration key and a user name, keeps Next
 * enabled only while the key box reports a complete key (or all checks are ignored), and on
 * leaving copies both into RegisterLoginSettings, from where Activate fills them in again on a
 * later visit.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using InstallWizard.Settings;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for RegisterControl.xaml
    /// </summary>
    public partial class RegisterControl : UserControl, IPageControl, IDelayedContinue
    {
        public IPageContainer PageContainer { get; set; }
        public UserControl ThisControl => this;
        public string Title => "Registrierung";
        public string Headline => Title;

        /// <summary>
        /// Starts as an empty handler, so raising it never needs a null check, even when nothing
        /// has subscribed.
        /// </summary>
        EventHandler.CanContinueEventHandler _onCanContinue = (_, __) => { };
        public event EventHandler.CanContinueEventHandler OnCanContinue
        {
            add { _onCanContinue += value; }
            remove { _onCanContinue -= value; }
        }

        public RegisterControl()
        {
            InitializeComponent();
            // Next follows the key box: it is enabled only while the key is complete.
            TbRegistrationKey.OnCanContinue += (sender, canContinue) => _onCanContinue(this, canContinue);
        }

        /// <summary>
        /// A key or user name given in RegisterLoginSettings is filled in; the user name defaults
        /// to the Windows user.
        /// </summary>
        public void Activate()
        {
            if (!string.IsNullOrWhiteSpace(RegisterLoginSettings.RegistrationKey))
                TbRegistrationKey.Text = RegisterLoginSettings.RegistrationKey;
            TbUsername.Text = RegisterLoginSettings.Username ?? Environment.UserName;
            // Reports the state of a prefilled key at once rather than waiting for the key box to
            // raise its own event; with IgnoreAllChecks set, Next is enabled whatever the key.
            _onCanContinue(this, Global.IgnoreAllChecks || TbRegistrationKey.IsKeyCorrect);
        }

        public bool CheckInput()
        {
            if (Global.IgnoreAllChecks)
                return true;

            // A blank or whitespace-only user name also fails here, although Next is enabled by
            // the key alone.
            if (!TbRegistrationKey.IsKeyCorrect || string.IsNullOrWhiteSpace(TbUsername.Text))
            {
                ToolBox.ShowErrorMessageBox("Bitte geben Sie einen Benutzernamen und einen gültigen Registrierungsschlüssel ein", "Fenster 'Registrierung' schließen");
                return false;
            }

            return true;
        }

        public async Task<bool> DoYourThing()
        {
            // Copied as typed, so whitespace around the user name is kept.
            RegisterLoginSettings.RegistrationKey = TbRegistrationKey.Text;
            RegisterLoginSettings.Username = TbUsername.Text;
            return true;
        }
    }
}

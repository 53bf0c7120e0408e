using System.Threading.Tasks;
using System.Windows.Controls;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for LoginRegisterControl.xaml
    /// </summary>
    public partial class LoginRegisterControl : UserControl, IPageControl, IForceContinue
    {
        public IPageContainer PageContainer { get; set; }
        public UserControl ThisControl => this;
        public string Title => "Anmeldung";
        public string Headline => Title;

        /// <summary>
        /// The registration page, in the same section, so that after it the wizard goes on with
        /// the section that follows.
        /// </summary>
        public IPageContainer RegisterUserPage { get; private set; }

        private readonly IPageSection _pageSection;

        EventHandler.ForceContinueEventHandler _onForceContinue = (_, __) => { };
        public event EventHandler.ForceContinueEventHandler OnForceContinue
        {
            add { _onForceContinue += value; }
            remove { _onForceContinue -= value; }
        }

        public LoginRegisterControl(RegisterControl registerControl, IPageSection pageSection)
        {
            InitializeComponent();
            _pageSection = pageSection;
            RegisterUserPage = new PageTemplate(registerControl, pageSection);
            // Signing in moves the wizard on by itself.
            LlcLogin.OnLogIn += (sender, token, user) => _onForceContinue(this, true);
        }

        public void Activate()
        {
        }

        public bool CheckInput()
        {
            return true;
        }

        /// <summary>
        /// Signed in, Next leads to the section that follows; otherwise to the registration page.
        /// </summary>
        public async Task<bool> DoYourThing()
        {
            PageContainer.NextPage = LlcLogin.CurrentToken != null
                ? _pageSection.NextSection?.FirstPage ?? _pageSection.NextPageFallback
                : RegisterUserPage;
            return true;
        }
    }
}

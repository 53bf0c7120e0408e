/*
 * Builds a two-page sign-in section: a login/register page followed by a register-user page that
 * the login control itself supplies.
 */
using InstallWizard.Controls;

namespace InstallWizard.Sections
{
    class LoginRegisterSection : IPageSection
    {
        public string SectionName { get; set; }
        public IPageContainer FirstPage { get; set; }
        public IPageContainer ContinuePage { get; set; }
        public IPageContainer LastPage { get; set; }
        public IPageSection NextSection { get; set; }
        public IPageContainer NextPageFallback { get; set; }
        public IPageSection PreviousSection { get; set; }
        public bool SectionCompleted { get; set; }
        public IPageContainer LoginRegisterPage { get; set; }
        public IPageContainer RegisterUserPage { get; set; }

        public LoginRegisterSection(LoginRegisterControl loginRegisterControl = null, RegisterControl registerUserControl = null, IPageSection nextSection = null, IPageSection previousSection = null)
        {
            NextSection = nextSection;
            PreviousSection = previousSection;
            registerUserControl = registerUserControl ?? new RegisterControl();
            // The register control is created first because the login control takes it and exposes
            // the resulting RegisterUserPage.
            loginRegisterControl = loginRegisterControl ?? new LoginRegisterControl(registerUserControl, this);

            // The login page is both FirstPage and LastPage; ContinuePage is left unset here.
            FirstPage = this.LoginRegisterPage = this.LastPage = new PageTemplate(loginRegisterControl, this);
            this.RegisterUserPage = loginRegisterControl.RegisterUserPage;

            // RegisterUserPage must be non-null at this point, since its PreviousPage is assigned
            // on the next line.
            this.LoginRegisterPage.NextPage = this.RegisterUserPage;
            this.RegisterUserPage.PreviousPage = this.LoginRegisterPage;
        }
    }
}

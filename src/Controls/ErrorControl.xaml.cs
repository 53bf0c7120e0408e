/*
 * Wizard page that only displays an error text. Its page methods do nothing or report success, so
 * the wizard can move on past it.
 */
using System.Threading.Tasks;
using System.Windows.Controls;

namespace InstallWizard.Controls
{
    /// <summary>
    /// A control dedicated to present information about erroneous states to the user
    /// </summary>
    public partial class ErrorControl : UserControl, IPageControl
    {
        private IPageContainer _pageContainer = null;
        public IPageContainer PageContainer { get => _pageContainer; set => _pageContainer = value; }

        public UserControl ThisControl { get { return this; } }

        public string Title { get => "Abschließen der Aktualisierung"; }
        public string Headline { get => Title; }

        public ErrorControl(string text = null)
        {
            InitializeComponent();
            // A null or blank text keeps whatever LbError already shows from the XAML.
            if (!string.IsNullOrWhiteSpace(text))
                LbError.Text = text;
        }

        public void Activate()
        {

        }

        public bool CheckInput()
        {
            return true;
        }

        public async Task<bool> DoYourThing()
        {
            return true;
        }
    }
}

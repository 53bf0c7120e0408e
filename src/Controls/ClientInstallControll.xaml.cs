/*
 * Page control for client configuration that returns itself as its control and reuses its title as
 * the headline; DoYourThing and CheckInput both return false.
 */
using System.Threading.Tasks;
using System.Windows.Controls;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for ClientInstallControll.xaml
    /// </summary>
    public partial class ClientInstallControll : UserControl, IPageControl, IDelayedContinue
    {
        public IPageContainer PageContainer { get; set; }

        public UserControl ThisControl => this;

        public string Title => "Client Konfigurieren";

        public string Headline => Title;

        public ClientInstallControll()
        {
            InitializeComponent();
        }

        public async Task<bool> DoYourThing()
        {
            return false;
        }

        public void Activate()
        {
            // Each activation raises OnCanContinue with this page and false, telling subscribers
            // that continuing is not allowed.
            OnCanContinue(this, false);
        }

        public bool CheckInput()
        {
            return false;
        }

        public event EventHandler.CanContinueEventHandler OnCanContinue;
    }
}

using System.Threading.Tasks;
using System.Windows.Controls;
using InstallWizard.Settings;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for ConfirmationControl.xaml
    /// </summary>
    public partial class ConfirmationControl : UserControl, IPageControl
    {
        public IPageContainer PageContainer { get; set; }
        public UserControl ThisControl => this;
        public string Title => "Zusammenfassung";
        public string Headline => Title;

        public ConfirmationControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The summary is built anew on every visit, so choices changed on earlier pages show up.
        /// </summary>
        public void Activate()
        {
            TbSummary.Text = new AllSettings().ToString();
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

using System.Windows.Controls;

namespace InstallWizard.Controls
{
    /// <summary>
    /// A small busy indicator; the hosting control shows and hides it through Visibility.
    /// </summary>
    public partial class ProgressRing : UserControl
    {
        public ProgressRing()
        {
            InitializeComponent();
        }
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for ServiceEntryControl.xaml
    /// </summary>
    public partial class ServiceEntryControl : UserControl
    {
        #region Events

        /// <summary>
        /// Occurs when [on checked changed].
        /// </summary>
        public event System.EventHandler OnCheckedChanged;

        /// <summary>
        /// Occurs when [checked].
        /// </summary>
        public event System.EventHandler Checked;

        /// <summary>
        /// Occurs when [un checked].
        /// </summary>
        public event System.EventHandler UnChecked;

        #endregion


        #region Properties

        /// <summary>
        /// Gets the service software information.
        /// </summary>
        public SoftwareInformation ServiceSoftwareInformation { get; private set; }


        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ServiceEntryControl"/> is checked.
        /// </summary>
        public bool IsChecked
        {
            // An indeterminate (null) checkbox state counts as unchecked.
            get{ return ChkBServiceName.IsChecked == true; }
            set{ ChkBServiceName.IsChecked = value; }
        }
        #endregion

        #region Konstruktors

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceEntryControl"/> class.
        /// </summary>
        /// <param name="serviceSoftwareInformation">The service software information.</param>
        public ServiceEntryControl(SoftwareInformation serviceSoftwareInformation)
        {
            InitializeComponent();
            // A null argument throws on the next line, so an entry always has software
            // information.
            ServiceSoftwareInformation = serviceSoftwareInformation;
            ChkBServiceName.Content = serviceSoftwareInformation.DisplayName;
            LbServiceDescription.Text = ServiceSoftwareInformation.Description;
        } 
        #endregion

        #region UI reaction
        /// <summary>
        /// Handles the MouseLeftButtonUp event of the LbServiceDescription control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void LbServiceDescription_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Setting IsChecked raises the checkbox's Checked or Unchecked handler, and each
            // handler invokes OnCheckedChanged.
            IsChecked = !IsChecked;
        }

        /// <summary>
        /// Handles the Checked event of the ChkB control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ChkB_Checked(object sender, RoutedEventArgs e)
        {
            // OnCheckedChanged is raised before Checked, so general listeners see the change
            // first.
            OnCheckedChanged?.Invoke(this, e);
            Checked?.Invoke(this, e);
        }

        /// <summary>
        /// Handles the Unchecked event of the ChkB control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ChkB_UnChecked(object sender, RoutedEventArgs e)
        {
            // Same order as for checking: OnCheckedChanged first, then UnChecked.
            OnCheckedChanged?.Invoke(this, e);
            UnChecked?.Invoke(this, e);
        } 
        #endregion
    }
}

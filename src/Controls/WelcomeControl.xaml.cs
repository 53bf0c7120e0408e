/*
 * Shows the wizard's first page, where radio buttons choose the install mode. DoYourThing turns
 * that choice into the wizard's next step: client install links a client-install page after this
 * one, and any other choice sends the wizard into the login/register section, chained to the
 * license or SQL section.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Threading.Tasks;
namespace InstallWizard.Controls
{
	/// <summary>
	/// Interaction logic for WelcomeControl.xaml
	/// </summary>
	public partial class WelcomeControl : UserControl, IPageControl
	{
		public IPageContainer PageContainer { get; set; }

		public UserControl ThisControl => this;

		public string Title => "WP6RZJql8gZrNhVA9v.L3hoFlcqP6(50692)";

		public string Headline => "WP6RZJql8gZrNhVA9v.L3hoFlcqP6(50692)";

		public WelcomeControl()
		{
			InitializeComponent();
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
			// This is set before the branch, so it is recorded whichever path runs; an unset
			// (null) radio button counts as false.
			Global.LicenseOnly = RbLicenseOnly.IsChecked.GetValueOrDefault();
			if (RbClientInstall.IsChecked.GetValueOrDefault())
			{
				// Reuses an existing client page when the user returns here, so going forward
				// again keeps the same page instance instead of building a new one.
				if (!(PageContainer.NextPage?.PageControl is ClientInstallControll))
				{
					PageTemplate clientPage = new PageTemplate(new ClientInstallControll(), null);
					clientPage.PreviousPage = PageContainer;
					PageContainer.NextPage = clientPage;
				}
			}
			else
			{
				PageContainer.NextPage = Global.LoginRegisterSection.FirstPage;
				bool updatepathOnly = RbUpdatepathOnly.IsChecked.GetValueOrDefault();
				Global.UpdatepathOnly = updatepathOnly;
				if (updatepathOnly)
				{
					Global.LoginRegisterSection.NextSection = Global.LicenseSection;
				}
				else
				{
					Global.LoginRegisterSection.NextSection = Global.SqlSection;
				}
				// Back-links the section just chosen, so moving backward from it returns to the
				// login/register section.
				Global.LoginRegisterSection.NextSection.PreviousSection = Global.LoginRegisterSection;
			}
			return true;
		}

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("WP6RZJql8gZrNhVA9v.L3hoFlcqP6(50716)");
		}

		private void RbClientInstall_Checked(object sender, RoutedEventArgs e)
		{
		}

		private void RbServerInstall_Checked(object sender, RoutedEventArgs e)
		{
		}

		private void RbLicenseOnly_Checked(object sender, RoutedEventArgs e)
		{
		}

		private void RbUpdatepathOnly_Checked(object sender, RoutedEventArgs e)
		{
		}

		private void LbInstallServerText_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Lets a click on the label text select the server option.
			if (!RbServerInstall.IsChecked.GetValueOrDefault())
			{
				RbServerInstall.IsChecked = true;
			}
		}
	}
}

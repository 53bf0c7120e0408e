/*
 * Wizard page for picking the license to install. The user picks a company, then a customer group,
 * then a license from the grid. Activate loads the companies and caches each one's distinct group
 * names in CompanyLocalityDict. The company selection fills the group list from that cache, and
 * the group selection fetches the company's licenses again and filters them into DgLicenses.
 * CheckInput validates the grid selection, and DoYourThing stores the license and its license file
 * in Global and routes the next page into the update path, adding or filling a EULA page. When
 * Global.IgnoreAllChecks is set, all three page methods return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using InstallWizard;
using InstallWizard.Settings;
using AMTANGEE.Cloud.IdentityService.Models;
using AMTANGEE.Cloud.LicenseService.Models;
using AMTANGEE.Cloud.SoftwareService;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for ChooseLicenseControl.xaml
    /// </summary>
    public partial class ChooseLicenseControl : UserControl, IPageControl
    {
        public string Title { get => ("Abschließen der Aktualisierung");  }
        public string Headline { get => Title; }
        public UserControl ThisControl { get => this; }

        private IPageContainer _pageContainer = null;
        public IPageContainer PageContainer { get => _pageContainer; set => _pageContainer = value; }

        /// <summary>
        /// First entry of every group list, meaning "no group filter"; CbLocality_SelectionChanged
        /// recognises it by comparing the string.
        /// </summary>
        private static string AllLicensesName;

        static ChooseLicenseControl()
        {
            AllLicensesName = "Alle Lizenzen";
        }

        /// <summary>
        /// Rebuilt in each Activate, keyed by company. When fetching a company's licenses throws,
        /// the company gets an empty list.
        /// </summary>
        private Dictionary<Company, List<string>> CompanyLocalityDict;

        public ChooseLicenseControl()
        {
            _isInitializing = false;
            InitializeComponent();
        }
        private bool _isInitializing;

        public void Activate()
        {
            try
            {
                if (Global.IgnoreAllChecks)
                    return;

                // Re-enables both combos, which CbCustomer_SelectionChanged may have disabled on
                // an earlier visit to this page.
                CbLocality.IsEnabled = CbCustomer.IsEnabled = true;

                var bgrCompanies = Global.IdentityServiceClient.GetCompanies();

                var companies = bgrCompanies.Data;

                CompanyLocalityDict = new Dictionary<Company, List<string>>();

                foreach (var company in companies)
                {
                    try
                    {
                        var bgrLicenses = Global.LicenseServiceClient.GetLicenses(company.Contact, null);
                        if (bgrLicenses != null && bgrLicenses.Success && bgrLicenses.Data != null)
                        {
                            // Example: licenses with groups "A", "", "A", "B" give the list ["A",
                            // "B"].
                            var listLicenses = bgrLicenses.Data.Select(x => x.CustomerGroupname).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct();

                            CompanyLocalityDict.Add(company, listLicenses.ToList());
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.WriteDebugLog("Error on getting groupnames of licenses for Company " + company.Name);
                        Global.WriteErrorLog(ex);

                        // An empty list still lets this company be chosen; its group list then
                        // holds only AllLicensesName.
                        CompanyLocalityDict.Add(company, new List<string>());
                    }
                }

                if (companies.Count >= 1)
                {
                    CbCustomer.ItemsSource = companies;

                    // With exactly one company the picker is hidden and that company is selected
                    // for the user.
                    if (companies.Count == 1)
                    {
                        CbCustomer.Visibility = Visibility.Collapsed;

                        CbCustomer.SelectedIndex = 0;

                        // Opens the group list only when it holds real group names besides
                        // AllLicensesName.
                        if (CbLocality != null && CbLocality.Items.Count > 1)
                            CbLocality.IsDropDownOpen = true;
                    }
                }
                else
                {
                    CbCustomer.Visibility = Visibility.Collapsed;
                    CbLocality.Visibility = Visibility.Collapsed;
                }

                // The checkbox is pointless here because CbLocality_SelectionChanged shows all
                // licenses when Global.UpdatepathOnly is set.
                if (Global.UpdatepathOnly)
                    ChkBShowAllLicenses.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Error on choosing Customer");
                Global.WriteErrorLog(ex);
            }
        }

        public bool CheckInput()
        {
            if (Global.IgnoreAllChecks)
                return true;

            if (DgLicenses.SelectedIndex < 0 || DgLicenses.SelectedItem == null)
            {
                ToolBox.ShowErrorMessageBox("Bitte wählen Sie eine Lizenz aus", "Fenster 'Lizenz' schließen");
                return false;
            }

            var sltLicense = DgLicenses.SelectedItem as License;

            // Years up to 2000 are treated as "no expiry". For example, 0001-01-01 passes, while a
            // date earlier than now in a later year is rejected.
            if (sltLicense != null && sltLicense.ValidUntil.HasValue
                                   && sltLicense.ValidUntil.Value.Year > 2000
                                   && DateTime.Now > sltLicense.ValidUntil.Value)
            {
                ToolBox.ShowErrorMessageBox("Die ausgewählten Lizenz kann nicht installiert werden, da seine Gültigkeit abgelaufen ist", "Fenster 'Lizenz' schließen");
                return false;
            }

            return true;
        }

        public async Task<bool> DoYourThing()
        {
            try
            {
                if (Global.IgnoreAllChecks)
                    return true;

                License sltLicense = DgLicenses.SelectedItem as License;
                if (sltLicense != null)
                {
                    Global.ChosenLicense = sltLicense;

                    try
                    {
                        var resp = Global.LicenseServiceClient.GetLicenseFile(sltLicense.LicenseGuid);
                        // A null response, a failed response, or missing or empty file data stops
                        // the step on this page.
                        if (resp == null || !resp.Success || (resp.Data?.Length ?? 0) <= 0)
                        {
                            MessageBox.Show("Es ist ein Fehler aufgetreten. Versuchen Sie es bitte erneut.", "Lizenzdatei nicht verfügbar", MessageBoxButton.OK, MessageBoxImage.Information);
                            return false;
                        }

                        Global.ChosenLicenseFile = resp.Data;
                    }
                    catch (Exception ex)
                    {
                        // An exception while fetching the file is only logged; the step goes on
                        // and Global.ChosenLicenseFile is not set here.
                        Global.WriteDebugLog(string.Format("Error on generating/copying license file: {0}, LinkToFile: {1}", sltLicense, sltLicense.LicenseGuid));
                        Global.WriteErrorLog(ex);
                    }

                    //Definiere nächste Seite, auf die weitergeklickt wird
                    this.PageContainer.NextPage = Global.UpdatepathSection.FirstPage;

                    // Uses the Global.ChosenLicense set above. A two-character version gets a dot
                    // after its first character (for example "73" becomes "7.3"), and the first
                    // result of GetHighestVersion is used.
                    var sltSoftware = Global.SoftwareServiceClient.GetSoftware(SoftwareCategories.AMTANGEEClient).Data.Software.GetHighestVersion(version: Global.ChosenLicense.Version.Length == 2 ? Global.ChosenLicense.Version.Insert(1, ".") : Global.ChosenLicense.Version).FirstOrDefault();
                    if (sltSoftware != null)
                    {
                        UpdatePathSettings.Software = new SoftwareInformation(sltSoftware);
                        if (!string.IsNullOrWhiteSpace(sltSoftware.Eula))
                        {
                            string licenseText = LicenseControl.GetLicenseText(sltSoftware.Eula);
                            if (!string.IsNullOrWhiteSpace(licenseText))
                            {
                                // Reuses the update path's first page if it already is a
                                // LicenseControl. Otherwise a new license page is inserted, so the
                                // order becomes this page, then the license page, then the former
                                // next page.
                                if (this.PageContainer?.NextPage?.PageControl is LicenseControl licensePageControl)
                                {
                                    licensePageControl.SetText(licenseText);
                                    licensePageControl.EulaNameAndArticle = "Lizenz";
                                }
                                else
                                {
                                    LicenseControl licenseControl = new LicenseControl(licenseText) { EulaNameAndArticle = "Lizenz" };
                                    PageTemplate licensePageTemplate = new PageTemplate(licenseControl, null);
                                    licensePageTemplate.PreviousPage = this.PageContainer;
                                    // The former next page must be read before NextPage is
                                    // overwritten on the following line.
                                    licensePageTemplate.NextPage = this.PageContainer.NextPage;
                                    this.PageContainer.NextPage = licensePageTemplate;
                                }
                            }
                        }
                    }

                    // Succeeds even when no matching software or EULA text was found.
                    return true;
                }

                // Reached when the selected grid item is not a License.
                return false;
            }
            catch (Exception ex2)
            {
                Global.WriteErrorLog(ex2);
                return false;
            }
        }

        /// <summary>
        /// Refills the group list for the chosen company from CompanyLocalityDict; no service call
        /// is made here.
        /// </summary>
        private void CbCustomer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CbCustomer.SelectedIndex >= 0 && CbCustomer.SelectedItem as Company is Company company)
            {
                CbLocality.IsEnabled = true;

                // Clears the grid so licenses of the previously chosen company are not shown.
                DgLicenses.ItemsSource = null;

                var items = new List<string> { AllLicensesName };
                items.AddRange(CompanyLocalityDict[company]);

                // Read before ItemsSource is replaced, because replacing the items can change the
                // selection.
                int lastSelectedIndex = CbLocality.SelectedIndex;

                CbLocality.ItemsSource = items;

                // When real groups exist, the selection is cleared and the list opened, so the
                // user has to pick one.
                if (items.Count() > 1)
                {
                    CbLocality.IsEnabled = true;
                    CbLocality.SelectedIndex = -1;
                    CbLocality.IsDropDownOpen = true;
                }
                else
                {
                    // Only AllLicensesName is available. When the earlier index was 0 or none, the
                    // grid is loaded by calling the handler directly, and the combo is then fixed
                    // at that entry.
                    if (lastSelectedIndex <= 0)
                        CbLocality_SelectionChanged(null, null);

                    CbLocality.SelectedIndex = 0;
                    CbLocality.IsEnabled = false;
                }
            }
            else
                CbLocality.IsEnabled = false;
        }

        /// <summary>
        /// Fetches the company's licenses from the service again rather than using the cache. It is
        /// called with null arguments from the other handlers, and on any fetch failure it returns
        /// and leaves the grid unchanged.
        /// </summary>
        private void CbLocality_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CbLocality.SelectedIndex >= 0 && CbLocality.SelectedItem is string name
                && CbCustomer.SelectedItem as Company is Company company)
            {
                CbCustomer.Text = company.Name;

                IEnumerable<License> licenses;
                try
                {
                    var bgrLicenses = Global.LicenseServiceClient.GetLicenses(company.Contact, null);
                    if (bgrLicenses != null && bgrLicenses.Success && bgrLicenses.Data != null)
                        licenses = bgrLicenses.Data;
                    else
                    {
                        if (bgrLicenses?.Success ?? false)
                            Global.WriteDebugLog(bgrLicenses.Message);

                        return;
                    }
                }
                catch (Exception ex)
                {
                    Global.WriteDebugLog("Error on getting licenses of Company " + company.Name);
                    Global.WriteErrorLog(ex);
                    return;
                }

                // Filters by the chosen group unless the chosen entry is AllLicensesName.
                if (!string.IsNullOrEmpty(name) && name != AllLicensesName)
                    licenses = licenses.Where(x => x.CustomerGroupname == name);

                if (licenses != null && licenses.Count() > 0)
                {
                    // In update-path mode or with the checkbox ticked, every license is shown.
                    // Otherwise only licenses that were never imported, or were imported at
                    // SqlConnectionSettings.OwnLocation, are shown; both cases are sorted by
                    // CustomerDisplayname.
                    if (Global.UpdatepathOnly || ChkBShowAllLicenses.IsChecked.GetValueOrDefault())
                        DgLicenses.ItemsSource = licenses.OrderBy(x => x.CustomerDisplayname);
                    else
                        DgLicenses.ItemsSource = licenses.Where(x => !x.ImportedAtLocation.HasValue || x.ImportedAtLocation is Guid g && g == SqlConnectionSettings.OwnLocation)
                                                         .OrderBy(x => x.CustomerDisplayname);
                }
                else
                    DgLicenses.ItemsSource = null;
            }
        }

        /// <summary>
        /// Reapplies the license filter whenever the checkbox is ticked, unless _isInitializing is
        /// set.
        /// </summary>
        private void ChkBShowAllLicenses_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;

            CbLocality_SelectionChanged(null, null);
        }
    }
}

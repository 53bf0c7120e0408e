using System.Management;

namespace InstallWizard
{
    /// <summary>
    /// One WMI feature instance, as listed by ToolBox.GetInstalledFeatures.
    /// </summary>
    public class WmiFeatureClass
    {
        public string Name { get; }

        public WmiFeatureClass(ManagementBaseObject mo)
        {
            Name = mo["Name"] as string;
        }
    }
}

// Plain stand-in for IIS administration (Microsoft.Web.Administration), which ships only with IIS
// on Windows. ServerManager holds its sites and application pools in memory, starts empty and
// commits nothing; only the members the wizard calls are here.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }
    public enum ManagedPipelineMode { Integrated, Classic }
    public enum ProcessModelIdentityType { LocalSystem, LocalService, NetworkService, SpecificUser, ApplicationPoolIdentity }

    public class ServerManager : IDisposable
    {
        public SiteCollection Sites { get; } = new SiteCollection();
        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        public void CommitChanges() { }
        public void Dispose() { }
    }

    public class SiteCollection : List<Site>
    {
        /// <summary>
        /// Protocol and binding information are ignored and the site gets no binding, unlike IIS,
        /// which adds that binding to the new site; the overload below ignores the certificate hash
        /// as well.
        /// </summary>
        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath) =>
            AddSite(name, physicalPath);

        public Site Add(string name, string bindingInformation, string physicalPath, byte[] certificateHash) =>
            AddSite(name, physicalPath);

        private Site AddSite(string name, string physicalPath)
        {
            var site = new Site { Name = name };
            var root = new Application { Path = "/" };
            root.VirtualDirectories.Add(new VirtualDirectory { Path = "/", PhysicalPath = physicalPath });
            site.Applications.Add(root);
            Add(site);
            return site;
        }
    }

    public class Site
    {
        public string Name { get; set; }
        public ApplicationDefaults ApplicationDefaults { get; } = new ApplicationDefaults();
        public ApplicationCollection Applications { get; } = new ApplicationCollection();
        /// <summary>
        /// Start does nothing and always reports Started, unlike IIS, which starts the site and
        /// returns its actual state.
        /// </summary>
        public ObjectState Start() => ObjectState.Started;
    }

    public class ApplicationDefaults
    {
        public string ApplicationPoolName { get; set; }
    }

    public class ApplicationCollection : List<Application> { }

    public class Application
    {
        public string Path { get; set; }
        public string ApplicationPoolName { get; set; }
        public VirtualDirectoryCollection VirtualDirectories { get; } = new VirtualDirectoryCollection();
    }

    public class VirtualDirectoryCollection : List<VirtualDirectory> { }

    public class VirtualDirectory
    {
        public string Path { get; set; }
        public string PhysicalPath { get; set; }
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
        public ApplicationPool Add(string name)
        {
            var pool = new ApplicationPool { Name = name };
            Add(pool);
            return pool;
        }
    }

    public class ApplicationPool
    {
        public string Name { get; set; }
        public string ManagedRuntimeVersion { get; set; }
        public bool Enable32BitAppOnWin64 { get; set; }
        public ManagedPipelineMode ManagedPipelineMode { get; set; }
        public ApplicationPoolProcessModel ProcessModel { get; } = new ApplicationPoolProcessModel();
    }

    public class ApplicationPoolProcessModel
    {
        public bool LoadUserProfile { get; set; }
        public ProcessModelIdentityType IdentityType { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}

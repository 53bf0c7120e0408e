using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace InstallWizard
{
    /// <summary>
    /// The program's start.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Read by MainWindow when the window closes; while false, closing before the end asks first.
        /// </summary>
        public static bool IsOutOfDate { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The built-in endpoint defaults name hosts of the maker; EndpointDefinitions.xml
            // beside the exe replaces them.
            var endpoints = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EndpointDefinitions.xml");
            if (File.Exists(endpoints))
                Global.EndpointDefinitions = EndpointDefinitions.FromXml(endpoints);

            Global.MainWindow = new MainWindow();
            Global.MainWindow.Show();
        }

        /// <summary>
        /// Makes the assemblies in <paramref name="folder"/> resolvable for the rest of the run.
        /// </summary>
        public static void AddAssemblyResolver(string folder)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var file = Path.Combine(folder, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
        }
    }
}

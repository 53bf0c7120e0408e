// Plain stand-in for Windows PowerShell 5.1's System.Management.Automation, with the members that
// SqlServerTask.SetTcpPort calls (the served PowerShellStandard.Library lacks
// PowerShellProcessInstance and the two-argument CreateOutOfProcessRunspace). It runs no script:
// Invoke throws PlatformNotSupportedException.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class PSObject
    {
    }

    public class PowerShell : IDisposable
    {
        private PowerShell() { }

        public static PowerShell Create() => new PowerShell();

        public Runspace Runspace { get; set; } = new Runspace();

        public PowerShell AddScript(string script) => this;

        public Collection<PSObject> Invoke() =>
            throw new PlatformNotSupportedException("Windows PowerShell is not available in this build.");

        public void Dispose() { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class TypeTable
    {
    }

    public class Runspace : IDisposable
    {
        public void Open() { }
        public void Close() { }
        public void Dispose() { }
    }

    public static class RunspaceFactory
    {
        /// <summary>
        /// Ignores both arguments and starts no process, unlike Windows PowerShell, where the
        /// runspace runs in the given powershell.exe.
        /// </summary>
        public static Runspace CreateOutOfProcessRunspace(TypeTable typeTable, PowerShellProcessInstance processInstance) => new Runspace();
    }

    public class PowerShellProcessInstance
    {
        public Process Process { get; } = new Process
        {
            StartInfo = { FileName = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe") }
        };
    }
}

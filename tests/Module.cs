using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;

namespace Privobex.ProGet.ProGetDeploy.Tests
{
    /// <summary>
    /// Runs a script as a user types it, in a new runspace that imports the built module dlls,
    /// with the IIS and service control stand-ins keeping their state in a new temp folder.
    /// </summary>
    internal static class Module
    {
        /// <summary>
        /// Runs once, on first use of Module. The variables apply to the whole test process, so
        /// tests that build a ServerManager directly read the same state as the runspaces do.
        /// </summary>
        static Module()
        {
            var state = Directory.CreateTempSubdirectory("pgdeploy-tests").FullName;
            Environment.SetEnvironmentVariable("WEB_ADMINISTRATION_STUB_FILE", Path.Combine(state, "iis.xml"));
            Environment.SetEnvironmentVariable("SERVICECONTROL_STUB_DIR", Path.Combine(state, "services"));
            // Four levels up from the test output folder is the repository root. Putting that
            // folder ahead of PATH makes commands found there win over any others.
            var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "ServiceControl"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public static Collection<PSObject> Run(string script)
        {
            using (var ps = PowerShell.Create())
            {
                // 'Stop' turns non-terminating errors into exceptions from Invoke, which the
                // failure tests expect as RuntimeException.
                ps.AddScript(string.Format(
                    "$ErrorActionPreference = 'Stop'; Import-Module '{0}', '{1}'\n{2}",
                    Path.Combine(AppContext.BaseDirectory, "Privobex.ProGet.ProGetDeploy.dll"),
                    Path.Combine(AppContext.BaseDirectory, "Privobex.ProGet.ProGetDeploy.Remote.dll"),
                    script));
                return ps.Invoke();
            }
        }
    }
}

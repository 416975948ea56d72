using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;

namespace Privobex.ProGet.ProGetDeploy.Tests
{
    /// <summary>
    /// Runs a script as a user types it, in a new runspace that imports the built module dlls.
    /// </summary>
    internal static class Module
    {
        public static Collection<PSObject> Run(string script)
        {
            using (var ps = PowerShell.Create())
            {
                ps.AddScript(string.Format(
                    "$ErrorActionPreference = 'Stop'; Import-Module '{0}'\n{1}",
                    Path.Combine(AppContext.BaseDirectory, "Privobex.ProGet.ProGetDeploy.dll"),
                    script));
                return ps.Invoke();
            }
        }
    }
}

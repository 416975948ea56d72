using System.Management.Automation;

namespace Privobex.ProGet.ProGetDeploy.Remote
{
    internal static class GetPackageRootPath
    {
        /// <summary>
        /// Returns the root folder of the package being deployed: the folder of the script that called the cmdlet,
        /// or the current file system location when the cmdlet is typed at the prompt.
        /// </summary>
        public static string GetRootPath(PSCmdlet cmdlet)
        {
            var scriptRoot = cmdlet.MyInvocation.PSScriptRoot;
            if (string.IsNullOrEmpty(scriptRoot))
            {
                // CurrentFileSystemLocation is used rather than the current location, so a prompt
                // sitting on a registry or other non-file drive still yields a folder path.
                return cmdlet.SessionState.Path.CurrentFileSystemLocation.Path;
            }

            return scriptRoot;
        }
    }
}

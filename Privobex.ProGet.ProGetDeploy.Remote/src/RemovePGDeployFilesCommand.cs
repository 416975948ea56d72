/*
 * Removes what a deployment left behind: the extracted package folder and the cached
 * <PackageId>.<PackageVersion>.nupkg (e.g. MyApp.1.2.0.nupkg) under the local application data
 * NuGet\Cache folder. With -CleanupVariables it also removes vars.xml under the temp folder. Each
 * delete sits in its own empty catch, so a missing or locked item does not stop the others.
 */
using System.IO;
using System.Management.Automation;

namespace Privobex.ProGet.ProGetDeploy.Remote
{
    [Cmdlet(VerbsCommon.Remove, "PGDeployFiles")]
    public sealed class RemovePGDeployFilesCommand : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public string PackageId { get; set; }
        [Parameter(Mandatory = true)]
        public string PackageVersion { get; set; }
        [Parameter]
        public SwitchParameter CleanupVariables { get; set; }

        protected override void ProcessRecord()
        {
            try
            {
                Directory.Delete(GetPackageRootPath.GetRootPath(this), true);
            }
            catch { }

            var globalPackagesFolder = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "NuGet", "Cache"
            );

            var nupkgPath = Path.Combine(globalPackagesFolder, this.PackageId + "." + this.PackageVersion + ".nupkg");
            try
            {
                File.Delete(nupkgPath);
            }
            catch { }

            if (this.CleanupVariables)
            {
                try
                {
                    File.Delete(Path.Combine(Path.GetTempPath(), "pgdeploy_hdars", "vars.xml"));
                }
                catch { }
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Microsoft.Web.Administration;
using Xunit;

namespace Privobex.ProGet.ProGetDeploy.Tests
{
    // One class, so that the tests that share the stand-ins' state run one at a time.
    public class RemoteTests
    {
        /// <summary>
        /// The dictionary the cmdlets read for ${Name} placeholders; with it, "${DbServer}" in
        /// web.config becomes db01.
        /// </summary>
        private const string SetConfigVars = "$_PG_Cfg_Vars = [System.Collections.Generic.Dictionary[string,string]]::new(); $_PG_Cfg_Vars['DbServer'] = 'db01'\n";

        private readonly string root = Directory.CreateTempSubdirectory("pgdeploy").FullName;

        [Fact]
        public void SplitArgumentsKeepsQuotedSpaces()
        {
            // The input has a double space before d and quotes around "b c"; the expected result
            // keeps "b c" as one argument and drops the empty one.
            var result = Module.Run("Split-Arguments 'a \"b c\"  d'");

            // Assert.Single requires the cmdlet to write one string array, not three separate
            // strings.
            Assert.Equal(new[] { "a", "b c", "d" }, (string[])Assert.Single(result).BaseObject);
        }

        [Fact]
        public void InstallASPNetWebApplicationCreatesSiteAndAddsBindingOnSecondRun()
        {
            var source = this.CreateSource("<configuration><add key=\"db\" value=\"${DbServer}\" /></configuration>");
            var target = Path.Combine(this.root, "site");

            Module.Run(SetConfigVars + $"Install-ASPNetWebApplication -Name Shop -SourcePath '{source}' -TargetPath '{target}' -ManagedRuntimeVersion v4.0");

            Assert.True(File.Exists(Path.Combine(target, "bin", "app.dll")));
            Assert.Contains("value=\"db01\"", File.ReadAllText(Path.Combine(target, "web.config")));

            // The second run names no TargetPath or runtime version. The asserts below require the
            // physical path and the pool's v4.0 to survive it, with the two bindings added.
            Module.Run($"Install-ASPNetWebApplication -Name Shop -SourcePath '{source}' -Bindings 'http:*:80:', 'https:*:443:'");

            // A new ServerManager reloads the stub file, so this sees only what the cmdlet
            // committed.
            var site = Assert.Single(new ServerManager().Sites, s => s.Name == "Shop");
            Assert.Equal(target, site.Applications[0].VirtualDirectories[0].PhysicalPath);
            // Each "protocol:information" argument must be split at its first colon; for example,
            // 'http:*:80:' becomes http and *:80:.
            Assert.Equal(new[] { "http *:80:", "https *:443:" }, site.Bindings.Select(b => b.Protocol + " " + b.BindingInformation));
            var appPool = Assert.Single(new ServerManager().ApplicationPools, a => a.Name == site.ApplicationDefaults.ApplicationPoolName);
            Assert.Equal("v4.0", appPool.ManagedRuntimeVersion);
        }

        [Fact]
        public void ConfigTransformTargetTransformsConfigBeforeValuesAreReplaced()
        {
            var source = this.CreateSource("<configuration><add key=\"db\" value=\"local\" /></configuration>");
            File.WriteAllText(
                Path.Combine(source, "web.Release.config"),
                "<configuration xmlns:xdt=\"http://schemas.microsoft.com/XML-Document-Transform\">"
                + "<add key=\"db\" value=\"${DbServer}\" xdt:Transform=\"SetAttributes(value)\" xdt:Locator=\"Match(key)\" /></configuration>");
            var target = Path.Combine(this.root, "site");

            // The Release transform sets value to ${DbServer}, which becomes db01 only if
            // placeholders are replaced after the transform runs.
            Module.Run(SetConfigVars + $"Install-ASPNetWebApplication -Name Transformed -SourcePath '{source}' -TargetPath '{target}' -ConfigTransformTarget Release");

            Assert.Contains("value=\"db01\"", File.ReadAllText(Path.Combine(target, "web.config")));
            // The transform file itself must not reach the target.
            Assert.False(File.Exists(Path.Combine(target, "web.Release.config")));
        }

        [Fact]
        public void InstallWindowsServiceApplicationCreatesServiceThenFindsItRunningOrStopped()
        {
            var source = this.CreateSource("<configuration />");
            var target = Directory.CreateDirectory(Path.Combine(this.root, "service")).FullName;

            Module.Run($"Install-WindowsServiceApplication -Name Worker -SourcePath '{source}' -TargetPath '{target}' -ExeName app.exe -Arguments '--port 5000'");
            // This environment variable was set by Module's static constructor.
            var service = Path.Combine(Environment.GetEnvironmentVariable("SERVICECONTROL_STUB_DIR"), "Worker");

            Assert.Equal($"\"{target}/app.exe\" --port 5000", File.ReadAllText(Path.Combine(service, "binPath")));
            Assert.Equal("Running", File.ReadAllText(Path.Combine(service, "status")));

            // The next run names no TargetPath, yet web.config must reappear in target, so the
            // target folder has to come from the installed service.
            File.Delete(Path.Combine(target, "web.config"));
            Module.Run($"Install-WindowsServiceApplication -Name Worker -SourcePath '{source}'");

            Assert.True(File.Exists(Path.Combine(target, "web.config")));
            Assert.Equal("Running", File.ReadAllText(Path.Combine(service, "status")));

            File.WriteAllText(Path.Combine(service, "status"), "Stopped");
            Module.Run($"Install-WindowsServiceApplication -Name Worker -SourcePath '{source}'");
            Assert.Equal("Running", File.ReadAllText(Path.Combine(service, "status")));
        }

        [Fact]
        public void RemovePGDeployFilesDeletesPackageFolderNupkgAndVariables()
        {
            var package = Directory.CreateDirectory(Path.Combine(this.root, "package")).FullName;
            File.WriteAllText(Path.Combine(package, "deploy.ps1"), "Remove-PGDeployFiles -PackageId MyApp -PackageVersion 1.0.0 -CleanupVariables");
            var cache = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NuGet", "Cache")).FullName;
            var nupkg = Path.Combine(cache, "MyApp.1.0.0.nupkg");
            File.WriteAllText(nupkg, string.Empty);
            var vars = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pgdeploy_hdars")).FullName, "vars.xml");
            File.WriteAllText(vars, "<vars />");

            // Invoked as a script file, so PSScriptRoot, which GetRootPath prefers, is the package
            // folder, and that folder is what must be deleted.
            Module.Run($"& '{package}/deploy.ps1'");

            Assert.False(Directory.Exists(package));
            Assert.False(File.Exists(nupkg));
            Assert.False(File.Exists(vars));
        }

        [Fact]
        public void InstallFailsForMissingSiteOrService()
        {
            var source = this.CreateSource("<configuration />");

            Assert.ThrowsAny<RuntimeException>(() => Module.Run($"Install-ASPNetWebApplication -Name NoSuchSite -SourcePath '{source}'"));
            var ex = Assert.ThrowsAny<RuntimeException>(() => Module.Run($"Install-WindowsServiceApplication -Name NoSuchService -SourcePath '{source}' -TargetPath '{Directory.CreateDirectory(Path.Combine(this.root, "service")).FullName}' -ExeName app.exe -DoNotCreate"));
            Assert.Equal("Service is not installed.", ex.Message);
        }

        private string CreateSource(string webConfig)
        {
            // CreateDirectory creates source and source/bin and returns bin, so Parent is the
            // source folder.
            var source = Directory.CreateDirectory(Path.Combine(this.root, "source", "bin")).Parent.FullName;
            File.WriteAllText(Path.Combine(source, "bin", "app.dll"), string.Empty);
            File.WriteAllText(Path.Combine(source, "web.config"), webConfig);
            return source;
        }
    }
}

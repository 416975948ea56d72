/*
 * Deploys a Windows service: it stops the service if it exists, refreshes its folder with the base
 * class steps, installs it under LocalSystem when it does not exist yet, then starts it and waits
 * until it runs. With no target path, the folder, executable name and arguments are taken from the
 * installed service.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.ServiceProcess;

namespace Privobex.ProGet.ProGetDeploy.Remote
{
    [Cmdlet(VerbsLifecycle.Install, "WindowsServiceApplication")]
    public sealed class InstallWindowsServiceApplicationCommand : InstallComponentCommandBase
    {
        [Parameter]
        public string ExeName { get; set; }
        [Parameter]
        public string Arguments { get; set; }
        [Parameter]
        public string DisplayName { get; set; }

        protected override void BeginProcessing()
        {
            base.BeginProcessing();
            if (string.IsNullOrEmpty(this.TargetPath))
            {
                var existing = InstallWindowsServiceCommand.GetServicePath(this.Name);
                if (existing == null)
                {
                    throw new Exception();
                }

                this.TargetPath = Path.GetDirectoryName(existing.ExePath);
                this.ExeName = Path.GetFileName(existing.ExePath);
                this.Arguments = existing.Arguments;
            }
        }
        protected override void ProcessRecord()
        {
            // stopped ends up true once the service's status could be read, meaning the service
            // exists. For an unknown name the ServiceController access throws, the catch swallows
            // it and the flag stays false, which later selects creation.
            bool stopped = false;
            try
            {
                using (var service = new ServiceController(this.Name))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                    }
                    stopped = true;
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
            catch { }

            // Files are replaced only after the stop, so the running executable does not hold them
            // open.
            if (!this.DoNotDelete)
            {
                this.ClearDirectory(this.TargetPath);
            }

            this.CopyFiles(this.SourcePath, this.TargetPath);
            this.ApplyConfigTransforms(this.TargetPath);

            if (!this.DoNotReplaceConfigValues)
            {
                this.ReplaceConfigValues(this.TargetPath);
            }

            if (!stopped)
            {
                // -DoNotCreate turns a missing service into an error, raised after the files have
                // already been copied.
                if (this.DoNotCreate)
                {
                    throw new InvalidOperationException("Service is not installed.");
                }

                InstallWindowsServiceCommand.CreateService(
                    this.Name,
                    this.DisplayName,
                    Path.Combine(this.TargetPath, this.ExeName),
                    this.Arguments,
                    WindowsServiceAccount.LocalSystem,
                    null
                );
            }

            using (var service = new ServiceController(this.Name))
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running);
            }
        }
    }
}

/*
 * Deploys a web application to IIS: it resolves the target folder, creates or updates the site and
 * its application pool, then refreshes the folder's contents. BeginProcessing opens the
 * ServerManager held in a field, CreateOrUpdateSite and CreateOrUpdateAppPool both read and commit
 * through it, and Dispose releases it. The site step runs first because the pool name is read from
 * the site's application defaults. The file steps come from the base class.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Microsoft.Web.Administration;

namespace Privobex.ProGet.ProGetDeploy.Remote
{
    [Cmdlet(VerbsLifecycle.Install, "ASPNetWebApplication")]
    public sealed class InstallASPNetWebApplicationCommand : InstallComponentCommandBase, IDisposable
    {
        /// <summary>
        /// Each entry is split at its first colon into protocol and binding information, so
        /// "https:*:443:" gives "https" and "*:443:". Null or empty means a single "http:*:80:".
        /// </summary>
        [Parameter]
        public string[] Bindings { get; set; }
        [Parameter]
        public string ManagedRuntimeVersion { get; set; }

        private ServerManager serverManager;
        protected override void BeginProcessing()
        {
            base.BeginProcessing();

            this.serverManager = new ServerManager();

            // Without a target path the site must already exist, found by name ignoring case, and
            // its root application's first virtual directory supplies the path.
            if (string.IsNullOrEmpty(this.TargetPath))
            {
                var site = this.serverManager.Sites.FirstOrDefault(s => string.Equals(s.Name, this.Name, StringComparison.OrdinalIgnoreCase));
                if (site == null)
                {
                    throw new Exception();
                }

                this.TargetPath = site.Applications[0].VirtualDirectories[0].PhysicalPath;
            }
        }

        protected override void ProcessRecord()
        {
            this.WriteHost("Creating {0}", this.TargetPath);
            Directory.CreateDirectory(this.TargetPath);
            if (!this.DoNotCreate)
            {
                var site = this.CreateOrUpdateSite();
                // For a new site this is the site's own name; an existing site keeps whatever pool
                // it already uses.
                this.CreateOrUpdateAppPool(site.ApplicationDefaults.ApplicationPoolName);
            }
            if (!this.DoNotDelete)
            {
                this.ClearDirectory(this.TargetPath);
            }

            this.CopyFiles(this.SourcePath, this.TargetPath);
            // Transforms run before value replacement, so variables brought in by the transform
            // are replaced too.
            this.ApplyConfigTransforms(this.TargetPath);

            if (!this.DoNotReplaceConfigValues)
            {
                this.ReplaceConfigValues(this.TargetPath);
            }
        }

        public void Dispose()
        {
            if (this.serverManager != null)
            {
                this.serverManager.Dispose();
            }
        }

        private ApplicationPool CreateOrUpdateAppPool(string name)
        {
            // A missing pool is created with the requested runtime version, if any. An existing
            // one is changed only when a version is given and differs, so a repeat run commits
            // nothing.
            var appPool = this.serverManager.ApplicationPools.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            if (appPool == null)
            {
                this.WriteHost("Creating application pool: {0}", name);
                appPool = this.serverManager.ApplicationPools.Add(name);

                if (!string.IsNullOrEmpty(this.ManagedRuntimeVersion))
                {
                    this.WriteHost("Setting {0} managend runtime version to {1}", name, this.ManagedRuntimeVersion);
                    appPool.ManagedRuntimeVersion = this.ManagedRuntimeVersion;
                }

                this.serverManager.CommitChanges();
                this.WriteHost("Application pool created.");
            }
            else if (!string.IsNullOrEmpty(this.ManagedRuntimeVersion) && appPool.ManagedRuntimeVersion != this.ManagedRuntimeVersion)
            {
                this.WriteHost("Setting {0} managed runtime version to {1}", name, this.ManagedRuntimeVersion);
                appPool.ManagedRuntimeVersion = this.ManagedRuntimeVersion;
                this.serverManager.CommitChanges();

                this.WriteHost("Application pool updated.");
            }

            return appPool;
        }
        private Site CreateOrUpdateSite()
        {
            var bindings = (this.Bindings != null && this.Bindings.Length > 0 ? this.Bindings : new[] { "http:*:80:" })
                .Select(s => s.Split(new[] { ':' }, 2))
                .Select(s => new { Protocol = s[0], BindingInfo = s[1] });

            bool changed = false;
            var site = this.serverManager.Sites.FirstOrDefault(s => string.Equals(s.Name, this.Name, StringComparison.OrdinalIgnoreCase));
            bool created = site == null;

            // A new site takes the first binding in Sites.Add and the rest afterwards. Its pool
            // name is set to the site name, so CreateOrUpdateAppPool then creates a pool of that
            // name.
            if (created)
            {
                this.WriteHost("Creating web site: {0}", this.Name);
                var defaultBinding = bindings.First();
                site = this.serverManager.Sites.Add(this.Name, defaultBinding.Protocol, defaultBinding.BindingInfo, this.TargetPath);
                this.WriteHost("Setting web site application pool to {0}", this.Name);
                site.ApplicationDefaults.ApplicationPoolName = this.Name;
                foreach (var b in bindings.Skip(1))
                {
                    this.WriteHost("Adding site binding {0}:{1}", b.Protocol, b.BindingInfo);
                    site.Bindings.Add(b.BindingInfo, b.Protocol);
                }

                changed = true;
            }
            else
            {
                // This is an exact string comparison, so a path differing only by case or a
                // trailing separator still counts as a change.
                if (site.Applications[0].VirtualDirectories[0].PhysicalPath != this.TargetPath)
                {
                    this.WriteHost("Setting web site physical path to {0}", this.TargetPath);
                    site.Applications[0].VirtualDirectories[0].PhysicalPath = this.TargetPath;
                    changed = true;
                }

                // Both sides are anonymous types with the same property names and types, so Except
                // compares protocol and binding string by value and yields each requested binding
                // once. Bindings on the site that were not requested stay.
                var missingBindings = bindings.Except(site.Bindings.Select(b => new { Protocol = b.Protocol, BindingInfo = b.BindingInformation }));

                foreach (var b in missingBindings)
                {
                    this.WriteHost("Adding site binding {0}:{1}", b.Protocol, b.BindingInfo);
                    site.Bindings.Add(b.BindingInfo, b.Protocol);
                    changed = true;
                }
            }

            // Committing only on change keeps an up-to-date site from being rewritten.
            if (changed)
            {
                this.WriteHost("Committing web site changes");
                this.serverManager.CommitChanges();
                this.WriteHost("Web site {0}.", created ? "created" : "updated");
            }

            return site;
        }
    }
}

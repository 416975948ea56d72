// Stand-in for IIS's Microsoft.Web.Administration (ServerManager): no registry serves it and IIS can't run here.
// It holds only what Install-ASPNetWebApplication calls, and keeps the sites and application pools in one XML file:
// the path that the environment variable WEB_ADMINISTRATION_STUB_FILE names, else iis-stub.xml in the temp folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        private readonly string path = Environment.GetEnvironmentVariable("WEB_ADMINISTRATION_STUB_FILE") ?? Path.Combine(Path.GetTempPath(), "iis-stub.xml");

        public ServerManager()
        {
            this.Sites = new SiteCollection();
            this.ApplicationPools = new ApplicationPoolCollection();
            if (!File.Exists(this.path))
            {
                return;
            }

            var root = XDocument.Load(this.path).Root;
            foreach (var s in root.Elements("site"))
            {
                var site = new Site((string)s.Attribute("name"), (string)s.Attribute("physicalPath"));
                site.ApplicationDefaults.ApplicationPoolName = (string)s.Attribute("applicationPool");
                foreach (var b in s.Elements("binding"))
                {
                    site.Bindings.Add((string)b.Attribute("bindingInformation"), (string)b.Attribute("protocol"));
                }
                this.Sites.Add(site);
            }
            foreach (var p in root.Elements("applicationPool"))
            {
                this.ApplicationPools.Add((string)p.Attribute("name")).ManagedRuntimeVersion = (string)p.Attribute("managedRuntimeVersion");
            }
        }

        public SiteCollection Sites { get; }
        public ApplicationPoolCollection ApplicationPools { get; }

        /// <summary>
        /// Unlike IIS's CommitChanges, which saves the whole configuration, this stub writes back
        /// only each site's name, first physical path, pool name and bindings, plus each pool's
        /// name and runtime version.
        /// </summary>
        public void CommitChanges()
        {
            new XDocument(
                new XElement("iis",
                    this.Sites.Select(s => new XElement("site",
                        new XAttribute("name", s.Name),
                        new XAttribute("physicalPath", s.Applications[0].VirtualDirectories[0].PhysicalPath),
                        new XAttribute("applicationPool", s.ApplicationDefaults.ApplicationPoolName ?? string.Empty),
                        s.Bindings.Select(b => new XElement("binding", new XAttribute("protocol", b.Protocol), new XAttribute("bindingInformation", b.BindingInformation))))),
                    this.ApplicationPools.Select(p => new XElement("applicationPool",
                        new XAttribute("name", p.Name),
                        new XAttribute("managedRuntimeVersion", p.ManagedRuntimeVersion ?? string.Empty)))))
                .Save(this.path);
        }

        /// <summary>
        /// This stub's Dispose does nothing, whereas the real ServerManager releases its hold on
        /// the IIS configuration.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class SiteCollection : List<Site>
    {
        public Site Add(string name, string protocol, string bindingInformation, string physicalPath)
        {
            var site = new Site(name, physicalPath);
            site.Bindings.Add(bindingInformation, protocol);
            this.Add(site);
            return site;
        }
    }

    public sealed class Site
    {
        internal Site(string name, string physicalPath)
        {
            this.Name = name;
            this.Applications = new List<Application> { new Application(physicalPath) };
            this.ApplicationDefaults = new ApplicationDefaults();
            this.Bindings = new BindingCollection();
        }

        public string Name { get; }
        public List<Application> Applications { get; }
        public ApplicationDefaults ApplicationDefaults { get; }
        public BindingCollection Bindings { get; }
    }

    public sealed class Application
    {
        internal Application(string physicalPath)
        {
            this.VirtualDirectories = new List<VirtualDirectory> { new VirtualDirectory { PhysicalPath = physicalPath } };
        }

        public List<VirtualDirectory> VirtualDirectories { get; }
    }

    public sealed class VirtualDirectory
    {
        public string PhysicalPath { get; set; }
    }

    public sealed class ApplicationDefaults
    {
        public string ApplicationPoolName { get; set; }
    }

    public sealed class BindingCollection : List<Binding>
    {
        public Binding Add(string bindingInformation, string protocol)
        {
            var binding = new Binding { Protocol = protocol, BindingInformation = bindingInformation };
            this.Add(binding);
            return binding;
        }
    }

    public sealed class Binding
    {
        public string Protocol { get; internal set; }
        public string BindingInformation { get; internal set; }
    }

    public sealed class ApplicationPoolCollection : List<ApplicationPool>
    {
        public ApplicationPool Add(string name)
        {
            var appPool = new ApplicationPool { Name = name };
            this.Add(appPool);
            return appPool;
        }
    }

    public sealed class ApplicationPool
    {
        public string Name { get; internal set; }
        public string ManagedRuntimeVersion { get; set; }
    }
}

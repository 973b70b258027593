// Stand-in for IIS, which these machines lack: the members that LaunchingService calls, at work
// on a file in the layout of applicationHost.config named by the APPLICATIONHOST_CONFIG variable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public class ServerManager : IDisposable
    {
        private readonly string path = Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG");
        private readonly XDocument document;

        public ServerManager()
        {
            document = XDocument.Load(path);
            var host = document.Root.Element("system.applicationHost");
            Sites = host.Element("sites").Elements("site").Select(s => new Site(s)).ToList();
            ApplicationPools = new ApplicationPoolCollection(host.Element("applicationPools"), this);
        }

        public List<Site> Sites { get; }

        public ApplicationPoolCollection ApplicationPools { get; }

        internal void Save()
        {
            document.Save(path);
        }

        public void Dispose()
        {
        }
    }

    public class Site
    {
        internal Site(XElement site)
        {
            Applications = site.Elements("application").Select(a => new Application(a)).ToList();
        }

        public List<Application> Applications { get; }
    }

    public class Application
    {
        internal Application(XElement application)
        {
            Path = (string)application.Attribute("path");
            ApplicationPoolName = (string)application.Attribute("applicationPool");
        }

        public string Path { get; }

        public string ApplicationPoolName { get; }
    }

    public class ApplicationPoolCollection
    {
        private readonly XElement pools;
        private readonly ServerManager manager;

        internal ApplicationPoolCollection(XElement pools, ServerManager manager)
        {
            this.pools = pools;
            this.manager = manager;
        }

        // null where no pool has that name
        public ApplicationPool this[string name]
        {
            get
            {
                var pool = pools.Elements("add").FirstOrDefault(p => (string)p.Attribute("name") == name);
                return pool == null ? null : new ApplicationPool(pool, manager);
            }
        }
    }

    public class ApplicationPool
    {
        private readonly XElement pool;
        private readonly ServerManager manager;

        internal ApplicationPool(XElement pool, ServerManager manager)
        {
            this.pool = pool;
            this.manager = manager;
        }

        /// <summary>
        /// State here is the pool element's state attribute in the file, Started where it has none.
        /// </summary>
        public ObjectState State
        {
            get { return (ObjectState)Enum.Parse(typeof(ObjectState), (string)pool.Attribute("state") ?? "Started"); }
        }

        public void Start()
        {
            pool.SetAttributeValue("state", "Started");
            manager.Save();
        }

        /// <summary>
        /// This Recycle only counts calls in a recycles attribute and saves the file.
        /// </summary>
        public void Recycle()
        {
            pool.SetAttributeValue("recycles", ((int?)pool.Attribute("recycles") ?? 0) + 1);
            manager.Save();
        }
    }
}

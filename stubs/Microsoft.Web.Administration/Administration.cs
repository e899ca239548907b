// Stand-in for Microsoft.Web.Administration, which is not served here and needs IIS: only the members that
// the configuration utility calls. It reads and writes IIS's applicationHost.config where Windows keeps it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        private Configuration _configuration;

        public Configuration GetApplicationHostConfiguration()
        {
            // A missing file throws here, when the configuration is first read, as IIS's API does.
            var path = Environment.ExpandEnvironmentVariables(@"%windir%\System32\inetsrv\config\applicationHost.config");
            return _configuration = _configuration ?? new Configuration(path, XDocument.Load(path));
        }

        public IEnumerable<ApplicationPool> ApplicationPools =>
            GetApplicationHostConfiguration().GetSection("system.applicationHost/applicationPools").GetCollection()
                .Where(element => element.ElementTagName == "add")
                .Select(element => new ApplicationPool { Name = element["name"] as string });

        public void CommitChanges() => _configuration?.Save();

        /// <summary>
        /// Dispose does nothing in this stub, while the real ServerManager releases the native
        /// configuration objects it holds.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class ApplicationPool
    {
        public string Name { get; internal set; }
    }

    public sealed class Configuration
    {
        private readonly string _path;
        private readonly XDocument _document;

        internal Configuration(string path, XDocument document)
        {
            _path = path;
            _document = document;
        }

        /// <summary>
        /// "system.webServer/modules" is the element modules inside system.webServer, made when absent.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            var element = _document.Root;
            foreach (var name in sectionPath.Split('/'))
            {
                var child = element.Element(name);
                if (child == null)
                {
                    element.Add(child = new XElement(name));
                }
                element = child;
            }
            return new ConfigurationSection(element);
        }

        internal void Save() => _document.Save(_path);
    }

    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; }

        public string ElementTagName => Element.Name.LocalName;

        /// <summary>
        /// Values come back as raw strings or null here, whereas Microsoft.Web.Administration
        /// converts attribute values to their schema types such as bool or int.
        /// </summary>
        public object GetAttributeValue(string attributeName) => Element.Attribute(attributeName)?.Value;

        public object this[string attributeName]
        {
            get => GetAttributeValue(attributeName);
            set => Element.SetAttributeValue(attributeName, value);
        }
    }

    public sealed class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }

        public ConfigurationElementCollection GetCollection() => new ConfigurationElementCollection(Element);
    }

    public sealed class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element) : base(element)
        {
        }

        public ConfigurationElement CreateElement(string elementTagName) => new ConfigurationElement(new XElement(elementTagName));

        public void Add(ConfigurationElement element) => Element.Add(element.Element);

        public void Remove(ConfigurationElement element) => element.Element.Remove();

        public IEnumerator<ConfigurationElement> GetEnumerator() =>
            Element.Elements().Select(element => new ConfigurationElement(element)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

// Stand-in for IIS's administration API. IIS's configuration is kept as XML in
// applicationHost.config in the stand-in machine folder, read when a ServerManager is made and
// written only by CommitChanges.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Dispose here does nothing, while the real ServerManager releases the configuration objects
    /// it holds.
    /// </summary>
    public class ServerManager : IDisposable
    {
        private readonly XDocument _document;

        public ServerManager()
        {
            _document = File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("configuration"));
        }

        private static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("STUBS_MACHINE") ?? Directory.GetCurrentDirectory(), "applicationHost.config");

        /// <summary>
        /// The sites at configuration/system.applicationHost/sites/site.
        /// </summary>
        public IEnumerable<Site> Sites => Child(Child(_document.Root, "system.applicationHost"), "sites").Elements("site").Select(e => new Site(e));

        public Configuration GetApplicationHostConfiguration() => new Configuration(_document.Root, null);

        /// <summary>
        /// A site's web configuration: the sections of the location with the site's name.
        /// </summary>
        public Configuration GetWebConfiguration(string siteName) => new Configuration(_document.Root, siteName);

        public void CommitChanges() => _document.Save(FilePath);

        public void Dispose()
        {
        }

        /// <summary>
        /// The first child of that name, added when there is none.
        /// </summary>
        internal static XElement Child(XElement parent, XName name)
        {
            var child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }
    }

    public class Site
    {
        private readonly XElement _element;

        internal Site(XElement element)
        {
            _element = element;
        }

        public string Name => (string)_element.Attribute("name");

        public BindingCollection Bindings => new BindingCollection(ServerManager.Child(_element, "bindings"));
    }

    public class BindingCollection : IEnumerable<Binding>
    {
        private readonly XElement _element;

        internal BindingCollection(XElement element)
        {
            _element = element;
        }

        /// <summary>
        /// Adds an https binding with the certificate of that hash in that store.
        /// </summary>
        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
        {
            // Unlike IIS, which keeps an https binding's certificate in HTTP.sys's SSL bindings,
            // this stub writes the hash and store name as attributes of the binding element and
            // leaves sslcert.json untouched.
            var element = new XElement("binding", new XAttribute("protocol", "https"));
            _element.Add(element);
            return new Binding(element)
            {
                BindingInformation = bindingInformation,
                CertificateHash = certificateHash,
                CertificateStoreName = certificateStoreName
            };
        }

        public IEnumerator<Binding> GetEnumerator() => _element.Elements("binding").Select(e => new Binding(e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Binding
    {
        private readonly XElement _element;

        internal Binding(XElement element)
        {
            _element = element;
        }

        public string Protocol => (string)_element.Attribute("protocol");

        public string BindingInformation
        {
            get => (string)_element.Attribute("bindingInformation");
            set => _element.SetAttributeValue("bindingInformation", value);
        }

        /// <summary>
        /// Kept in hex in the certificateHash attribute.
        /// </summary>
        public byte[] CertificateHash
        {
            get => Convert.FromHexString((string)_element.Attribute("certificateHash") ?? string.Empty);
            set => _element.SetAttributeValue("certificateHash", Convert.ToHexString(value));
        }

        public string CertificateStoreName
        {
            get => (string)_element.Attribute("certificateStoreName");
            set => _element.SetAttributeValue("certificateStoreName", value);
        }
    }

    public class Configuration
    {
        private readonly XElement _root;
        private readonly string _locationPath;

        internal Configuration(XElement root, string locationPath)
        {
            _root = root;
            _locationPath = locationPath;
        }

        public ConfigurationSection GetSection(string sectionPath) => GetSection(sectionPath, _locationPath);

        /// <summary>
        /// The section path as nested elements, below configuration/location[@path] for a
        /// location path.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            var element = _root;
            if (locationPath != null)
            {
                element = _root.Elements("location").FirstOrDefault(e => (string)e.Attribute("path") == locationPath);
                if (element == null)
                {
                    element = new XElement("location", new XAttribute("path", locationPath));
                    _root.Add(element);
                }
            }
            // Any section path is accepted here and its missing elements are created, while IIS
            // throws for a section its schema does not define.
            foreach (var name in sectionPath.Split('/'))
            {
                element = ServerManager.Child(element, name);
            }
            return new ConfigurationSection(element);
        }
    }

    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; }

        public ConfigurationAttributeCollection Attributes => new ConfigurationAttributeCollection(Element);

        public object this[string attributeName]
        {
            get => Attributes[attributeName].Value;
            set => Attributes[attributeName].Value = value;
        }
    }

    public class ConfigurationAttributeCollection
    {
        private readonly XElement _element;

        internal ConfigurationAttributeCollection(XElement element)
        {
            _element = element;
        }

        public ConfigurationAttribute this[string name] => new ConfigurationAttribute(_element, name);
    }

    public class ConfigurationAttribute
    {
        private readonly XElement _element;
        private readonly string _name;

        internal ConfigurationAttribute(XElement element, string name)
        {
            _element = element;
            _name = name;
        }

        public object Value
        {
            // Values come back only as strings or null here, unlike IIS, which gives typed values
            // and the schema's default for a missing attribute.
            get => (string)_element.Attribute(_name);
            set => _element.SetAttributeValue(_name, value);
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }

        public ConfigurationElementCollection GetCollection() => new ConfigurationElementCollection(Element);
    }

    public class ConfigurationElementCollection : IEnumerable<ConfigurationElement>
    {
        private readonly XElement _element;

        internal ConfigurationElementCollection(XElement element)
        {
            _element = element;
        }

        public ConfigurationElement CreateElement(string elementTagName) => new ConfigurationElement(new XElement(elementTagName));

        public void Add(ConfigurationElement element) => _element.Add(element.Element);

        public IEnumerator<ConfigurationElement> GetEnumerator() => _element.Elements().Select(e => new ConfigurationElement(e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

using System.IO;
using System.Xml;

namespace TordaVel.Utils
{
    /// <summary>
    /// Reads and writes the settings file: one element per group under the root, one element per
    /// setting inside its group. A missing file or setting reads as null.
    /// </summary>
    public class XmlHelper
    {
        private readonly string _file;
        private readonly object _mutex = new object();
        private XmlDocument _document;

        public XmlHelper(string file)
        {
            _file = file;
        }

        public string GetElement(string id, string group)
        {
            lock (_mutex)
            {
                XmlElement element = FindElement(id, group, false);
                return element == null ? null : element.InnerText;
            }
        }

        /// <summary>
        /// Creates the group and the setting when absent, and saves the whole file at once.
        /// </summary>
        public void SetElement(string id, string group, string value)
        {
            lock (_mutex)
            {
                FindElement(id, group, true).InnerText = value ?? "";
                _document.Save(_file);
            }
        }

        private XmlElement FindElement(string id, string group, bool create)
        {
            if (_document == null)
            {
                _document = new XmlDocument();
                if (File.Exists(_file))
                {
                    _document.Load(_file);
                }
                else
                {
                    _document.AppendChild(_document.CreateElement("Settings"));
                }
            }
            XmlElement parent = _document.DocumentElement;
            if (group != null)
            {
                parent = GetChild(parent, group, create);
            }
            return parent == null ? null : GetChild(parent, id, create);
        }

        private XmlElement GetChild(XmlElement parent, string name, bool create)
        {
            XmlElement child = parent[name];
            if (child == null && create)
            {
                child = (XmlElement)parent.AppendChild(_document.CreateElement(name));
            }
            return child;
        }
    }
}

/*
 * Keeps one XML settings file per name in the Startup.Workplace folder and reads and writes
 * attributes on its root element and that root's child elements. Load must run first: it creates a
 * missing file with an empty root element, parses it and hooks change events that set a dirty
 * flag. Getters turn missing nodes or attributes into empty strings, null or false. Setters create
 * missing elements and attributes as needed, and Save writes the file only after an edit.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Windows.Forms;


namespace Domino.Run
{
    public class WorkplaceXmlDoc
    {
        XmlDocument doc = new XmlDocument();
        Log log = Log.Create("workplace");
        /// <summary>
        /// Set by the change events hooked in Load, and checked and cleared by Save.
        /// </summary>
        bool Changed = false;
        string name = null;

        public WorkplaceXmlDoc(string name)
        {
            this.name = name;
        }

        // properties ------------------------------------------------------------------

        public string FullName
        {
            get
            {
                // For name "settings" this is the workplace folder joined with "settings.xml".
                return Path.Combine(Startup.Workplace, FileName);
            }
        }

        public string FileName
        {
            get
            {
                return name + ".xml";
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public XmlNode[] GetNodes(string chapter, string node_name)
        {
            return null;
        }

        public XmlNode SelectSingleNode(string xpath)
        {
            // Before Load there is no root, so null is returned instead of throwing.
            if (doc.FirstChild == null)
                return null;
            return doc.FirstChild.SelectSingleNode(xpath);
        }

        public XmlNodeList SelectNodes(params string[] nodes_names)
        {
            try
            {
                // Each name but the last steps down one child from the root, and the last selects
                // all matches, so ("a","b") returns every b under the first a. A missing step or
                // an empty array throws inside the try and yields null.
                int count = nodes_names.Length;
                XmlNode node = doc.FirstChild;
                for (int i = 0; i < count - 1; i++)
                {
                    node = node.SelectSingleNode(nodes_names[i]);
                }
                return node.SelectNodes(nodes_names[count - 1]);
            }
            catch
            {
                return null;
            }
        }

        public XmlNode Root
        {
            get
            {
                return doc.FirstChild;
            }
        }


        // Load and Save methods --------------------------------------------------------

        public void Load()
        {
            doc = new XmlDocument();
            try
            {
                // A missing file is seeded with an empty element named after the document, so
                // doc.Load finds a root element to parse.
                if (!File.Exists(FullName))
                {
                    using (StreamWriter sw = new StreamWriter(FullName))
                    {
                        sw.WriteLine("<" + name + "/>");
                        sw.Close();
                    }
                }
                doc.Load(FullName);
                log.WriteLine("load {0} ... done", FullName);
            }
            catch (Exception ex)
            {
                log.WriteLine("load {0} ... {1}", FullName, ex.Message);
            }

            // The handlers are attached after parsing, so loading itself does not mark the
            // document changed.
            doc.NodeChanged += new XmlNodeChangedEventHandler((sender, args) => Changed = true);
            doc.NodeInserted += new XmlNodeChangedEventHandler((sender, args) => Changed = true);
            doc.NodeRemoved += new XmlNodeChangedEventHandler((sender, args) => Changed = true);
        }

        public bool Save()
        {
            if (!Changed)
                return false;

            // The flag is cleared before writing, so after a failed write later calls return false
            // until another edit.
            Changed = false;

            try
            {
                doc.Save(FullName);
                log.WriteLine("save {0} : ok", FullName);
                return true;
            }
            catch (Exception ex)
            {
                string msg = string.Format("save {0} : {1}", FullName, ex.Message);
                log.WriteLine(msg);
                MessageBox.Show(msg);
                return false;
            }
        }

        public XmlNode CreateNode(string name)
        {
            // An existing child with this name is reused, so repeated sets on one node share a
            // single element.
            XmlNode node = Root.SelectSingleNode(name);
            if (node == null)
            {
                node = doc.CreateElement(name);
                Root.AppendChild(node);
            }
            return node;
        }

        public string GetProp(string prop_name)
        {
            try
            {
                // A missing root or attribute throws here and is reported as an empty string.
                return Root.Attributes[prop_name].Value;
            }
            catch
            {
                return string.Empty;
            }
        }

        public bool GetProp(string prop_name, out int i)
        {
            return int.TryParse(GetProp(prop_name), out i);
        }

        public bool GetProp(string prop_name, out Uri uri)
        {
            // Only relative strings parse here, while the node overload below also accepts
            // absolute ones.
            return Uri.TryCreate(GetProp(prop_name), UriKind.Relative, out uri);
        }

        public bool GetProp(string prop_name, out DirectoryInfo dir)
        {
            try
            {
                // An empty or malformed path makes the constructor throw, which gives false and a
                // null directory.
                dir = new DirectoryInfo(GetProp(prop_name));
                return true;
            }
            catch
            {
                dir = null;
                return false;
            }
        }

        public string GetProp(string node, string prop_name)
        {
            try
            {
                return Root.SelectSingleNode(node).Attributes[prop_name].Value;
            }
            catch
            {
                return string.Empty;
            }
        }

        public void CreateAttribute(XmlNode node, string name, string value)
        {
            if (node == null)
                return;

            try
            {
                XmlAttribute attr = node.Attributes[name];
                if (attr == null)
                {
                    attr = doc.CreateAttribute(name);
                    node.Attributes.Append(attr);
                }
                attr.Value = value;
            }
            catch (Exception exc)
            {
                // Failures such as an invalid attribute name are shown to the user rather than
                // rethrown.
                MessageBox.Show(exc.ToString());
            }
        }

        public void SetProp(string prop_name, string prop_value)
        {
            CreateAttribute(Root, prop_name, prop_value);
        }

        public void SetProp(string node, string prop_name, string prop_value)
        {
            // The child element is created first if absent, so a missing node does not stop the
            // set.
            CreateAttribute(CreateNode(node), prop_name, prop_value);
        }

        public bool GetProp(string node_name, string prop_name, out Uri uri)
        {
            return Uri.TryCreate(GetProp(node_name, prop_name), UriKind.RelativeOrAbsolute, out uri);
        }

        public bool GetProp(string node_name, string prop_name, out int i)
        {
            return int.TryParse(GetProp(node_name, prop_name), out i);
        }

        public void SetProp(string node_name, string prop_name, Uri uri)
        {
            // A null Uri is ignored, which leaves any stored value unchanged.
            if (uri != null)
                SetProp(node_name, prop_name, uri.ToString());
        }
    }
}

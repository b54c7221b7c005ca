/*
 * Reads the server, description, scheme and password attributes of one "database" XML node into
 * read-only properties; IDatabaseInfo exposes the same values except the server.
 */
using System.Xml;

namespace Domino.Run
{
    public interface IDatabaseInfo
    {
        string Description { get; }
        string SchemeName { get; }
        string Password { get; }
    }

    /// <summary>
    /// A "database" node under "databases" in workplace.xml.
    /// </summary>
    public class WorkplaceDatabaseInfo : IDatabaseInfo
    {
        public string Server { get; private set; }
        public string Description { get; private set; }
        public string SchemeName { get; private set; }
        public string Password { get; private set; }

        internal WorkplaceDatabaseInfo(XmlNode node)
        {
            Server = Attribute(node, "server");
            Description = Attribute(node, "description");
            SchemeName = Attribute(node, "scheme");
            Password = Attribute(node, "password");
        }

        /// <summary>
        /// A missing attribute gives an empty string, never null. The node must be an element,
        /// since XmlNode.Attributes is null for other node kinds and indexing it would then throw.
        /// </summary>
        private static string Attribute(XmlNode node, string name)
        {
            XmlAttribute attr = node.Attributes[name];
            return attr == null ? string.Empty : attr.Value;
        }
    }
}

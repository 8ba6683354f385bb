/*
 * Holds one named reference to an icon, whether it is marked default, and the Icon element it
 * names, which is looked up among the y:Icon children of its grandparent node.
 */
using System.Xml;
using System.Windows.Controls;
using System.IO.IsolatedStorage;

namespace IconCtrl
{
    public class IconReference : BaseObj
    {
        private string _name;
        private string _iconname;

        private bool _default;

        private bool _current;

        XmlNode _iconnode;

        public IconReference(XmlNode node, XmlNamespaceManager nsmgr)
        {
            _name = GetString(node, "name");
            _iconname = GetString(node, "icon");
            // Only the presence of the attribute counts, so any value marks the reference as
            // default.
            _default = node.Attributes["default"] != null;

            XmlNode pnode = node.ParentNode.ParentNode; //project node
            XmlNode inode = null;
            foreach (XmlNode n in pnode.SelectNodes("y:Icon", nsmgr))
            {
                XmlAttribute na = n.Attributes["name"];
                // A missing icon name matches an empty name. Icons without a name attribute are
                // skipped, and the first match wins. With no match IconNode stays null.
                if (na != null && na.Value == (_iconname ?? ""))
                {
                    inode = n;
                    break;
                }
            }
            if (inode != null)
            {
                _iconnode = inode;
            }
        }

        public string ID { get { return _name; } }
        public bool IsDefault { get { return _default; } }
        /// <summary>
        /// IsCurrent starts false and changes only through this setter.
        /// </summary>
        public bool IsCurrent { get { return _current; } set { _current = value; } }
        public XmlNode IconNode { get { return _iconnode; } }
    }
}

/*
 * A grid holding a bordered vertical panel of top-level menu items, with _items kept in the same
 * order as the panel. GetXml writes namespace-free elements and stores each item's element in its
 * Tag. FindItem, DeleteItem and ChangeItemOrder locate items through those tags, so they only work
 * on nodes made by GetXml. Save writes a second form into the y namespace, with Header and Command
 * attributes. Nested items live in their parent item's Items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Xml;

namespace IconCtrl
{
    public class Menu : Grid
    {
        private List<MenuItem> _items;
        private StackPanel _panel;

        public Menu()
        {

            _items = new List<MenuItem>();

            Border b = new Border();
            b.Background = new SolidColorBrush(Color.FromRgb(240, 240, 240));
            b.BorderBrush = Brushes.Black;
            b.BorderThickness = new Thickness(1);
            this.Children.Add(b);

            _panel = new StackPanel();
            _panel.Orientation = Orientation.Vertical;
            b.Child = _panel;
        }

        public void AddItem(MenuItem item)
        {
            _items.Add(item);
            _panel.Children.Add(item);
        }

        /// <summary>
        /// Removes the item from the UI and the node from its XML parent; a node with no matching
        /// item changes nothing.
        /// </summary>
        public void DeleteItem(XmlNode node)
        {
            MenuItem item = FindItem(node);
            if (item != null)
            {
                // Nested items are removed from their parent; top-level ones from _items and the
                // panel.
                if (item.Parent is MenuItem)
                {
                    ((MenuItem)item.Parent).Items.Remove(item);
                }
                else
                {
                    _items.Remove(item);
                    _panel.Children.Remove(item);
                }
                node.ParentNode.RemoveChild(node);
            }
        }

        /// <summary>
        /// Moves the item one place among its siblings in both the UI and the XML. At either end of
        /// its list the UI is left as is, and the XML moves only if a sibling exists on that side.
        /// </summary>
        public void ChangeItemOrder(XmlNode node, bool up)
        {
            MenuItem item = FindItem(node);
            if (item != null)
            {
                if (item.Parent is MenuItem)
                {
                    MenuItem pitem = (MenuItem)item.Parent;
                    int i = pitem.Items.IndexOf(item);
                    if (up)
                    {
                        if (i > 0)
                        {
                            pitem.Items.Remove(item);
                            pitem.Items.Insert(i - 1, item);
                        }
                    }
                    else
                    {
                        if (i < pitem.Items.Count - 1)
                        {
                            pitem.Items.Remove(item);
                            pitem.Items.Insert(i + 1, item);
                        }
                    }
                }
                else
                {
                    // The same index is used in _items and the panel, which holds only because
                    // both keep the items in the same order.
                    int i = _items.IndexOf(item);
                    if (up)
                    {
                        if (i > 0)
                        {
                            _items.Remove(item);
                            _items.Insert(i - 1, item);
                            _panel.Children.Remove(item);
                            _panel.Children.Insert(i - 1, item);
                        }
                    }
                    else
                    {
                        if (i < _items.Count - 1)
                        {
                            _items.Remove(item);
                            _items.Insert(i + 1, item);
                            _panel.Children.Remove(item);
                            _panel.Children.Insert(i + 1, item);
                        }
                    }
                }

                XmlNode par = node.ParentNode;
                if (up)
                {
                    XmlNode c = node.PreviousSibling;
                    if (c != null)
                    {
                        par.RemoveChild(node);
                        // Swapping with the previous sibling moves the node up one place.
                        par.InsertBefore(node, c);
                    }
                }
                else
                {
                    XmlNode c = node.NextSibling;
                    if (c != null)
                    {
                        par.RemoveChild(node);
                        par.InsertAfter(node, c);
                    }
                }
            } 
        }

        public void GetXml(XmlDocument doc, XmlNode root)
        {
            foreach (MenuItem item in _items)
            {
                XmlElement node = GetItemXml(doc, item);
                root.AppendChild(node);
            }
        }

        /// <summary>
        /// Header and CommandParameter must be strings or null for these casts. Items with children
        /// also get commandvisible="Collapsed" and their children written inside.
        /// </summary>
        public XmlElement GetItemXml(XmlDocument doc, MenuItem item)
        {
            XmlElement node = doc.CreateElement("MenuItem");

            AddAttribute(node, "type", "MenuItem");
            AddAttribute(node, "header", (string)item.Header);
            if (!string.IsNullOrEmpty((string)item.CommandParameter))
            {
                AddAttribute(node, "command", (string)item.CommandParameter);
            }

            if (item.HasItems)
            {
                AddAttribute(node, "commandvisible", "Collapsed");
                GetSubmenuXml(doc, node, item);
            }

            // This tag is what FindItem compares against.
            item.Tag = node;
            return node;
        }

        private void GetSubmenuXml(XmlDocument doc, XmlNode root, MenuItem rootitem)
        {
            foreach (MenuItem item in rootitem.Items)
            {
                XmlElement node = GetItemXml(doc, item);
                root.AppendChild(node);
            }
        }

        /// <summary>
        /// Searches depth-first, top-level items in order with each one's submenu before the next,
        /// comparing nodes by reference; it returns null when nothing matches.
        /// </summary>
        public MenuItem FindItem(XmlNode node)
        {
            foreach (MenuItem item in _items)
            {
                // A null Tag simply fails to match.
                if ((XmlNode)item.Tag == node)
                {
                    return item;
                }
                else if (item.HasItems)
                {
                    MenuItem ii = FindSubmenuItem(node, item);
                    if (ii != null) return ii;
                }
            }
            return null;
        }

        private MenuItem FindSubmenuItem(XmlNode node, MenuItem rootitem)
        {
            foreach (MenuItem item in rootitem.Items)
            {
                if ((XmlNode)item.Tag == node)
                {
                    return item;
                }
                else if (item.HasItems)
                {
                    MenuItem ii = FindSubmenuItem(node, item);
                    if (ii != null) return ii;
                }
            }
            return null;
        }

        public void Save(XmlNode root, XmlNamespaceManager nsmgr)
        {
            foreach (MenuItem item in _items)
            {
                XmlNode node = SaveItem(root, nsmgr, item);
                root.AppendChild(node);
            }
        }

        /// <summary>
        /// An item with children is saved with only its submenu; its command is written only when
        /// it has no children.
        /// </summary>
        private XmlNode SaveItem(XmlNode root, XmlNamespaceManager nsmgr, MenuItem item)
        {
            // The element takes the namespace bound to the y prefix.
            XmlNode node = root.OwnerDocument.CreateElement("MenuItem", nsmgr.LookupNamespace("y"));

            AddAttribute(node, "Header", (string)item.Header);

            if (item.HasItems)
            {
                SaveSubmenu(node, nsmgr, item);
            }
            else if (!string.IsNullOrEmpty((string)item.CommandParameter))
            {
                // no submenu, we have a command
                AddAttribute(node, "Command", (string)item.CommandParameter);
            }

            return node;
        }

        private void SaveSubmenu(XmlNode root, XmlNamespaceManager nsmgr, MenuItem rootitem)
        {
            foreach (MenuItem item in rootitem.Items)
            {
                XmlNode node = SaveItem(root, nsmgr, item);
                root.AppendChild(node);
            }
        }

        /// <summary>
        /// An attribute already on the node is overwritten rather than added again.
        /// </summary>
        private void AddAttribute(XmlNode node, string name, string value)
        {
            XmlAttribute attr = node.Attributes[name];
            if (attr == null)
            {
                attr = node.OwnerDocument.CreateAttribute(name);
                node.Attributes.Append(attr);
            }
            attr.Value = value;
        }


    }
}

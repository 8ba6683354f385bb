namespace IconCtrl
{
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;

	/// <summary>
	/// IconCtrl command. This is a menu that
	/// is shown when the curser is on an element
	/// or a command on a mouse event
	/// </summary>
    public class Command : BaseObj
    {
        private IconCtrl _parent;
		// Element for whicht the menu will show or the command be executed.
		// There is usually no need to access this element, the user  can simply name
		// an element via the Name property.
        private Element _element;

		// Mouse event for the command. Can be "MouseLeftButtonDown", "MouseRightButtonDown", "MouseDoubleClick"
		// Need to be implemted together with _element
		private string _eventname;

		// Menu item may contain a single command.
		// The command is passed to the IconCtrl executable
		private string _command;

		// Command may contain a menu
		private Menu _menu;

		private XmlNode _datanode;

		public Command(string type, IconCtrl parent)
		{
			_parent = parent;
			if (type == "Menu")
				_menu = new Menu();
		}

		/// <summary>
		/// Load the menu command from Xml document
		/// </summary>
		/// <param name="node"></param>
		/// <param name="parent"></param>
		/// <param name="nsmgr"></param>
		public Command(XmlNode node, IconCtrl parent, XmlNamespaceManager nsmgr)
		{
			_parent = parent;
			string name = GetString(node, "Element");
			Element element = null;
			if (!string.IsNullOrEmpty(name))
				element = parent.FindElement(name);
			_element = element;
			_eventname = GetString(node, "Event");
			_command = GetString(node, "Command");
			// Mouse handlers are wired only when the parent's OnPfs flag is set.
			if (parent.OnPfs)
				SetupEventHandler();
			if (node.LocalName == "Menu")
			{
				// Create a menu
				_menu = new Menu();
				SetupCommandList(node, nsmgr);
			}
		}

		public XmlNode DataNode
		{
			get { return _datanode; }
		}

		public Menu Menu
		{
			get { return _menu; }
		}

		public void Update(XmlNode refnode, string property, string value)
		{
			// A change to this command's own node sets its fields; other nodes are looked up as
			// menu items.
			if (refnode == _datanode)
			{
				if (property == "ElemName")
				{
					_element = _parent.FindElement(value);
					return;
				}
				if (property == "EventName")
				{
					_eventname = value;
					return;
				}
				if (property == "Command")
				{
					_command = value;
					return;
				}
				return;
			}
			else if (_menu != null)
			{
				var item = _menu.FindItem(refnode);
				if (item != null)
				{
					if (property == "Header")
					{
						item.Header = value;
						return;
					}
					if (property == "Command")
					{
						// A menu item's command string, any text, is stored in its CommandParameter;
						// item_Click reads it from there.
						item.CommandParameter = value;
						return;
					}
					return;
				}
				return;
			}
		}

		public void AddMenuItem(XmlNode refnode)
		{
			if (_menu == null)
				return;
			var item = new MenuItem();
			// Under a MenuItem row the item goes into that item's submenu, as SetupSubmenu builds
			// it; under the Menu row it goes to the top level.
			var parentitem = _menu.FindItem(refnode);
			if (parentitem != null)
				parentitem.Items.Add(item);
			else
				_menu.AddItem(item);
			// Requires GetXml to have run first, since _datanode gives the owning document.
			var node = _menu.GetItemXml(_datanode.OwnerDocument, item);
			refnode.AppendChild(node);
		}

		/// <summary>
		/// Add mouse event handler responding to menu and command events.
		/// MouseDown event are super impossed on other mouse events
		/// </summary>
		private void SetupEventHandler()
		{
			switch (_eventname)
			{
				case "MouseLeftButtonDown":
				case "MouseDoubleClick":
					// Without a named element, the handler goes on the whole control.
					if (_element == null)
						_parent.MouseLeftButtonDown += _element_MouseLeftButtonDown;
					else
						_element.MouseLeftButtonDown += _element_MouseLeftButtonDown;
					break;
				case "MouseRightButtonDown":
					if (_element == null)
						_parent.PreviewMouseRightButtonDown += _element_PreviewMouseRightButtonDown;
					else
						_element.PreviewMouseRightButtonDown += _element_PreviewMouseRightButtonDown;
					break;
			}
		}

		private void _element_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// It is a menu, so show menu
			if (_command != null)
				return;
			if (_menu != null)
				_parent.ShowMenu(_menu, _element);
		}

		private void _element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (_command != null)
			{
				// If it is a trigger command, check for double click
				if (_eventname == "MouseDoubleClick")
				{
					// A double click also raises a first press with ClickCount 1; only the later
					// press fires.
					if (e.ClickCount > 1)
						_parent.FireEvent("Command", _command);
				}
				else if (e.ClickCount == 1)
					_parent.FireEvent("Command", _command);
			}
		}

		/// <summary>
		/// Save a command
		/// </summary>
		/// <param name="root"></param>
		/// <param name="nsmgr"></param>
		public void Save(XmlNode root, XmlNamespaceManager nsmgr)
		{
			var node = root.OwnerDocument.CreateElement(_menu == null ? "Command" : "Menu", nsmgr.LookupNamespace("y"));
			AddAttribute(node, "Element", _element == null ? "" : _element.Name);
			AddAttribute(node, "Event", _eventname);
			if (_menu == null)
				AddAttribute(node, "Command", _command);
			else
				_menu.Save(node, nsmgr);
			root.AppendChild(node);
		}

		/// <summary>
		/// Create a system menu from an Xml description
		/// </summary>
		/// <param name="root"></param>
		/// <param name="nsmgr"></param>
		private void SetupCommandList(XmlNode root, XmlNamespaceManager nsmgr)
		{
			var nodes = root.SelectNodes("y:MenuItem", nsmgr);
			if (nodes.Count > 0)
			{
				MenuItem item;
				foreach (XmlNode node in nodes)
				{
					item = new MenuItem();
					item.Header = node.Attributes["Header"].Value;
					// A node with children becomes a submenu and gets no click handler or command.
					if (node.HasChildNodes)
						SetupSubmenu(item, node, nsmgr);
					else
					{
						if (node.Attributes["Command"] != null)
							item.CommandParameter = node.Attributes["Command"].Value;
						item.Click += new RoutedEventHandler(item_Click);
					}
					_menu.AddItem(item);
				}
			}
		}

		/// <summary>
		/// Create a submenu from Xml description
		/// </summary>
		/// <param name="parent"></param>
		/// <param name="root"></param>
		/// <param name="nsmgr"></param>
		private void SetupSubmenu(MenuItem parent, XmlNode root, XmlNamespaceManager nsmgr)
		{
			var nodes = root.SelectNodes("y:MenuItem", nsmgr);
			if (nodes.Count > 0)
			{
				MenuItem item;
				foreach (XmlNode node in nodes)
				{
					item = new MenuItem();
					item.Header = node.Attributes["Header"].Value;
					if (node.HasChildNodes)
						SetupSubmenu(item, node, nsmgr);
					else
					{
						if (node.Attributes["Command"] != null)
							item.CommandParameter = node.Attributes["Command"].Value;
						item.Click += new RoutedEventHandler(item_Click);
					}
					parent.Items.Add(item);
				}
				// Submenus open on hover and close on leave.
				parent.MouseEnter += new MouseEventHandler(item_MouseEnter);
				parent.MouseLeave += new MouseEventHandler(item_MouseLeave);
			}
		}

		private void item_MouseLeave(object sender, MouseEventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			if (item.HasItems)
				item.IsSubmenuOpen = false;
		}

		private void item_MouseEnter(object sender, MouseEventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			if (item.HasItems)
				item.IsSubmenuOpen = true;
		}

		private void item_Click(object sender, RoutedEventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			if (!string.IsNullOrEmpty((string)item.CommandParameter))
			{
				var name = (string)item.CommandParameter;
				_parent.FireEvent("Command", name);
				_parent.HideMenu();
			}
		}

		/// <summary>
		/// Add command or menu to document
		/// </summary>
		/// <param name="doc"></param>
		/// <returns></returns>
		public XmlNode GetXml(XmlDocument doc)
		{
			string name = _menu == null ? "Command" : "Menu";
			XmlElement node = doc.CreateElement(name);
			AddAttribute(node, "type", name);
			AddAttribute(node, "element", _element == null ? "" : _element.Name);
			// Event names map to 0, 1 and 2; any other name gives -1.
			int index = -1;
			if (_eventname == "MouseLeftButtonDown")
				index = 0;
			else if (_eventname == "MouseRightButtonDown")
				index = 1;
			else if (_eventname == "MouseDoubleClick")
				index = 2;
			AddAttribute(node, "eventindex", index.ToString());
			AddAttribute(node, "command", _command);
			if (_menu != null)
			{
				AddAttribute(node, "commandvisible", "Collapsed");
				_menu.GetXml(doc, node);
			}
			// Keeps the node so Update can recognise edits made to it.
			_datanode = node;
			return node;
		}
	}
}

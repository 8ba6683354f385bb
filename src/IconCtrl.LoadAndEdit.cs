/*
 * Builds the editable icon from its XML definition and handles editing and viewing once it is
 * loaded. LoadReferences picks the default icon node, and LoadContext and AddContext merge its
 * y:Context parameters into _attrib and into the colour, parameter, visibility, gradient and
 * animated-brush lists. LoadXaml and LoadComponent parse a XAML fragment twice, once as plain XML
 * and once through XamlReader inside XamlCanvas, and pair each parsed UIElement with its source
 * node. They wrap each pair in an Element through LoadElement, LoadGroup and NewElement, and
 * mirror it into _elementlist; ports, anchors and commands are loaded and mirrored into their own
 * lists in _wholelist the same way. The remaining methods zoom, toggle grid, scale and animation,
 * and drive selection through _current, _inDrag, _inResize and _inInsert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Xml;

namespace IconCtrl
{
   public partial class IconCtrl : UserControl
   {
      /// <summary>
      /// Rebuilds _iconrefs from each y:IconReference child. Every reference flagged default is
      /// marked current, and the method returns the IconNode of the last one found. It returns null
      /// when no reference is flagged default.
      /// </summary>
      private XmlNode LoadReferences(XmlNode root, XmlNamespaceManager nsmgr)
      {
         XmlNode defaultNode = null;
         _iconrefs.Clear();
         XmlNodeList references = root.SelectNodes("y:IconReference", nsmgr);
         foreach (XmlNode n in references)
         {
            IconReference iconref = new IconReference(n, nsmgr);
            _iconrefs.Add(iconref);
            if (iconref.IsDefault)
            {
               defaultNode = iconref.IconNode;
               iconref.IsCurrent = true;
            }
         }

         return defaultNode;
      }

      /// <summary>
      /// A loadmode of 1 skips the cleanup of the previous context. A loadmode of 2 keeps entries
      /// that carry a "common" attribute, and any other value checks every typed entry. A local
      /// entry (global="False") is dropped together with everything AddContext registered for it.
      /// An "override" entry is dropped alone, which lets the global entry it was inserted in front
      /// of take effect again. The new root's y:Context is merged afterwards, and the parameter
      /// editor is then refreshed.
      /// </summary>
      private void LoadContext(XmlNode root, XmlNamespaceManager nsmgr, int loadmode = 0)
      {
         if (loadmode != 1)
         {
            int count = _attrib.DocumentElement.ChildNodes.Count;
            // Runs backwards because RemoveChild shifts the index of every later child.
            for (int i = count-1; i >= 0; i--)
            {
               XmlNode n = _attrib.DocumentElement.ChildNodes[i];
               XmlAttribute attr = n.Attributes["type"];
               if (attr != null)
               {
                  if (loadmode != 2 || n.Attributes["common"] == null)
                  {
                     XmlAttribute attrGlobal = n.Attributes["global"];
                     // Only the exact text "False" counts as local, so an entry without a global
                     // attribute is handled as global.
                     if (attrGlobal != null && attrGlobal.Value == "False")
                     {
                        _attrib.DocumentElement.RemoveChild(n);
                        RemoveContextItems(n);
                     }
                     else
                     {
                        XmlAttribute attr1 = n.Attributes["override"];
                        if (attr1 != null)
                        {
                           _attrib.DocumentElement.RemoveChild(n);
                        }
                     }
                  }
               }
            }
         }

         XmlNode contextnode = root.SelectSingleNode("y:Context", nsmgr);
         if (contextnode != null)
            AddContext(contextnode);
         if (_parametereditor != null)
            _parametereditor.Reload(_attrib);
      }

      /// <summary>
      /// Takes a local parameter out of the lists, gradients and animated brushes that AddContext
      /// put it in. An override leaves them to the global parameter of its name.
      /// </summary>
      internal void RemoveContextItems(XmlNode n)
      {
         if (n.Attributes["override"] != null)
            return;
         string type = n.Attributes["type"].Value;
         if (type == "COLOR" || type == "ColorAnimation")
            RemoveColorFromAttributeList(n.Name);
         if (type == "ColorAnimation")
            _animatedbrushes.RemoveAll(b => b.Name == n.Name);
         if (type == "Visibility")
            RemoveItemFromList(type, n.Name);
         if (type == "string" || type == "int" || type == "double" || type == "DoubleAnimation")
            RemoveItemFromList("Parameter", n.Name);
         if (type == "DashAnimation")
            RemoveItemFromList("DashMotion", n.Name);
         if (type == "enum")
         {
            // Each enum value was registered as its own visibility item; for example, values
            // "On,Off" on node Mode give Mode[On] and Mode[Off].
            foreach (string item in n.Attributes["values"].Value.Split(','))
               RemoveItemFromList("Visibility", n.Name + "[" + item + "]");
         }
         if (type == "Gradient")
         {
            XmlNode gradient = _gradientsnode.SelectSingleNode("y:Gradient[@name='" + n.Name + "']", _nsmgr);
            // The gradient's attribute-list entry is removed only when its node is found under
            // _gradientsnode.
            if (gradient != null)
            {
               _gradientsnode.RemoveChild(gradient);
               RemoveGradientFromAttributeList(n.Name);
            }
         }
      }

      /// <summary>
      /// Merges a context node into _attrib in two passes. The first pass handles every typed entry
      /// except gradients, and the second appends the gradients, so that gradients come after all
      /// other entries of the same context.
      /// </summary>
      private void AddContext(XmlNode contextnode)
      {
         foreach (XmlNode n in contextnode.ChildNodes)
         {
            XmlAttribute attr = n.Attributes["type"];
            if (attr != null)
            {
               string type = attr.Value;
               if (type != "Gradient")
               {
                  // ImportNode makes a copy that belongs to _attrib, so the source document is
                  // left unchanged.
                  XmlNode subnode = _attrib.ImportNode(n, true);
                  // Looks up a child element with the same name, without a namespace manager.
                  XmlNode exist = _attrib.DocumentElement.SelectSingleNode(subnode.Name);
                  if (exist != null)
                  {
                     // Both the existing entry and the imported one are expected to carry a global
                     // attribute.
                     if (exist.Attributes["global"].Value == "True")
                     {
                        // A same-named global entry is kept: the local one goes in front of it,
                        // marked override and global, so LoadContext can later remove just the
                        // override. No list is updated here, because the name is already
                        // registered.
                        AddAttribute(subnode, "override", "");
                        subnode.Attributes["global"].Value = "True";
                        _attrib.DocumentElement.InsertBefore(subnode, exist);
                     }
                     else
                        _attrib.DocumentElement.ReplaceChild(subnode, exist);
                  }
                  else
                  {
                     _attrib.DocumentElement.AppendChild(subnode);
                     // Only names that are new to _attrib are added to the colour, parameter,
                     // visibility and dash lists.
                     if (type == "COLOR" || type == "ColorAnimation")
                        AddColorToAttributeList(subnode.Name);
                     if (type == "ColorAnimation")
                     {
                        AddAnimatedBrush(subnode);
                     }

                     if (type == "Visibility")
                        AddItemToList(type, subnode.Name);
                     if (type == "string" || type == "int" || type == "double" || type == "DoubleAnimation")
                        AddItemToList("Parameter", subnode.Name);
                     if (type == "DashAnimation")
                        AddItemToList("DashMotion", subnode.Name);
                     if (type == "enum")
                     {
                        string values = subnode.Attributes["values"].Value;
                        string[] items = values.Split(',');
                        foreach (string item in items)
                        {
                           AddItemToList("Visibility", subnode.Name + "[" + item + "]");
                        }
                     }
                  }
               }
            }
         }

         foreach (XmlNode n in contextnode.ChildNodes)
         {
            XmlAttribute attr = n.Attributes["type"];
            if (attr != null)
            {
               string type = attr.Value;
               if (type == "Gradient")
               {
                  // Gradients are appended without checking for an existing entry of the same
                  // name.
                  XmlNode subnode = _attrib.ImportNode(n, true);
                  _attrib.DocumentElement.AppendChild(subnode);
                  if (type == "Gradient")
                  {
                     AddDerivedGradient(subnode);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Opens the Canvas that a XAML fragment is loaded in: the namespaces and the Calc and
      /// EnumCalc resources that saved XAML uses.
      /// </summary>
      internal const string XamlCanvas = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
         "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" " +
         "xmlns:yy=\"clr-namespace:IconCtrl;assembly=IconCtrl\" >" +
         "<Canvas.Resources>" +
         "<yy:Calc x:Key=\"Calc\" />" +
         "<yy:EnumCalc x:Key=\"EnumCalc\" />" +
         "</Canvas.Resources>";

      /// <summary>
      /// The fragment is loaded as XML under a temporary &lt;root&gt; so that each top-level
      /// element keeps its source node. Comments are stripped so that the XML children line up by
      /// index with the children XamlReader produces. When layermode is false, IconPanel is emptied
      /// first. The elements go into _curLayer, and _elementlist is rebuilt after CleanElementList
      /// has run.
      /// </summary>
      private void LoadXaml(string code, bool layermode)
      {
         XmlDocument codedoc = new XmlDocument();
         codedoc.LoadXml("<root>" + code + "</root>");
         FilterCommentOut(codedoc);
         int count = codedoc.DocumentElement.ChildNodes.Count;
         _elements.Clear();
         // XamlCanvas leaves its Canvas open, so the closing tag is appended here.
         string template = XamlCanvas + code + "</Canvas>";
         MemoryStream ms = new MemoryStream();
         StreamWriter w = new StreamWriter(ms);
         w.WriteLine(template);
         w.Flush();
         ms.Position = 0;
         // The text is written to a stream in memory so that XamlReader.Load can read it.
         Canvas newcontent = XamlReader.Load(ms) as Canvas;

         if (!layermode)
            IconPanel.Children.Clear();

         int newcount = newcontent.Children.Count;
         Element lastelement = null;
         XmlNode codenode = codedoc.DocumentElement;
         for (int i = 0; i < newcount; i++)
         {
            // Always takes the first child and detaches it, because a WPF element can have only
            // one logical parent and must leave newcontent before it can be placed elsewhere.
            UIElement elem = newcontent.Children[0];
            newcontent.Children.Remove(elem);
            // Index i is used up even when LoadElement returns null for an arrowhead, which keeps
            // later UI children aligned with their XML nodes.
            XmlNode elemnode = codenode.ChildNodes[i];
            Element element = LoadElement(elem, lastelement, elemnode);
            if (element != null)
            {
               _elements.Add(element);
               lastelement = element;
               _curLayer.Children.Add(element);
               if (i < count)
                  element.XmlNode(codedoc.DocumentElement.ChildNodes[i]);
            }
         }
         CleanElementList();

         // Runs after CleanElementList, so the XML list reflects the cleaned set of elements.
         foreach (Element e in _elements)
         {
            XmlNode node = e.GetXml(_wholelist);
            _elementlist.AppendChild(node);
         }

         // Nothing is selected after a load.
         _current = null;
         _curport = null;
      }

      /// <summary>
      /// Removes only comments that are direct children of the root. Comments inside groups are
      /// skipped by LoadGroup instead.
      /// </summary>
      private void FilterCommentOut(XmlDocument doc)
      {
         int count = doc.DocumentElement.ChildNodes.Count;
         for (int i = count-1; i >= 0; i--)
         {
            XmlNode n = doc.DocumentElement.ChildNodes[i];
            if (n is XmlComment)
            {
               doc.DocumentElement.RemoveChild(n);
            }
         }
      }

      /// <summary>
      /// Rebuilds the ports, numbering them from 1 in document order, and takes them from y:Port
      /// children or from a y:Ports wrapper.
      /// </summary>
      private void LoadPorts(XmlNode node, XmlNamespaceManager nsmgr)
      {
         if (_portlist != null)
            _portlist.RemoveAll();
         _ports.Clear();
         _portcounter = 0;
         bool bStatic = false;
         // Under KBase, a node without a name ends the load after the clear, leaving no ports.
         // Names beginning with PIP_ or INS_CV make every port static.
         if (KBase)
         {
            if (node.Attributes["name"] == null)
               return;
            string name = node.Attributes["name"].Value;
            if (name.StartsWith("PIP_") || name.StartsWith("INS_CV"))
               bStatic = true;
         }

         XmlNodeList ports = node.SelectNodes("./y:Port | ./y:Ports/y:Port", nsmgr);
         foreach (XmlNode n in ports)
         {
            _portcounter++;
            Port port = new Port(n, this, _portcounter, bStatic);
            _ports.Add(port);
            if (_portlist != null)
               _portlist.AppendChild(port.GetXml(_wholelist));
         }

         foreach (Port p in _ports)
         {
            // Ports are added to IconPanel only after all of them have been constructed and
            // listed.
            p.Render(_onPfs, _onPfs);
            IconPanel.Children.Add(p);
         }
      }


      /// <summary>
      /// Each of the three name lists is cleared and refilled with one Name element per string. A
      /// null list leaves the matching XML list empty.
      /// </summary>
      private void LoadPortNames(List<string> inports, List<string> outports, List<string> biports)
      {
         _inportnamelist.RemoveAll();
         if (inports != null)
         {
            foreach (string str in inports)
            {
               XmlElement e = _wholelist.CreateElement("Name");
               e.InnerText = str;
               _inportnamelist.AppendChild(e);
            }
         }

         _outportnamelist.RemoveAll();
         if (outports != null)
         {
            foreach (string str in outports)
            {
               XmlElement e = _wholelist.CreateElement("Name");
               e.InnerText = str;
               _outportnamelist.AppendChild(e);
            }
         }

         _biportnamelist.RemoveAll();
         if (biports != null)
         {
            foreach (string str in biports)
            {
               XmlElement e = _wholelist.CreateElement("Name");
               e.InnerText = str;
               _biportnamelist.AppendChild(e);
            }
         }
      }

      /// <summary>
      /// Releases each anchor's binding before dropping it. This is also the only place that resets
      /// _anchorcounter, so anchor names restart from a1 only after a clear.
      /// </summary>
      private void ClearAnchors()
      {
         foreach (Anchor anchor in _anchors)
         {
            anchor.ClearBinding();
         }
         _anchors.Clear();
         if (_anchorlist != null)
            _anchorlist.RemoveAll();
         _anchorcounter = 0;
      }

      /// <summary>
      /// Appends anchors without clearing. A component inserted later continues the numbering, so
      /// it gets a4 onward after a3. elementoffset is the number of elements that existed before
      /// the component, and the anchors are shifted by bx and by.
      /// </summary>
      private void LoadAnchors(XmlNode node, XmlNamespaceManager nsmgr, double bx, double by, int elementoffset)
      {
         XmlNodeList anchors = node.SelectNodes("y:Anchor", nsmgr);
         foreach (XmlNode n in anchors)
         {
            _anchorcounter++;
            Anchor anchor = new Anchor(n, this, "a" + _anchorcounter.ToString(), nsmgr, elementoffset);
            _anchors.Add(anchor);
            if (_anchorlist != null)
               _anchorlist.AppendChild(anchor.GetXml(_wholelist));
            anchor.Shift(bx, by);
            anchor.Render(true);
            // On PFS the anchor is created but kept collapsed.
            if (_onPfs)
               anchor.Visibility = System.Windows.Visibility.Collapsed;
            IconPanel.Children.Add(anchor);
         }
      }

      /// <summary>
      /// Rebuilds the commands from y:Command and y:Menu children. A new menu popup is created only
      /// on PFS when at least one command exists; otherwise m_menupopup keeps its previous value.
      /// </summary>
      private void LoadCommands(XmlNode node, XmlNamespaceManager nsmgr)
      {
         _commands.Clear();
         if (_commandlist != null)
            _commandlist.RemoveAll();
         XmlNodeList commandnodes = node.SelectNodes("y:Command|y:Menu", nsmgr);
         if (commandnodes.Count > 0)
         {
            if (OnPfs)
               m_menupopup = new Popup();
            foreach (XmlNode cn in commandnodes)
            {
               Command command = new Command(cn, this, nsmgr);
               _commands.Add(command);
               if (_commandlist != null)
                  _commandlist.AppendChild(command.GetXml(_wholelist));
            }
         }
      }

      /// <summary>
      /// Appends the non-empty element names to _namelist. The list is not cleared here.
      /// </summary>
      private void LoadNames()
      {
         foreach (Element e in _elements)
         {
            string name = e.Name;
            if (!string.IsNullOrEmpty(name))
            {
               XmlElement element = _wholelist.CreateElement("Name");
               element.InnerText = name;
               _namelist.AppendChild(element);
            }
         }
      }

      /// <summary>
      /// For "MenuItem", the method walks up through nested MenuItem nodes to the owning node and
      /// adds the item to that node's command. If no command matches, nothing is added. Any other
      /// type creates a new command, which requires _commandlist to exist.
      /// </summary>
      public void AddCommand(string type, XmlNode refnode)
      {
         if (type == "MenuItem")
         {
            if (refnode.Name == "Menu" || refnode.Name == "MenuItem")
            {
               XmlNode parentNode = refnode;
               while (parentNode.Name == "MenuItem")
               {
                  parentNode = parentNode.ParentNode;
               }
               Command command = FindCommand(parentNode);
               if (command != null)
                  command.AddMenuItem(refnode);
            }
         }
         else
         {
            Command command = new Command(type, this);
            _commands.Add(command);
            _commandlist.AppendChild(command.GetXml(_wholelist));
         }
      }

      /// <summary>
      /// Does nothing unless LoadCommands created a popup. The menu opens relative to the element.
      /// </summary>
      public void ShowMenu(Menu menu, Element element)
      {
         if (m_menupopup != null)
         {
            m_menupopup.PlacementTarget = element;
            m_menupopup.Placement = PlacementMode.Relative;
            m_menupopup.Child = menu;
            m_menupopup.IsOpen = true;
         }
      }

      public void HideMenu()
      {
         if (m_menupopup != null)
         {
            m_menupopup.IsOpen = false;
         }
      }

      /// <summary>
      /// Creates the label marker only when a y:LabelAt child exists. On PFS it stays collapsed.
      /// </summary>
      private void LoadLabelPosition(XmlNode node, XmlNamespaceManager nsmgr)
      {
         XmlNode labelnode = node.SelectSingleNode("y:LabelAt", nsmgr);
         if (labelnode != null)
         {
            _label = new LabelAt(labelnode, this);
            _label.Render(false);
            if (_onPfs)
               _label.Visibility = System.Windows.Visibility.Collapsed;
            IconPanel.Children.Add(_label);
         }
      }

      /// <summary>
      /// Inserts an icon into the current drawing. Its elements are moved by bx and by, appended
      /// after the existing ones, and written to _elementlist one by one. Unlike LoadXaml, this
      /// method clears nothing and does not call CleanElementList.
      /// </summary>
      private void LoadComponent(XmlNode iconnode, double bx, double by)
      {
         // The element count before the insert is passed to LoadAnchors as the component's element
         // offset.
         int offset = _elements.Count;

         string code = GetXamlCode(iconnode, _nsmgr);

         // The component's context is merged before its XAML is parsed.
         XmlNode contextnode = iconnode.SelectSingleNode("y:Context", _nsmgr);
         if (contextnode != null)
         {
            AddContext(contextnode);
            if (_parametereditor != null)
               _parametereditor.Reload(_attrib);
         }

         XmlDocument codedoc = new XmlDocument();
         codedoc.LoadXml("<root>" + code + "</root>");
         FilterCommentOut(codedoc);
         int count = codedoc.DocumentElement.ChildNodes.Count;
         string template = XamlCanvas + code + "</Canvas>";
         MemoryStream ms = new MemoryStream();
         StreamWriter w = new StreamWriter(ms);
         w.WriteLine(template);
         w.Flush();
         ms.Position = 0;
         Canvas newcontent = XamlReader.Load(ms) as Canvas;

         int newcount = newcontent.Children.Count;
         Element lastelement = null;
         XmlNode codenode = codedoc.DocumentElement;
         for (int i = 0; i < newcount; i++)
         {
            UIElement elem = newcontent.Children[0];
            newcontent.Children.Remove(elem);
            XmlNode elemnode = codenode.ChildNodes[i];
            Element element = LoadElement(elem, lastelement, elemnode);
            if (element != null)
            {
               _elements.Add(element);
               lastelement = element;
               element.Move(bx, by);
               _curLayer.Children.Add(element);
               if (i < count)
                  element.XmlNode(codedoc.DocumentElement.ChildNodes[i]);
               XmlNode node = element.GetXml(_wholelist);
               _elementlist.AppendChild(node);
            }
         }
         LoadAnchors(iconnode, _nsmgr, bx, by, offset);
      }

      /// <summary>
      /// An arrowhead canvas (its Tag starts with "Arrow") is attached to the previous element and
      /// yields null, so it never becomes an element itself. Any exception is swallowed. The caller
      /// then gets whatever was assigned before the throw, which is null if construction failed.
      /// </summary>
      private Element LoadElement(UIElement elem, Element lastelement, XmlNode elemnode, int import = 0)
      {
         Element element = null;

         try
         {
            if (elem is Canvas)
            {
               Canvas cv = (Canvas)elem;
               if (cv.Tag != null && ((string)cv.Tag).StartsWith("Arrow"))
               {
                  if (lastelement != null)
                  {
                     lastelement.SetArrow(cv);
                  }
                  return null;
               }
               element = LoadGroup(cv, elemnode, import);
            }
            else
               element = NewElement(elem, elemnode, import);

            element.Control = this;
            element.AddHandles();
         }
         catch (System.Exception)
         { }

         return element;
      }

      /// <summary>
      /// The import flag is kept only for a group whose node sits directly under &lt;root&gt;;
      /// nested groups get 0. _groupcount is incremented first, so the first group is numbered 1.
      /// </summary>
      private Element LoadGroup(Canvas cv, XmlNode rootnode, int import)
      {
         int newimport = import;
         if (rootnode.ParentNode.Name != "root")
            newimport = 0;
         Group g = new Group(cv, this, ++_groupcount, newimport);
         int uiChildrenCount = cv.Children.Count;
         int j = 0;
         for (int i = 0; i < uiChildrenCount; i++)
         {
            // Children are detached one at a time, as in LoadXaml, so that each can be reparented.
            UIElement elem = cv.Children[0];
            cv.Children.Remove(elem);

            XmlNode elemnode = null;
            if (rootnode != null)
            {
               // Skips comments and property elements so that XML nodes match UI children. For
               // example, in <Canvas><Canvas.RenderTransform/><!-- c --><Rectangle/></Canvas> the
               // first UI child pairs with the third XML node.
               do
               {
                  elemnode = rootnode.ChildNodes[j++];
               } while (elemnode is XmlComment || elemnode.Name.StartsWith("Canvas."));
            }
            // An arrowhead canvas sizes the arrow of the member before it, as in LoadElement.
            Canvas arrow = elem as Canvas;
            if (arrow != null && arrow.Tag != null && ((string)arrow.Tag).StartsWith("Arrow"))
            {
               if (g.Members.Count > 0)
                  g.Members[g.Members.Count - 1].SetArrow(arrow);
               continue;
            }
            // A nested canvas comes back from NewElement as a group built by this same method, and
            // is linked to its enclosing group.
            Element element = NewElement(elem, elemnode, import);
            if (element is Group)
               (element as Group).Parent = g;
            element.Control = this;
            element.XmlNode(elemnode);
            g.Add(element);
         }
         // The group's size is computed once every member has been added.
         g.CalcSize(false, true);

         return g;
      }

      /// <summary>
      /// Picks the Element wrapper that matches the WPF type. Anything not listed becomes a plain
      /// Element.
      /// </summary>
      private Element NewElement(UIElement elem, XmlNode elemnode, int import)
      {
         Element element;

         if (elem is System.Windows.Shapes.Rectangle)
            element = new Rectangle((System.Windows.Shapes.Rectangle)elem, false);
         else if (elem is System.Windows.Shapes.Path)
         {
            System.Windows.Shapes.Path path = (System.Windows.Shapes.Path)elem;
            // Produces the geometry's path text in invariant format; for example, "M0,0 Q5,5 10,0"
            // contains the quadratic curve command Q.
            string code = path.Data.ToString(NumberFormatInfo.InvariantInfo);
            // An imported path, or one tagged "Generic", keeps its XML node as a Path0. A path
            // with Q becomes a PolyCurve, and any other path becomes a Path.
            if (import != 0 || (string)path.Tag == "Generic")
               element = new Path0(path, elemnode);
            else if (code.Contains('Q'))
               element = new PolyCurve(path);
            else
               element = new Path(path);
         }
         else if (elem is System.Windows.Shapes.Line)
            element = new Line(elem, false);
         else if (elem is System.Windows.Shapes.Ellipse)
            element = new Ellipse((System.Windows.Shapes.Ellipse)elem);
         else if (elem is System.Windows.Shapes.Polygon)
            element = new Polygon((System.Windows.Shapes.Polygon)elem, false);
         else if (elem is System.Windows.Shapes.Polyline)
            element = new Polyline((System.Windows.Shapes.Polyline)elem, false);
         else if (elem is TextBox)
            element = new TextEntry((TextBox)elem);
         else if (elem is TextBlock)
         {
            // On PFS, the Text is built without a reference to this control.
            if (OnPfs) 
               element = new Text((TextBlock)elem, _hysysicon, null);
            else
               element = new Text(this, (TextBlock)elem, _hysysicon, null);
         }
         else if (elem is Viewbox)
         {
            // A Viewbox is treated as scaled text that wraps a TextBlock.
            Viewbox vb = (Viewbox)elem;
            TextBlock textblock = vb.Child as TextBlock;
            if (OnPfs)
               element = new Text(textblock, _hysysicon, vb);
            else
               element = new Text(this, textblock, _hysysicon, vb);
         }
         else if (elem is Canvas)
            element = LoadGroup((Canvas)elem, elemnode, import);
         else
            element = new Element(elem);

         return element;
      }


      /// <summary>
      /// Registers a newly drawn element the same way a load does. It also resets the port locator
      /// and records the addition in history.
      /// </summary>
      private void AddElement(Element element)
      {
         element.Control = this;
         element.AddHandles();
         _elements.Add(element);
         _curLayer.Children.Add(element);
         XmlNode elementnode = element.GetXml(_wholelist);
         _elementlist.AppendChild(elementnode);
         _portlocator.Reset();
         AddToHistory(HistoryCode.Add, HistorySubcode.Add, element, null, false);
      }

      public string ParseGradient(string code)
      {
         return ParseCode(code, _nsmgr);
      }

      /// <summary>
      /// Expands each gradient comment marker. The name is taken from the parentheses, and the
      /// brush is inserted right after the next '&gt;': either the gradient's stored markup, or a
      /// SolidColorBrush that uses the name as its colour. For example, "Gradient (Red) --&gt;"
      /// with no gradient named Red gets &lt;SolidColorBrush Color="Red"/&gt; appended.
      /// </summary>
      private string ParseCode(string code, XmlNamespaceManager nsmgr)
      {
         int start = 0;
         for (; ; )
         {
            start = code.IndexOf("<!-- Gradient ", start);
            if (start < 0)
               break;
            start = code.IndexOf('(', start);
            int end = code.IndexOf(')', start);
            string name = code.Substring(start+1, end - start-1);
            start = code.IndexOf('>', start);
            string value = "";
            XmlNode gradient = GradientsNode.SelectSingleNode("y:Gradient[@name='" + name + "']", nsmgr);
            if (gradient != null)
            {
               value = gradient.FirstChild.InnerText;
            }
            else
            {
               value = "<SolidColorBrush Color=\"" + name + "\"/>";
            }
            code = code.Insert(start + 1, value);
            // Moves past the inserted text so it is not searched again.
            start += value.Length;
         }
         return code;
      }

      /// <summary>
      /// Passes the parameter to every Text element in each layer; other element types are skipped.
      /// </summary>
      public void UpdateTextParam(string param)
      {
         foreach (Layer layer in _layers)
         {
            foreach (Element element in layer.Elements)
            {
               if ((element as Text) != null)
               {
                  ((Text)element).UpdateParam(param);
               }
            }
         }
      }

      /// <summary>
      /// Starts or stops the animation for the given parameter on each anchor, on each element of
      /// each layer, and on each animated brush.
      /// </summary>
      public void ToggleAnimation(bool run, string animparameter)
      {
         foreach (Anchor anchor in Anchors)
         {
            anchor.Run(run, animparameter);
         }
         foreach (Layer layer in _layers)
         {
            foreach (Element element in layer.Elements)
            {
               element.RunAnim(run, animparameter);
            }
         }
         foreach (AnimatedBrush animatedbrush in _animatedbrushes)
         {
            animatedbrush.Run(animparameter, run);
         }
      }

      /// <summary>
      /// Passes the changed animation node to each anchor, to each layer element and to each
      /// animated brush.
      /// </summary>
      public void UpdateAnimation(XmlNode node)
      {
         foreach (Anchor anchor in Anchors)
         {
            anchor.UpdateAnimation(node);
         }
         foreach (Layer layer in _layers)
         {
            foreach (Element element in layer.Elements)
            {
               element.UpdateAnimation(node);
            }
         }
         foreach (AnimatedBrush animatedbrush in _animatedbrushes)
         {
            animatedbrush.Update(node);
         }
      }

      public void TogglePorts(bool bOn)
      {
         foreach (Port port in _ports)
         {
            // Hidden rather than Collapsed, so the ports keep their place in the layout.
            port.Visibility = bOn? Visibility.Visible : Visibility.Hidden;
         }
         if (_label != null)
         {
            _label.Visibility = bOn ? Visibility.Visible : Visibility.Hidden;
         }
      }

      /// <summary>
      /// "Off" turns the grid off and "Isometric" selects the isometric grid. Any other text turns
      /// on the plain grid.
      /// </summary>
      public void ToggleGrid(string grid)
      {
         _gridon = (grid != "Off");
         _isometric = _gridon && grid == "Isometric";
         if (_gridon)
            SetupGrid();
         GridPanel.Visibility = _gridon ? Visibility.Visible : Visibility.Hidden;
      }

      public void ToggleSnap(bool bOn)
      {
         _snap = bOn;
      }

      public void ToggleScale(bool bOn)
      {
         _scaleon = bOn;
         if (bOn)
            SetupScale();
         ScalePanel.Visibility = bOn? Visibility.Visible : Visibility.Hidden;
      }

      public void ChangeGrid(string grid)
      {
         // Parsed with invariant culture, so "2.5" is read as 2.5 on every system. Text that is
         // not a number throws.
         _grid = double.Parse(grid, NumberFormatInfo.InvariantInfo);
         SetupGrid();
      }

      /// <summary>
      /// Fits the drawing to 80% of the viewport. The method expects Parent to be a ScrollViewer
      /// and RootPanel's RenderTransform to hold a ScaleTransform at index 0 and a
      /// TranslateTransform at index 1, as SaveZoom and ResetZoom also expect.
      /// </summary>
      public void ZoomFit()
      {
         double xmin, xmax, ymin, ymax;
         GetField(out xmin, out ymin, out xmax, out ymax);
         // An empty or flat drawing leaves the zoom unchanged.
         if (xmin == xmax || ymin == ymax ||
             xmin > xmax || ymin > ymax)
            return;

         ScrollViewer scroller = (ScrollViewer)Parent;

         double ymin1, ymax1;
         // If the y extent is wider than 80% of the viewport height, the y range is made symmetric
         // about zero using the larger absolute value. For example, -10..300 with a viewport
         // height of 300 gives a span of 600, which is more than 240, so the range becomes
         // -300..300.
         if (Math.Abs(ymin) < Math.Abs(ymax))
         {
            ymin1 = -Math.Abs(ymax);
            ymax1 = Math.Abs(ymax);
         }
         else
         {
            ymin1 = -Math.Abs(ymin);
            ymax1 = Math.Abs(ymin);
         }
         if (Math.Abs(ymax1 - ymin1) > scroller.ViewportHeight * 0.8)
         {
            ymin = ymin1;
            ymax = ymax1;

         }
         double xmin1, xmax1;
         if (Math.Abs(xmin) < Math.Abs(xmax))
         {
            xmin1 = -Math.Abs(xmax);
            xmax1 = Math.Abs(xmax);
         }
         else
         {
            xmin1 = -Math.Abs(xmin);
            xmax1 = Math.Abs(xmin);
         }
         if (Math.Abs(xmax1 - xmin1) > scroller.ViewportWidth * 0.8)
         {
            xmin = xmin1;
            xmax = xmax1;

         }

         // The current view is saved so that ZoomBack can return to it.
         SaveZoom();

         TransformGroup group = (TransformGroup)RootPanel.RenderTransform;
         ScaleTransform scale = (ScaleTransform)group.Children[0];
         TranslateTransform translate = (TranslateTransform)group.Children[1];

         // The smaller of the two scale factors is used so that both axes fit. For example, with a
         // 500x400 viewport, x from -100 to 100 and y from -300 to 300: sx = 400/200 = 2 and sy =
         // 320/600 ≈ 0.53, so the ratio is about 0.53.
         double sx = (scroller.ViewportWidth * 0.8) / (xmax - xmin);
         double sy = (scroller.ViewportHeight * 0.8) / (ymax - ymin);
         double ratio = sx < sy ? sx : sy;
         double newwidth = scroller.ViewportWidth * ratio;
         double newheight = scroller.ViewportHeight * ratio;
         RootPanel.Width = newwidth;
         RootPanel.Height = newheight;
         scale.ScaleX = ratio;
         // A HYSYS icon is flipped vertically, so positive y points up.
         scale.ScaleY = _hysysicon ? -ratio : ratio;

         // The panel's origin is placed at its centre.
         translate.X = newwidth / 2;
         translate.Y = newheight / 2;
         // updiff and vpdiff are the margins that centre the scaled bounding box inside the
         // viewport.
         double updiff = ((scroller.ViewportWidth - (xmax - xmin) * ratio) / 2);
         double vpdiff = ((scroller.ViewportHeight - (ymax - ymin) * ratio) / 2);
         scroller.ScrollToHorizontalOffset(newwidth / 2 + xmin * ratio - updiff);
         // With Y flipped the top of the icon on screen is -ymax.
         scroller.ScrollToVerticalOffset(newheight / 2 + (_hysysicon ? -ymax : ymin) * ratio - vpdiff);
      }

      /// <summary>
      /// Reads the saved view before SaveZoom overwrites it, so a second call returns to the view
      /// the first call left. A saved scale that is not positive is not applied, although the
      /// current view is still saved.
      /// </summary>
      public void ZoomBack()
      {
         double scale = m_savedScale;
         double offsetx = m_savedOffsetX;
         double offsety = m_savedOffsetY;
         double width = m_savedWidth;
         double height = m_savedHeight;
         double x = m_savedX;
         double y = m_savedY;

         SaveZoom();

         if (scale > 0)
            ResetZoom(scale, offsetx, offsety, width, height, x, y);
      }

      private void SaveZoom()
      {
         ScrollViewer scroller = (ScrollViewer)Parent;

         m_savedOffsetX = scroller.HorizontalOffset;
         m_savedOffsetY = scroller.VerticalOffset;
         m_savedWidth = RootPanel.Width;
         m_savedHeight = RootPanel.Height;

         TransformGroup group = (TransformGroup)RootPanel.RenderTransform;
         ScaleTransform scale = (ScaleTransform)group.Children[0];
         m_savedScale = scale.ScaleX;
         TranslateTransform translate = (TranslateTransform)group.Children[1];
         m_savedX = translate.X;
         m_savedY = translate.Y;
      }

      /// <summary>
      /// Restores the transforms and the panel size before scrolling, so the offsets apply to the
      /// restored extent.
      /// </summary>
      private void ResetZoom(double scale, double offsetx, double offsety, double width, double height, double x, double y)
      {
         TransformGroup group = (TransformGroup)RootPanel.RenderTransform;
         ScaleTransform scaletransform = (ScaleTransform)group.Children[0];
         scaletransform.ScaleX = scale;
         scaletransform.ScaleY = _hysysicon ? -scale : scale;
         TranslateTransform translate = (TranslateTransform)group.Children[1];
         translate.X = x;
         translate.Y = y;
         RootPanel.Width = width;
         RootPanel.Height = height;

         ScrollViewer scroller = Parent as ScrollViewer;
         scroller.ScrollToHorizontalOffset(offsetx);
         scroller.ScrollToVerticalOffset(offsety);
      }

      /// <summary>
      /// Arms insertion mode; while _inInsert is set, the drag methods refuse to start.
      /// </summary>
      public void InsertElement(string element)
      {
         _inInsert = element;
         Cursor = Cursors.Cross;
      }

      public void InsertIcon(XmlNode iconnode)
      {
         _inInsert = "Icon";
         _insertIcon = iconnode;
         Cursor = Cursors.Cross;
      }


      /// <summary>
      /// Returns false while inserting, or when a group is dragged while a different element is
      /// selected. Clicking a member of a group that is not yet selected selects the whole group
      /// and starts its drag, but still returns false. Otherwise the element is selected and true
      /// is returned.
      /// </summary>
      public bool DragElement(Element element)
      {
         if (_inInsert != null)
            return false;

         bool isgroup = element is Group;
         if (isgroup && _current != null && _current != element)
            return false;

         if (element.Parent is Group && _current != element)
         {
            Group newcurrent = (Group)element.Parent;
            SetCurrent(newcurrent);
            newcurrent.ShowHandles(true);
            _inDrag = true;
            return false;
         }

         SetCurrent(element);
         _inDrag = true;
         return true;
      }

      /// <summary>
      /// Sets _current directly rather than through SetCurrent, so no Selected event fires and the
      /// previous element keeps its handles.
      /// </summary>
      public bool DragAnchor(Anchor anchor)
      {
         if (_inInsert != null)
            return false;

         _current = anchor;
         _inDrag = true;
         return true;
      }

      public bool DragLabelAt(LabelAt label)
      {
         if (_inInsert != null)
            return false;

         _current = label;
         _inDrag = true;
         return true;
      }

      public bool DragCursor(Cursor cursor)
      {
         if (_inInsert != null)
            return false;

         _current = cursor;
         _inDrag = true;
         return true;
      }

      /// <summary>
      /// SetCurrent has just made the element current. For an element on a label, history records
      /// the owning Text instead of the element.
      /// </summary>
      public void ResizeElement(Element element, string id)
      {
         SetCurrent(element);
         if (element.OnLabel)
         {
            Text textelem = (Text)_current.Parent;
            AddToHistory(HistoryCode.Move, HistorySubcode.Resize, textelem, null, false);
         }
         else
            AddToHistory(HistoryCode.Move, HistorySubcode.Resize, element, null, false);
         _inResize = true;
         element.StartResize(id);
         _handle = id;
      }

      /// <summary>
      /// Any index from the end of the anchor list onward tags null. With three anchors, the "---"
      /// entry is at index 3 and clears the tag.
      /// </summary>
      public void AnchorSelected(int index, bool reversedirection)
      {
         if (index >= _anchors.Count)
         {
            _toselectanchor.TagAnchor(_anchorselecthandle, null, reversedirection);
            return;
         }

         Anchor anchor = _anchors[index];
         _toselectanchor.TagAnchor(_anchorselecthandle, anchor, reversedirection);
      }

      /// <summary>
      /// Does nothing when there are no anchors. The popup is built once and reused, and its list
      /// is refilled on every call, ending with "---". The object and handle are stored for
      /// AnchorSelected.
      /// </summary>
      public void HandleQuery(TagObj obj, string id)
      {
         if (_anchors.Count == 0)
            return;

         if (_popup == null)
         {
            _popup = new Popup();
            _popup.MouseLeave += new MouseEventHandler(_popup_MouseLeave);
            _anchorselector = new AnchorSelector(this);
            _anchorselector.Background = Brushes.White;
            _anchorselector.BorderBrush = Brushes.Black;
            _anchorselector.BorderThickness = new Thickness(1);
            _popup.Child = _anchorselector;
            // The -30 offsets open the popup with the pointer already inside it, so MouseLeave
            // closes it once the pointer moves away.
            _popup.Placement = PlacementMode.Mouse;
            _popup.HorizontalOffset = -30.0;
            _popup.VerticalOffset = -30.0;
         }

         _anchorselector.AnchorList.Items.Clear();
         foreach (Anchor anchor in _anchors)
         {
            _anchorselector.AnchorList.Items.Add(anchor.Name);
         }
         _anchorselector.AnchorList.Items.Add("---");

         _toselectanchor = obj;
         _anchorselecthandle = id;
         _popup.IsOpen = true;
      }

      /// <summary>
      /// RemoveLabel and RestoreLabel reverse each other, taking the same LabelAt off IconPanel and
      /// putting it back.
      /// </summary>
      public void RemoveLabel()
      {
         IconPanel.Children.Remove(_label);
         _label = null;
      }

      public void RestoreLabel(LabelAt label)
      {
         IconPanel.Children.Add(label);
         _label = label;
      }

      void _popup_MouseLeave(object sender, MouseEventArgs e)
      {
         _popup.IsOpen = false;
      }

      /// <summary>
      /// Clearing the selection (null) also removes the port highlight. Only an Element-typed
      /// _current is deselected, which fires "Selected" with "-1".
      /// </summary>
      void SetCurrent(Element element)
      {
         if (element == null && _curport != null)
         {
            _curport.Highlight(false, false);
            _curport = null;
         }

         if (_current != null && _current is Element)
         {
            ((Element)_current).ShowHandles(false);
            ((Element)_current).SetSelected(false);
            FireEvent("Selected", "-1");
         }
         _current = element;
         if (element != null)
         {
            element.SetSelected(true);
            element.ShowHandles(true);
            // An element on a label reports the ID of its parent Text.
            if (element.OnLabel)
               element = (Element)element.Parent;
            FireEvent("Selected", ElementID(element));
         }
      }

      /// <summary>
      /// A group member is numbered by its group. Any other element gets its index in _elements as
      /// text, or "-1" if it is not in the list.
      /// </summary>
      private string ElementID(Element element)
      {
         if (element.Parent is Group)
         {
            Group g = (Group)element.Parent;
            return g.ElementID(element);
         }
         else
            return _elements.IndexOf(element).ToString();
      }
   }
}

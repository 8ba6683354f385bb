using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace IconCtrl
{
    public partial class IconCtrl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Builds a concrete gradient from a derived gradient node. The base node's first child
        /// carries the gradient XAML as escaped text, so that text is parsed into its own document,
        /// edited, and written back. Attributes colorN and offsetN on the derived node are matched
        /// by position to the Nth GradientStop, counting from 1. A value starting with '@' names a
        /// parameter and becomes an XPath binding; any other value is copied as it is.
        /// </summary>
        private System.Xml.XmlNode ConvertDerivedGradientContent(System.Xml.XmlNode node, System.Xml.XmlNode basenode)
        {
            string name = node.Name;
            // The base content is imported into the gradients document so that edits go to a copy
            // and the shared base definition stays unchanged.
            System.Xml.XmlNode gradientNode = this._gradientsnode.OwnerDocument.ImportNode(basenode.FirstChild, true);
            string innerXml = gradientNode.InnerText;
            bool flag = false;
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(innerXml);
            System.Xml.XmlNodeList xmlNodeList = xmlDocument.DocumentElement.SelectNodes("//GradientStop");
            // Stop numbering starts at 1 to match the attribute names color1/offset1, and so on.
            int num = 1;
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                // Each stop needs a matching colorN and offsetN attribute, and the value must not
                // be empty, because its first character is read.
                string value = node.Attributes["color" + num.ToString()].Value;
                System.Xml.XmlAttribute colorAttribute = xmlNode.Attributes["Color"];
                if (value[0] == '@')
                {
                    colorAttribute.Value = "{Binding XPath=" + value.Substring(1) + "}";
                    // A binding to an animated parameter means the whole gradient must be
                    // registered as an animated brush after the loop.
                    if (this.AnimatedBrush(value.Substring(1)) != null)
                    {
                        flag = true;
                    }
                }
                else
                {
                    colorAttribute.Value = value;
                }
                string value2 = node.Attributes["offset" + num.ToString()].Value;
                System.Xml.XmlAttribute offsetAttribute = xmlNode.Attributes["Offset"];
                if (value2[0] == '@')
                {
                    offsetAttribute.Value = "{Binding XPath=" + value2.Substring(1) + "}";
                    if (this.AnimatedParameter(value2.Substring(1)) != null)
                    {
                        flag = true;
                    }
                }
                else
                {
                    offsetAttribute.Value = value2;
                }
                num++;
            }
            // Writes the edited stops back as text, keeping the same escaped form the base node
            // used.
            gradientNode.InnerText = xmlDocument.InnerXml;
            // Any animated brush already registered under this name is dropped first, so a
            // gradient that no longer binds an animation does not keep a stale entry and a
            // re-created one is not listed twice.
            if (this.AnimatedBrush(name) != null)
            {
                AnimatedBrush item = this.AnimatedBrush(name);
                this._animatedbrushes.Remove(item);
            }
            if (flag)
            {
                this.CreateGradientBrush(name, xmlDocument.DocumentElement);
            }
            return gradientNode;
        }
        public void AddLocalColor(string color)
        {
            // Whether the color already exists is checked only through its Stroke entry. Fill and
            // Stroke are always added as a pair, so one of them is enough to tell.
            System.Xml.XmlNode xmlNode = this._attributelist.SelectSingleNode("Stroke[text()='" + color + "']");
            if (xmlNode != null)
            {
                return;
            }
            System.Xml.XmlElement xmlElement = this._wholelist.CreateElement("Fill");
            // The "local" mark lets RemoveLocalColors drop these entries without touching the
            // parameter colors, which have no such mark.
            this.AddAttribute(xmlElement, "local", "true");
            xmlElement.InnerText = color;
            this._attributelist.AppendChild(xmlElement);
            System.Xml.XmlElement xmlElement2 = this._wholelist.CreateElement("Stroke");
            this.AddAttribute(xmlElement2, "local", "true");
            xmlElement2.InnerText = color;
            this._attributelist.AppendChild(xmlElement2);
        }
        private void RemoveLocalColors()
        {
            int count = this._attributelist.ChildNodes.Count;
            // Walks backwards because removing a child shifts the indexes of the ones after it.
            for (int num = count - 1; num >= 0; num--)
            {
                System.Xml.XmlNode xmlNode = this._attributelist.ChildNodes[num];
                if ((xmlNode.Name == "Stroke" || xmlNode.Name == "Fill") && xmlNode.Attributes["local"] != null)
                {
                    this._attributelist.RemoveChild(xmlNode);
                }
            }
        }
        private void AddColorToAttributeList(string color)
        {
            if (this._wholelist == null)
            {
                return;
            }
            // With no list document there is nothing to add to. Otherwise the color is offered
            // both as a fill and as a stroke, prefixed with '@' so it reads as a parameter
            // reference, the same form ConvertDerivedGradientContent binds.
            System.Xml.XmlElement xmlElement = this._wholelist.CreateElement("Fill");
            xmlElement.InnerText = "@" + color;
            this._attributelist.AppendChild(xmlElement);
            System.Xml.XmlElement xmlElement2 = this._wholelist.CreateElement("Stroke");
            xmlElement2.InnerText = "@" + color;
            this._attributelist.AppendChild(xmlElement2);
        }
        private void RemoveColorFromAttributeList(string color)
        {
            int count = this._attributelist.ChildNodes.Count;
            for (int num = count - 1; num >= 0; num--)
            {
                System.Xml.XmlNode xmlNode = this._attributelist.ChildNodes[num];
                // Matches on text only, so both the Fill and the Stroke entry for this parameter
                // are removed.
                if (xmlNode.InnerText == "@" + color)
                {
                    this._attributelist.RemoveChild(xmlNode);
                }
            }
        }
        private void RemoveGradientFromAttributeList(string gradient)
        {
            int count = this._attributelist.ChildNodes.Count;
            for (int num = count - 1; num >= 0; num--)
            {
                System.Xml.XmlNode xmlNode = this._attributelist.ChildNodes[num];
                // Gradients are listed only as Fill entries, each added once, so the loop stops at
                // the first match.
                if (xmlNode.Name == "Fill" && xmlNode.InnerText == gradient)
                {
                    this._attributelist.RemoveChild(xmlNode);
                    break;
                }
            }
        }
        /// <summary>
        /// Ports are hidden before the port list is emptied, so the hidden state is applied to the
        /// ports still being shown.
        /// </summary>
        public void Clear()
        {
            this.TogglePorts(false);
            this._ports.Clear();
            this._elements.Clear();
            foreach (Layer current in this._layers)
            {
                current.Children.Clear();
            }
            this.CleanElementList();
            this._portlist.RemoveAll();
            this._portlocator.Reset();
        }
        public void LoadGlobalProperties(System.Xml.XmlNode root)
        {
            if (root == null)
            {
                return;
            }
            // A property already present in the attribute document is skipped, so loading the same
            // root twice adds no duplicates and does not overwrite local edits.
            foreach (System.Xml.XmlNode xmlNode in root.ChildNodes)
            {
                if (this._attrib.DocumentElement.SelectSingleNode(xmlNode.Name) == null)
                {
                    System.Xml.XmlNode xmlNode2 = this._attrib.ImportNode(xmlNode, true);
                    this._attrib.DocumentElement.AppendChild(xmlNode2);
                    this._parametereditor.Add(xmlNode2);
                    // Every imported property must carry a "type" attribute. That type decides
                    // which picker list the name joins: colors go to Fill/Stroke, visibility to
                    // Visibility, scalars and double animations to Parameter, and dash animations
                    // to DashMotion.
                    string value = xmlNode2.Attributes["type"].Value;
                    if (value == "COLOR" || value == "ColorAnimation")
                    {
                        this.AddColorToAttributeList(xmlNode2.Name);
                    }
                    if (value == "Visibility")
                    {
                        this.AddItemToList(value, xmlNode2.Name);
                    }
                    if (value == "string" || value == "int" || value == "double" || value == "DoubleAnimation")
                    {
                        this.AddItemToList("Parameter", xmlNode2.Name);
                    }
                    if (value == "DashAnimation")
                    {
                        this.AddItemToList("DashMotion", xmlNode2.Name);
                    }
                }
            }
        }
        public void SaveGlobalProperties(System.Xml.XmlNode root)
        {
            if (root != null)
            {
                root.RemoveAll();
                foreach (System.Xml.XmlNode xmlNode in this._attrib.DocumentElement.ChildNodes)
                {
                    if (xmlNode.Attributes["type"] != null)
                    {
                        // A property is saved as global when it has no "global" attribute or when
                        // that attribute is exactly "True". Entries marked "False", and an icon's
                        // overrides, belong to the icon context instead, see SaveContext.
                        if ((xmlNode.Attributes["global"] == null || !(xmlNode.Attributes["global"].Value != "True")) && xmlNode.Attributes["override"] == null)
                        {
                            root.AppendChild(root.OwnerDocument.ImportNode(xmlNode, true));
                        }
                    }
                }
            }
            // Local gradients are reset even when root is null, so this call always ends the
            // icon's local gradient state.
            this.ResetGradients();
        }
        public void LoadPortTypes(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            if (root == null)
            {
                return;
            }
            this._porttypelist.RemoveAll();
            // The lookup is rebuilt on each load. Dictionary.Add throws if two models share a
            // name.
            this._porttypenames = new System.Collections.Generic.Dictionary<string, string>();
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Model", nsmgr);
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                string value = xmlNode.Attributes["name"].Value;
                string value2 = xmlNode.Attributes["displayName"].Value;
                this._porttypenames.Add(value, value2);
                System.Xml.XmlElement nameElement = this._wholelist.CreateElement("Name");
                nameElement.InnerText = value;
                System.Xml.XmlAttribute xmlAttribute = this._wholelist.CreateAttribute("dispName");
                xmlAttribute.Value = value2;
                nameElement.Attributes.Append(xmlAttribute);
                this._porttypelist.AppendChild(nameElement);
            }
        }
        public string PortTypeDisplayName(string name)
        {
            // Unknown or null names give an empty string instead of throwing.
            if (name != null && this._porttypenames.ContainsKey(name))
            {
                return this._porttypenames[name];
            }
            return "";
        }
        /// <summary>
        /// Writes the whole icon back into node. Each Save* helper first removes its own existing
        /// child elements and then writes them again, so saving twice does not duplicate them. The
        /// bounds are written first from the drawn extent.
        /// </summary>
        public void SaveIcon(System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nsmgr)
        {
            double num;
            double num2;
            double num3;
            double num4;
            // The out order here is minx, miny, maxx, maxy held in num, num3, num2, num4. GenSvg
            // passes the same outs in a different order of locals, so the names differ between the
            // two methods.
            this.GetField(out num, out num3, out num2, out num4);
            System.Xml.XmlNode xmlNode = node.SelectSingleNode("y:Range", nsmgr);
            if (xmlNode == null)
            {
                xmlNode = node.OwnerDocument.CreateElement("Range", nsmgr.LookupNamespace("y"));
                node.AppendChild(xmlNode);
            }
            // Invariant culture keeps '.' as the decimal separator, so the file reads back the
            // same in any locale, matching the invariant parse in LoadLayers.
            this.SetAttribute(xmlNode, "MinX", num.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            this.SetAttribute(xmlNode, "MaxX", num2.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            // In KBase mode Y is stored flipped, so the range is negated and swapped. For example,
            // miny -20 and maxy 50 are saved as MinY -50 and MaxY 20.
            if (this.KBase)
            {
                this.SetAttribute(xmlNode, "MinY", (-num4).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                this.SetAttribute(xmlNode, "MaxY", (-num3).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            }
            else
            {
                this.SetAttribute(xmlNode, "MinY", num3.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                this.SetAttribute(xmlNode, "MaxY", num4.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            }
            // A Gradients element is written only when local gradients exist. SaveGradients replaces
            // an existing one.
            if (this._localgradients != null && this._localgradients.Count > 0)
            {
                this.SaveGradients(node, nsmgr);
            }
            this.SaveContext(node, nsmgr);
            this.SavePorts(node, nsmgr);
            this.SaveAnchors(node, nsmgr);
            this.SaveCommands(node, nsmgr);
            this.SaveRepeaters(node, nsmgr);
            this.SaveClipElements(node, nsmgr);
            this.SaveAnimation(node, nsmgr);
            this.SavePlot(node, nsmgr);
            if (this._label != null)
            {
                this._label.Save(node, nsmgr);
            }
            // All layer elements are removed and rebuilt, because the number and type of layers
            // may have changed since loading.
            System.Xml.XmlNodeList xmlNodeList = node.SelectNodes("y:Xaml | y:XamlText", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                node.RemoveChild(childNode);
            }
            foreach (Layer current in this._layers)
            {
                string name = "Xaml";
                // Layer type 3 is text, saved as XamlText. Types 1 and 2 carry "relative", and
                // type 2 also carries "repeat". LoadLayers reads these attributes back into the
                // same types.
                if (current.Type == 3)
                {
                    name = "XamlText";
                }
                System.Xml.XmlNode xmlNode2 = node.OwnerDocument.CreateElement(name, nsmgr.LookupNamespace("y"));
                if (current.Type == 1 || current.Type == 2)
                {
                    this.SetAttribute(xmlNode2, "relative", current.Relative.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                }
                if (current.Type == 2)
                {
                    this.SetAttribute(xmlNode2, "repeat", current.Repeat.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                }
                if (current.growthmoniker != null)
                {
                    this.SetAttribute(xmlNode2, "growthmoniker", current.growthmoniker);
                }
                if (current.labelinfo != null)
                {
                    this.SetAttribute(xmlNode2, "labelinfo", current.labelinfo);
                }
                if (!string.IsNullOrEmpty(current.visibility))
                {
                    this.SetAttribute(xmlNode2, "Visibility", current.visibility);
                }
                node.AppendChild(xmlNode2);
                string text = "";
                foreach (Element current2 in current.Elements)
                {
                    text += current2.GenXaml(false, false, 0.0, 0.0, false);
                }
                // Element XAML goes into CDATA so its markup is kept as text. LoadLayers and
                // GetXamlCode read it back through FirstChild.
                System.Xml.XmlCDataSection newChild = node.OwnerDocument.CreateCDataSection(text);
                xmlNode2.AppendChild(newChild);
            }
            // The fields are computed from the y:Xaml just written, so they describe the shapes
            // as saved.
            this.SaveFields(node, nsmgr);
        }
        public string GenCurrentXaml()
        {
            string text = "";
            foreach (Layer current in this._layers)
            {
                foreach (Element current2 in current.Elements)
                {
                    // The flags differ from SaveIcon: the first GenXaml argument is true here and
                    // false when saving.
                    text += current2.GenXaml(true, false, 0.0, 0.0, false);
                }
            }
            return text;
        }
        public string GenSvg(bool metadataonly = false)
        {
            string text = "";
            text += "<metadata>";
            double num;
            double num2;
            double num3;
            double num4;
            this.GetField(out num, out num2, out num3, out num4);
            // Coordinates are divided by 100 for SVG. For example, a minx of -250 gives
            // <left>-2.5</left>.
            text = text + "<left>" + (num / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "</left>";
            text = text + "<top>" + (num2 / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "</top>";
            text = text + "<right>" + (num3 / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "</right>";
            text = text + "<bottom>" + (num4 / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "</bottom>";
            // A "def" attribute on the icon node marks it as an automatic stream icon.
            if (this._iconnode.Attributes["def"] != null)
            {
                text += "<autostream>true</autostream>";
            }
            bool flag = false;
            foreach (System.Xml.XmlNode xmlNode in this._attrib.DocumentElement.ChildNodes)
            {
                // Only context properties, marked global="False", go into the metadata, in the
                // same way as SaveContext. The <context> wrapper is opened at the first match and
                // is left out entirely when there is none.
                if (xmlNode.Attributes["type"] != null && xmlNode.Attributes["global"] != null && xmlNode.Attributes["global"].Value == "False")
                {
                    if (!flag)
                    {
                        flag = true;
                        text += "<context>";
                    }
                    text += "<item ";
                    string text2 = text;
                    text = string.Concat(new string[]
                    {
                        text2,
                        "name=\"",
                        xmlNode.Name,
                        "\" "
                    });
                    string text3 = text;
                    text = string.Concat(new string[]
                    {
                        text3,
                        "type=\"",
                        xmlNode.Attributes["type"].Value,
                        "\" "
                    });
                    if (xmlNode.Attributes["max"] != null)
                    {
                        string text4 = text;
                        text = string.Concat(new string[]
                        {
                            text4,
                            "max=\"",
                            System.Security.SecurityElement.Escape(xmlNode.Attributes["max"].Value),
                            "\" "
                        });
                    }
                    if (xmlNode.Attributes["min"] != null)
                    {
                        string text5 = text;
                        text = string.Concat(new string[]
                        {
                            text5,
                            "min=\"",
                            System.Security.SecurityElement.Escape(xmlNode.Attributes["min"].Value),
                            "\" "
                        });
                    }
                    text += ">";
                    // The value and the limits are escaped, so special XML characters stay text.
                    text += System.Security.SecurityElement.Escape(xmlNode.InnerText);
                    text += "</item>";
                }
            }
            if (flag)
            {
                text += "</context>";
            }
            foreach (Port current in this._ports)
            {
                text += current.GenSvg();
            }
            foreach (Anchor current2 in this._anchors)
            {
                text += current2.GenSvg();
            }
            text += "</metadata>";
            // Metadata-only output stops before the drawing elements are added.
            if (metadataonly)
            {
                return text;
            }
            foreach (Layer current3 in this._layers)
            {
                foreach (Element current4 in current3.Elements)
                {
                    text += current4.GenSvg();
                }
            }
            return text;
        }
        public void SaveSmartIcon(string filename)
        {
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            // The exported control is bound through an XmlDataProvider that holds a copy of the
            // current attributes under /root, kept out of the presentation namespace so that the
            // XPath matches. The Calc, MCalc and EnumCalc resources come from the "local"
            // namespace, which this assembly maps to IconCtrl (Properties/AssemblyInfo.cs).
            string text = "<UserControl xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:local=\"http://localhost/pfs\">";
            text += "<UserControl.Resources>";
            text += "<XmlDataProvider x:Key=\"Data\" XPath=\"/root\">";
            text += "<x:XData>";
            text += "<root xmlns=\"\">";
            text += this.AttribNode.InnerXml;
            text += "</root>";
            text += "</x:XData>";
            text += "</XmlDataProvider>";
            text += "<local:Calc x:Key=\"Calc\" />";
            text += "<local:MCalc x:Key=\"MCalc\" />";
            text += "<local:EnumCalc x:Key=\"EnumCalc\" />";
            text += "</UserControl.Resources>";
            text += "<Canvas DataContext=\"{Binding Source={StaticResource Data}}\">";
            foreach (Layer current in this._layers)
            {
                foreach (Element current2 in current.Elements)
                {
                    // The XAML is generated with the second flag set and then run through
                    // ParseCode, the same way loaded layer code is handled.
                    string text2 = current2.GenXaml(false, true, 0.0, 0.0, false);
                    text += this.ParseCode(text2, this._nsmgr);
                }
            }
            text += "</Canvas>";
            text += "</UserControl>";
            // Loading the text into a document checks that it is well formed before anything is
            // written. Malformed text throws, and then no file is created.
            xmlDocument.LoadXml(text);
            xmlDocument.Save(filename);
        }
        private void SaveGradients(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNode oldNode = root.SelectSingleNode("y:Gradients", nsmgr);
            if (oldNode != null)
            {
                root.RemoveChild(oldNode);
            }
            System.Xml.XmlNode xmlNode = root.OwnerDocument.CreateElement("Gradients", nsmgr.LookupNamespace("y"));
            root.AppendChild(xmlNode);
            foreach (System.Xml.XmlNode xmlNode2 in this._localgradients)
            {
                System.Xml.XmlNode xmlNode3 = root.OwnerDocument.ImportNode(xmlNode2, true);
                // The "new" mark is used only while editing and is not saved.
                xmlNode3.Attributes.RemoveNamedItem("new");
                xmlNode.AppendChild(xmlNode3);
            }
        }
        private void SaveContext(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            int num = 0;
            foreach (System.Xml.XmlNode xmlNode in this._attrib.DocumentElement.ChildNodes)
            {
                // The first pass only counts, so an icon with no context entries loses any
                // existing Context element and does not get an empty one.
                if (xmlNode.Attributes["type"] != null && (xmlNode.Attributes["override"] != null || xmlNode.Attributes["global"] != null && xmlNode.Attributes["global"].Value == "False"))
                {
                    num++;
                }
            }
            System.Xml.XmlNode xmlNode2 = root.SelectSingleNode("y:Context", nsmgr);
            if (num == 0)
            {
                if (xmlNode2 != null)
                {
                    root.RemoveChild(xmlNode2);
                }
                return;
            }
            if (xmlNode2 == null)
            {
                xmlNode2 = root.OwnerDocument.CreateElement("Context", nsmgr.LookupNamespace("y"));
                root.AppendChild(xmlNode2);
            }
            else
            {
                xmlNode2.RemoveAll();
            }
            foreach (System.Xml.XmlNode xmlNode3 in this._attrib.DocumentElement.ChildNodes)
            {
                if (xmlNode3.Attributes["type"] != null && (xmlNode3.Attributes["override"] != null || xmlNode3.Attributes["global"] != null && xmlNode3.Attributes["global"].Value == "False"))
                {
                    System.Xml.XmlNode xmlNode4 = root.OwnerDocument.ImportNode(xmlNode3, true);
                    // An icon's override of a global parameter is saved with it as a local entry.
                    // "override" is used only while editing and is left out of the saved context.
                    if (xmlNode4.Attributes["override"] != null)
                    {
                        xmlNode4.Attributes.RemoveNamedItem("override");
                        xmlNode4.Attributes["global"].Value = "False";
                    }
                    xmlNode2.AppendChild(xmlNode4);
                }
            }
        }
        private void SaveFields(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            // Field bounds are recomputed from root, so this relies on the Range and the y:Xaml
            // layers written before it in SaveIcon.
            IconField iconField = new IconField(this.KBase, root, nsmgr);
            iconField.Load();
            iconField.CalcFields();
            iconField.SaveFields(root.OwnerDocument, nsmgr.LookupNamespace("y"));
        }
        private void SavePorts(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            // KBase icons keep their ports under a Ports element, which is created if missing.
            // Other icons keep them directly under root.
            if (this.KBase)
            {
                System.Xml.XmlNode xmlNode = root.SelectSingleNode("y:Ports", nsmgr);
                if (xmlNode == null)
                {
                    xmlNode = root.OwnerDocument.CreateElement("Ports", nsmgr.LookupNamespace("y"));
                    root.AppendChild(xmlNode);
                }
                root = xmlNode;
            }
            foreach (Port current in this._ports)
            {
                current.Save(root, nsmgr);
            }
            // Each Port.Save is expected to mark the XML it writes with "updated". Port elements
            // left unmarked belong to ports that were deleted, so they are removed, and the mark
            // is cleared on the rest. The loop goes backwards so removals do not shift the
            // remaining indexes.
            int count = root.ChildNodes.Count;
            for (int i = count - 1; i >= 0; i--)
            {
                System.Xml.XmlNode xmlNode2 = root.ChildNodes[i];
                if (xmlNode2.LocalName == "Port")
                {
                    if (xmlNode2.Attributes["updated"] == null)
                    {
                        root.RemoveChild(xmlNode2);
                    }
                    else
                    {
                        xmlNode2.Attributes.RemoveNamedItem("updated");
                    }
                }
            }
        }
        private void SaveAnchors(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Anchor", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                root.RemoveChild(childNode);
            }
            foreach (Anchor current in this._anchors)
            {
                current.Save(root, nsmgr);
            }
        }
        private void SaveCommands(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Command|y:Menu", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                root.RemoveChild(childNode);
            }
            foreach (Command current in this._commands)
            {
                current.Save(root, nsmgr);
            }
        }
        private void SaveRepeaters(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Repeater", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                root.RemoveChild(childNode);
            }
            foreach (Layer current in this._layers)
            {
                foreach (Element current2 in current.Elements)
                {
                    // Only groups carry repeater data.
                    if (current2 is Group)
                    {
                        Group @group = (Group)current2;
                        @group.SaveRepeater(root, nsmgr);
                    }
                }
            }
        }
        private void LoadRepeaters(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Repeater", nsmgr);
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                string value = xmlNode.Attributes["index"].Value;
                // The "index" attribute is resolved through FindElement, so layers must be loaded
                // first. A non-Group element here makes the cast throw, while a missing element is
                // skipped.
                Group @group = (Group)this.FindElement(value, 0);
                if (@group != null)
                {
                    @group.LoadRepeater(xmlNode);
                }
            }
        }
        /// <summary>
        /// The elements and, after each group, its members at any depth, whose settings are saved
        /// under their "i.j" index.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Element> AllElements(System.Collections.Generic.IEnumerable<Element> elements)
        {
            foreach (Element element in elements)
            {
                yield return element;
                if (element is Group)
                {
                    foreach (Element member in this.AllElements(((Group)element).Members))
                    {
                        yield return member;
                    }
                }
            }
        }
        private void SaveClipElements(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Clip", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                root.RemoveChild(childNode);
            }
            foreach (Layer current in this._layers)
            {
                foreach (Element current2 in this.AllElements(current.Elements))
                {
                    current2.SaveClip(root, nsmgr);
                }
            }
        }
        private void LoadClipElements(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Clip", nsmgr);
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                // Every Clip element needs both "index" and "elements" attributes.
                string value = xmlNode.Attributes["index"].Value;
                string value2 = xmlNode.Attributes["elements"].Value;
                Element element = this.FindElement(value, 0);
                element.LoadClip(value2);
            }
        }
        private void SaveAnimation(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Animation", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                root.RemoveChild(childNode);
            }
            foreach (Layer current in this._layers)
            {
                foreach (Element current2 in this.AllElements(current.Elements))
                {
                    current2.SaveAnimation(root, nsmgr);
                }
            }
        }
        private void LoadAnimation(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Animation", nsmgr);
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                string value = xmlNode.Attributes["index"].Value;
                Element element = this.FindElement(value, 0);
                element.LoadAnimation(xmlNode);
            }
        }
        private void SavePlot(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Plot", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                root.RemoveChild(childNode);
            }
            foreach (Layer current in this._layers)
            {
                foreach (Element current2 in this.AllElements(current.Elements))
                {
                    // Only polylines carry plot data, and on load a non-polyline index is ignored.
                    if (current2 is Polyline)
                    {
                        Polyline polyline = (Polyline)current2;
                        polyline.SavePlot(root, nsmgr);
                    }
                }
            }
        }
        private void LoadPlot(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Plot", nsmgr);
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                string value = xmlNode.Attributes["index"].Value;
                Element element = this.FindElement(value, 0);
                if (element is Polyline)
                {
                    Polyline polyline = (Polyline)element;
                    polyline.LoadPlot(xmlNode);
                }
            }
        }
        /// <summary>
        /// Overwrites the attribute if present and creates it otherwise, so repeated saves do not
        /// duplicate attributes.
        /// </summary>
        private void SetAttribute(System.Xml.XmlNode node, string attribname, string value)
        {
            System.Xml.XmlAttribute xmlAttribute = node.Attributes[attribname];
            if (xmlAttribute == null)
            {
                xmlAttribute = node.OwnerDocument.CreateAttribute(attribname);
                node.Attributes.Append(xmlAttribute);
            }
            xmlAttribute.Value = value;
        }
        public System.Windows.Rect GetSize()
        {
            double num;
            double num2;
            double num3;
            double num4;
            this.GetField(out num, out num3, out num2, out num4);
            return new System.Windows.Rect(num, num3, num2 - num, num4 - num3);
        }
        private void GetField(out double minx, out double miny, out double maxx, out double maxy)
        {
            // The bounds start at extreme values so that the first layer extent replaces them.
            // With no layers or elements they stay inverted, with min greater than max.
            minx = 1E+10;
            miny = 1E+10;
            maxx = -1E+10;
            maxy = -1E+10;
            foreach (Layer current in this._layers)
            {
                current.GetField(ref minx, ref miny, ref maxx, ref maxy);
            }
        }
        public string GetXamlCode(System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = node.SelectNodes("y:Xaml", nsmgr);
            string text = "";
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                // Only the first Xaml layer is used. XamlText layers are not selected.
                text += this.ParseCode(xmlNode.FirstChild.InnerText, nsmgr);
                break;
            }
            return text;
        }
        public void Load(System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nsmgr, bool hysysicon, System.Collections.Generic.List<string> inportnames, System.Collections.Generic.List<string> outportnames, System.Collections.Generic.List<string> biportnames, System.Collections.Generic.Dictionary<string, string> porttypes)
        {
            // Unsaved edits, shown by a non-empty undo or redo history, are offered for saving
            // into the previous icon node before that node is replaced.
            if (this._iconnode != null && (this.m_history.Count > 0 || this.m_redoList.Count > 0))
            {
                MessageBoxResult messageBoxResult = MessageBox.Show("Save the icon?", "Icon Save", MessageBoxButton.YesNo);
                if (messageBoxResult == MessageBoxResult.Yes)
                {
                    this.SaveIcon(this._iconnode, this._nsmgr);
                }
            }
            // KBase is only ever set here, never cleared, so once a Model node has been loaded the
            // later icons keep that mode.
            if (node.Name == "Model")
            {
                this.KBase = true;
            }
            this._iconnode = node;
            this._hysysicon = hysysicon;
            this._groupcount = 0;
            this._porttypes = porttypes;
            this.ClearHistory(this.m_history);
            this.ClearHistory(this.m_redoList);
            // After the control has loaded, the view is reset: the zoom goes back to 1, the origin
            // moves to the viewport center, and Y is flipped for HYSYS icons. The parent must be a
            // ScrollViewer, and the render transform must be a group holding a scale followed by a
            // translate.
            if (this._bLoaded)
            {
                TransformGroup transformGroup = (TransformGroup)this.RootPanel.RenderTransform;
                ScrollViewer scrollViewer = (ScrollViewer)this.Parent;
                this.RootPanel.Width = scrollViewer.ViewportWidth;
                this.RootPanel.Height = scrollViewer.ViewportHeight;
                ScaleTransform scaleTransform = (ScaleTransform)transformGroup.Children[0];
                scaleTransform.ScaleX = 1.0;
                scaleTransform.ScaleY = (this._hysysicon ? -1.0 : 1.0);
                TranslateTransform translateTransform = (TranslateTransform)transformGroup.Children[1];
                translateTransform.X = scrollViewer.ViewportWidth / 2.0;
                translateTransform.Y = scrollViewer.ViewportHeight / 2.0;
            }
            if (!this.KBase)
            {
                this.FireEvent("TogglePort", "off");
            }
            this._ports.Clear();
            this._label = null;
            this._current = null;
            this._curport = null;
            if (this._grouping != null)
            {
                this._grouping.Clear();
            }
            this._animatedbrushes.Clear();
            this.ResetGradients();
            // The attribute and gradient documents are created once and reused. Local entries are
            // cleared from them (ResetGradients, RemoveLocalColors) instead of being recreated.
            if (this._attrib == null)
            {
                this._attrib = new System.Xml.XmlDocument();
                string xml = global::IconCtrl.Properties.Resources.Attributes;
                this._attrib.LoadXml(xml);
            }
            this.LoadDefaultGradients();
            this.RemoveLocalColors();
            this.ClearAnchors();
            this.LoadContext(node, nsmgr, 0);
            // When references resolve to another node, that node becomes the source for everything
            // loaded after this point, and its context is loaded at level 1 on top of the icon's
            // own context at level 0.
            System.Xml.XmlNode xmlNode = this.LoadReferences(node, nsmgr);
            if (xmlNode != null)
            {
                node = xmlNode;
                this.LoadContext(node, nsmgr, 1);
            }
            this.LoadGradients(node, nsmgr);
            // Layers must be loaded before repeaters, clips, animations and plots, because those
            // look up elements by index.
            this.LoadLayers(node, nsmgr, true);
            this.LoadPorts(node, nsmgr);
            if (!this.ABE)
            {
                this.LoadPortNames(inportnames, outportnames, biportnames);
            }
            this.LoadAnchors(node, nsmgr, 0.0, 0.0, 0);
            this.LoadCommands(node, nsmgr);
            this.LoadRepeaters(node, nsmgr);
            this.LoadClipElements(node, nsmgr);
            this.LoadAnimation(node, nsmgr);
            this.LoadPlot(node, nsmgr);
            this.LoadNames();
            this.LoadLabelPosition(node, nsmgr);
            this.TogglePorts(this.KBase);
            this.SetupGrid();
            if (this._portlocator != null)
            {
                this._portlocator.Reset();
            }
        }
        private void UpdateIconReference(System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nsmgr)
        {
            this.ClearAnchors();
            this.LoadContext(node, nsmgr, 2);
            this.LoadLayers(node, nsmgr, true);
            this.LoadPorts(node, nsmgr);
            this.LoadAnchors(node, nsmgr, 0.0, 0.0, 0);
            this.LoadCommands(node, nsmgr);
            this.LoadRepeaters(node, nsmgr);
            this.LoadClipElements(node, nsmgr);
        }
        public void LoadIcon(System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nsmgr, System.Xml.XmlNode context)
        {
            this._nsmgr = nsmgr;
            this._attrib = new System.Xml.XmlDocument();
            string xml = global::IconCtrl.Properties.Resources.Attributes;
            this._attrib.LoadXml(xml);
            // The icon's bound parameters read the new document, also when the control has
            // already loaded; the built-in gradients are loaded here when none are set, as in Load.
            this.IconPanel.DataContext = this._attrib.DocumentElement;
            this.LoadDefaultGradients();
            // The icon counts as a HYSYS icon when any port has a "moniker" attribute. Such icons
            // are drawn with Y flipped; the Y scale is written as SetPosition writes it.
            this._hysysicon = (node.SelectSingleNode("y:Port/attribute::moniker", nsmgr) != null);
            TransformGroup transformGroup = (TransformGroup)this.RootPanel.RenderTransform;
            ScaleTransform scaleTransform = (ScaleTransform)transformGroup.Children[0];
            scaleTransform.ScaleY = (this._hysysicon ? -this._scale : this._scale);
            if (context == null)
            {
                context = node.SelectSingleNode("y:Context", nsmgr);
            }
            if (context != null)
            {
                this.AddContext(context);
            }
            System.Xml.XmlNode xmlNode = this.LoadReferences(node, nsmgr);
            if (xmlNode != null)
            {
                node = xmlNode;
                this.LoadContext(node, nsmgr, 1);
            }
            this.LoadGradients(node, nsmgr);
            // Loaded outside design mode, so elements in earlier layers stay enabled.
            this.LoadLayers(node, nsmgr, false);
            this.LoadPorts(node, nsmgr);
            this.ClearAnchors();
            this.LoadAnchors(node, nsmgr, 0.0, 0.0, 0);
            this.LoadCommands(node, nsmgr);
            this.LoadRepeaters(node, nsmgr);
            this.LoadClipElements(node, nsmgr);
            this.LoadAnimation(node, nsmgr);
            this.LoadPlot(node, nsmgr);
            this.LoadLabelPosition(node, nsmgr);
        }
        private void LoadLayers(System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nsmgr, bool designmode)
        {
            int count = this.IconPanel.Children.Count;
            // Only the Layer children are kept. All other overlays on the panel are removed.
            for (int i = count - 1; i >= 0; i--)
            {
                UIElement uIElement = this.IconPanel.Children[i];
                if (!(uIElement is Layer))
                {
                    this.IconPanel.Children.Remove(uIElement);
                }
            }
            // Every layer is removed and a new layer 0 is made, so nothing of the previous icon
            // (elements, type, offset, visibility) is kept.
            for (int j = this._layers.Count - 1; j >= 0; j--)
            {
                this.IconPanel.Children.Remove(this._layers[j]);
                this._layers.RemoveAt(j);
            }
            this._curLayer = new Layer(this.IconPanel);
            this._layers.Add(this._curLayer);
            System.Xml.XmlNodeList xmlNodeList = node.SelectNodes("y:Xaml | y:XamlText", nsmgr);
            count = 0;
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                // The first XML layer fills layer 0 and each later one creates a new layer. In
                // design mode, elements already present are disabled first, so only the newest
                // layer stays editable.
                if (count >= this._layers.Count)
                {
                    if (designmode)
                    {
                        foreach (Element current in this._elements)
                        {
                            current.Enable(false);
                        }
                    }
                    Layer layer = new Layer(this.IconPanel);
                    this._layers.Add(layer);
                    this._curLayer = layer;
                }
                if (xmlNode.LocalName == "XamlText")
                {
                    this._curLayer.Type = 3;
                }
                else
                {
                    // "repeat" takes priority and also needs "relative". Only "relative" gives
                    // type 1, and neither gives type 0. XamlText always becomes type 3.
                    if (xmlNode.Attributes["repeat"] != null)
                    {
                        this._curLayer.Type = 2;
                        this._curLayer.Relative = double.Parse(xmlNode.Attributes["relative"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                        this._curLayer.Repeat = double.Parse(xmlNode.Attributes["repeat"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    }
                    else
                    {
                        if (xmlNode.Attributes["relative"] != null)
                        {
                            this._curLayer.Type = 1;
                            this._curLayer.Relative = double.Parse(xmlNode.Attributes["relative"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                        }
                        else
                        {
                            this._curLayer.Type = 0;
                        }
                    }
                }
                if (xmlNode.Attributes["growthmoniker"] != null)
                {
                    this._curLayer.growthmoniker = xmlNode.Attributes["growthmoniker"].Value;
                }
                if (xmlNode.Attributes["labelinfo"] != null)
                {
                    this._curLayer.labelinfo = xmlNode.Attributes["labelinfo"].Value;
                }
                if (xmlNode.Attributes["Visibility"] != null)
                {
                    this._curLayer.visibility = xmlNode.Attributes["Visibility"].Value;
                }
                this._curLayer.Setup();
                string text = this.ParseCode(xmlNode.FirstChild.InnerText, nsmgr);
                this.LoadXaml(text, true);
                count++;
            }
            // With no layer XML at all, the element list is cleaned, since no LoadXaml call has
            // replaced it.
            if (count == 0)
            {
                this.CleanElementList();
            }
            if (this.LayerReset != null)
            {
                this.LayerReset(this, new System.EventArgs());
            }
        }
        private void ResetGradients()
        {
            if (this._gradientsnode == null)
            {
                return;
            }
            int count = this._gradientsnode.ChildNodes.Count;
            for (int num = count - 1; num >= 0; num--)
            {
                System.Xml.XmlNode xmlNode = this._gradientsnode.ChildNodes[num];
                // Only gradients marked "local" are removed, together with their Fill entries.
                // Built-in gradients from resources stay.
                if (xmlNode.Attributes["local"] != null)
                {
                    this._gradientsnode.RemoveChild(xmlNode);
                    this.RemoveGradientFromAttributeList(xmlNode.Attributes["name"].Value);
                }
            }
        }
        private void LoadGradients(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNode xmlNode = root.SelectSingleNode("y:Gradients", nsmgr);
            if (xmlNode == null)
            {
                return;
            }
            foreach (System.Xml.XmlNode xmlNode2 in xmlNode.ChildNodes)
            {
                // Loaded gradients are imported with the "local" mark, so ResetGradients drops them
                // before the next icon, and each one must have a "name" attribute, which is also
                // offered as a Fill choice.
                System.Xml.XmlNode xmlNode3 = this._gradientsnode.OwnerDocument.ImportNode(xmlNode2, true);
                this._gradientsnode.AppendChild(xmlNode3);
                this.SetAttribute(xmlNode3, "local", "True");
                System.Xml.XmlElement xmlElement = this._wholelist.CreateElement("Fill");
                xmlElement.InnerText = xmlNode2.Attributes["name"].Value;
                this._attributelist.AppendChild(xmlElement);
            }
        }
    }
}

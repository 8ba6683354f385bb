/*
 * Moves an icon between its XML description and the control's live layers, elements, ports,
 * anchors and parameters, and exports it as SVG text or as a standalone XAML UserControl file.
 * Loading resets state, reads the context and any referenced icon, then the gradients and the Xaml
 * layers. Only after that does it read the repeater, clip, animation and plot sections, because
 * these locate their elements by index with FindElement. Saving goes the other way: it rewrites
 * each section under the icon node, then the layers as CDATA, and finally the fields computed from
 * what was just written. The parameter document _attrib, the Fill/Stroke choice list
 * _attributelist, the gradient store _gradientsnode and the _layers list are shared by all these
 * paths.
 */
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
        private System.Xml.XmlNode ConvertDerivedGradientContent(System.Xml.XmlNode node, System.Xml.XmlNode basenode)
        {
            string name = node.Name;
            // The copy belongs to the gradients document, so a caller can append it there;
            // basenode itself is not modified.
            System.Xml.XmlNode gradientNode = this._gradientsnode.OwnerDocument.ImportNode(basenode.FirstChild, true);
            // The gradient markup is kept as escaped text inside the element, not as child nodes,
            // so it is parsed into its own document to be edited.
            string innerXml = gradientNode.InnerText;
            bool animated = false;
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(innerXml);
            // "//GradientStop" matches stops at any depth in document order, and that order is
            // what pairs each stop with its numbered attributes.
            System.Xml.XmlNodeList stops = xmlDocument.DocumentElement.SelectNodes("//GradientStop");
            int index = 1;
            foreach (System.Xml.XmlNode stop in stops)
            {
                string color = node.Attributes["color" + index.ToString()].Value;
                System.Xml.XmlAttribute colorAttribute = stop.Attributes["Color"];
                if (color[0] == '@')
                {
                    colorAttribute.Value = "{Binding XPath=" + color.Substring(1) + "}";
                    // Binding to an animated brush makes the whole gradient animated, so it needs
                    // its own animated brush below.
                    if (this.AnimatedBrush(color.Substring(1)) != null)
                    {
                        animated = true;
                    }
                }
                else
                {
                    colorAttribute.Value = color;
                }
                string offset = node.Attributes["offset" + index.ToString()].Value;
                System.Xml.XmlAttribute offsetAttribute = stop.Attributes["Offset"];
                if (offset[0] == '@')
                {
                    offsetAttribute.Value = "{Binding XPath=" + offset.Substring(1) + "}";
                    // Offsets are checked against animated parameters, not brushes, because an
                    // offset is a number.
                    if (this.AnimatedParameter(offset.Substring(1)) != null)
                    {
                        animated = true;
                    }
                }
                else
                {
                    offsetAttribute.Value = offset;
                }
                index++;
            }
            // The edited markup is written back as text, in the same form LoadGradients and the
            // gradient store expect.
            gradientNode.InnerText = xmlDocument.InnerXml;
            // Any earlier animated brush under this gradient's name is dropped first, so a
            // gradient that is no longer animated does not keep a stale entry.
            if (this.AnimatedBrush(name) != null)
            {
                this._animatedbrushes.Remove(this.AnimatedBrush(name));
            }
            if (animated)
            {
                // The new animated brush is built from the rewritten stops, so it carries the
                // bindings set above.
                this.CreateGradientBrush(name, xmlDocument.DocumentElement);
            }
            return gradientNode;
        }
        /// <summary>
        /// Offers a literal color as both a Fill and a Stroke choice, marked local so that
        /// RemoveLocalColors drops it when the next icon loads. Only the Stroke list is checked for
        /// an existing entry, so calling it twice with the same color adds nothing the second time.
        /// </summary>
        public void AddLocalColor(string color)
        {
            System.Xml.XmlNode xmlNode = this._attributelist.SelectSingleNode("Stroke[text()='" + color + "']");
            if (xmlNode != null)
            {
                return;
            }
            System.Xml.XmlElement fill = this._wholelist.CreateElement("Fill");
            this.AddAttribute(fill, "local", "true");
            fill.InnerText = color;
            this._attributelist.AppendChild(fill);
            System.Xml.XmlElement stroke = this._wholelist.CreateElement("Stroke");
            this.AddAttribute(stroke, "local", "true");
            stroke.InnerText = color;
            this._attributelist.AppendChild(stroke);
        }
        private void RemoveLocalColors()
        {
            // The walk runs backwards because removing a child shifts the indices of the ones
            // after it.
            int count = this._attributelist.ChildNodes.Count;
            for (int i = count - 1; i >= 0; i--)
            {
                System.Xml.XmlNode xmlNode = this._attributelist.ChildNodes[i];
                // Only the presence of "local" is tested, so any value of it counts, and
                // Fill/Stroke entries without it (parameter references, gradients) are kept.
                if ((xmlNode.Name == "Stroke" || xmlNode.Name == "Fill") && xmlNode.Attributes["local"] != null)
                {
                    this._attributelist.RemoveChild(xmlNode);
                }
            }
        }
        /// <summary>
        /// Adds a parameter reference as a Fill and a Stroke choice. The '@' prefix is the same
        /// marker ConvertDerivedGradientContent turns into a binding. Does nothing when the list
        /// document does not exist yet.
        /// </summary>
        private void AddColorToAttributeList(string color)
        {
            if (this._wholelist == null)
            {
                return;
            }
            System.Xml.XmlElement fill = this._wholelist.CreateElement("Fill");
            fill.InnerText = "@" + color;
            this._attributelist.AppendChild(fill);
            System.Xml.XmlElement stroke = this._wholelist.CreateElement("Stroke");
            stroke.InnerText = "@" + color;
            this._attributelist.AppendChild(stroke);
        }
        private void RemoveColorFromAttributeList(string color)
        {
            // Every child whose text is "@" plus the name is removed, whatever its element name,
            // so both the Fill and the Stroke entry go.
            int count = this._attributelist.ChildNodes.Count;
            for (int i = count - 1; i >= 0; i--)
            {
                System.Xml.XmlNode xmlNode = this._attributelist.ChildNodes[i];
                if (xmlNode.InnerText == "@" + color)
                {
                    this._attributelist.RemoveChild(xmlNode);
                }
            }
        }
        private void RemoveGradientFromAttributeList(string gradient)
        {
            // Unlike the color removal, this stops after one match. The walk starts from the end,
            // so only the last Fill naming the gradient is removed.
            int count = this._attributelist.ChildNodes.Count;
            for (int i = count - 1; i >= 0; i--)
            {
                System.Xml.XmlNode xmlNode = this._attributelist.ChildNodes[i];
                if (xmlNode.Name == "Fill" && xmlNode.InnerText == gradient)
                {
                    this._attributelist.RemoveChild(xmlNode);
                    break;
                }
            }
        }
        /// <summary>
        /// Empties the drawing without removing the layers themselves. Ports are switched off
        /// before the port list is cleared, then elements, layer contents, the element list, the
        /// port list and the port locator are reset.
        /// </summary>
        public void Clear()
        {
            this.TogglePorts(false);
            this._ports.Clear();
            this._elements.Clear();
            foreach (Layer layer in this._layers)
            {
                layer.Children.Clear();
            }
            this.CleanElementList();
            this._portlist.RemoveAll();
            this._portlocator.Reset();
        }
        /// <summary>
        /// Merges global parameters into _attrib. A property whose name is already a child of the
        /// _attrib root is skipped, so existing values win over the loaded ones. Each new property
        /// must carry a "type" attribute, or reading it throws.
        /// </summary>
        public void LoadGlobalProperties(System.Xml.XmlNode root)
        {
            if (root == null)
            {
                return;
            }
            foreach (System.Xml.XmlNode property in root.ChildNodes)
            {
                if (this._attrib.DocumentElement.SelectSingleNode(property.Name) == null)
                {
                    System.Xml.XmlNode imported = this._attrib.ImportNode(property, true);
                    this._attrib.DocumentElement.AppendChild(imported);
                    this._parametereditor.Add(imported);
                    string type = imported.Attributes["type"].Value;
                    // The type decides which choice list offers the parameter. Colors become
                    // "@name" Fill/Stroke entries; scalar types and DoubleAnimation go to
                    // "Parameter"; DashAnimation goes to "DashMotion". Any other type is kept only
                    // in _attrib and the parameter editor.
                    if (type == "COLOR" || type == "ColorAnimation")
                    {
                        this.AddColorToAttributeList(imported.Name);
                    }
                    if (type == "Visibility")
                    {
                        this.AddItemToList(type, imported.Name);
                    }
                    if (type == "string" || type == "int" || type == "double" || type == "DoubleAnimation")
                    {
                        this.AddItemToList("Parameter", imported.Name);
                    }
                    if (type == "DashAnimation")
                    {
                        this.AddItemToList("DashMotion", imported.Name);
                    }
                }
            }
        }
        /// <summary>
        /// Rewrites root with every typed parameter that counts as global. Untyped children of
        /// _attrib are never saved here.
        /// </summary>
        public void SaveGlobalProperties(System.Xml.XmlNode root)
        {
            if (root != null)
            {
                // The old content is cleared first, so parameters deleted from _attrib also
                // disappear from the saved list.
                root.RemoveAll();
                foreach (System.Xml.XmlNode property in this._attrib.DocumentElement.ChildNodes)
                {
                    if (property.Attributes["type"] != null)
                    {
                        // A property is saved as global when it has no "global" attribute or when
                        // that attribute is exactly "True". Entries marked "False", and an icon's
                        // overrides, belong to the icon context instead, see SaveContext.
                        if ((property.Attributes["global"] == null || property.Attributes["global"].Value == "True") && property.Attributes["override"] == null)
                        {
                            root.AppendChild(root.OwnerDocument.ImportNode(property, true));
                        }
                    }
                }
            }
            // Local gradients are dropped even when root is null, so after this call only the
            // built-in gradients remain in the store.
            this.ResetGradients();
        }
        /// <summary>
        /// Rebuilds the port type list and the name-to-display-name map from the y:Model children
        /// of root. Each model needs "name" and "displayName", and a repeated name makes
        /// Dictionary.Add throw, leaving the lists partly filled.
        /// </summary>
        public void LoadPortTypes(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            if (root == null)
            {
                return;
            }
            this._porttypelist.RemoveAll();
            this._porttypenames = new System.Collections.Generic.Dictionary<string, string>();
            System.Xml.XmlNodeList models = root.SelectNodes("y:Model", nsmgr);
            foreach (System.Xml.XmlNode model in models)
            {
                string modelname = model.Attributes["name"].Value;
                string displayname = model.Attributes["displayName"].Value;
                this._porttypenames.Add(modelname, displayname);
                // Each type becomes a Name element with the model name as text and the display
                // name in "dispName", for the choice lists.
                System.Xml.XmlElement nameElement = this._wholelist.CreateElement("Name");
                nameElement.InnerText = modelname;
                System.Xml.XmlAttribute dispNameAttribute = this._wholelist.CreateAttribute("dispName");
                dispNameAttribute.Value = displayname;
                nameElement.Attributes.Append(dispNameAttribute);
                this._porttypelist.AppendChild(nameElement);
            }
        }
        /// <summary>
        /// Returns an empty string for a null or unknown type name rather than throwing.
        /// </summary>
        public string PortTypeDisplayName(string name)
        {
            if (name != null && this._porttypenames.ContainsKey(name))
            {
                return this._porttypenames[name];
            }
            return "";
        }
        /// <summary>
        /// Writes the current icon into node, replacing each section it owns. The order matters:
        /// the y:Xaml layers are written after the other sections, and SaveFields must run last
        /// because it reads the Range and layers back from node.
        /// </summary>
        public void SaveIcon(System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nsmgr)
        {
            double minx;
            double maxx;
            double miny;
            double maxy;
            // The bounds are taken from all layers in the control's own coordinates.
            this.GetField(out minx, out miny, out maxx, out maxy);
            System.Xml.XmlNode range = node.SelectSingleNode("y:Range", nsmgr);
            if (range == null)
            {
                // The Range element is created in the namespace bound to the "y" prefix so that
                // later "y:Range" lookups find it.
                range = node.OwnerDocument.CreateElement("Range", nsmgr.LookupNamespace("y"));
                node.AppendChild(range);
            }
            // Invariant culture keeps a '.' decimal point whatever the user's locale, matching the
            // invariant parsing in LoadLayers.
            this.SetAttribute(range, "MinX", minx.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            this.SetAttribute(range, "MaxX", maxx.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            // For a KBase model the Y axis is flipped and the bounds swap: with miny = -20 and
            // maxy = 50 the saved MinY is -50 and MaxY is 20.
            if (this.KBase)
            {
                this.SetAttribute(range, "MinY", (-maxy).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                this.SetAttribute(range, "MaxY", (-miny).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            }
            else
            {
                this.SetAttribute(range, "MinY", miny.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                this.SetAttribute(range, "MaxY", maxy.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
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
                // The label writes its own section only when the icon has one.
                this._label.Save(node, nsmgr);
            }
            // All old layer nodes are removed, so the saved layers match the current ones in count
            // and order.
            System.Xml.XmlNodeList xamlnodes = node.SelectNodes("y:Xaml | y:XamlText", nsmgr);
            foreach (System.Xml.XmlNode childNode in xamlnodes)
            {
                node.RemoveChild(childNode);
            }
            foreach (Layer layer in this._layers)
            {
                string name = "Xaml";
                // Type 3 is a text layer and is stored as XamlText. LoadLayers maps these names
                // and attributes back to the same types.
                if (layer.Type == 3)
                {
                    name = "XamlText";
                }
                System.Xml.XmlNode layernode = node.OwnerDocument.CreateElement(name, nsmgr.LookupNamespace("y"));
                // Types 1 and 2 keep their "relative" value and type 2 also its "repeat", because
                // LoadLayers infers the type from which of these attributes exist.
                if (layer.Type == 1 || layer.Type == 2)
                {
                    this.SetAttribute(layernode, "relative", layer.Relative.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                }
                if (layer.Type == 2)
                {
                    this.SetAttribute(layernode, "repeat", layer.Repeat.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                }
                if (layer.growthmoniker != null)
                {
                    this.SetAttribute(layernode, "growthmoniker", layer.growthmoniker);
                }
                if (layer.labelinfo != null)
                {
                    this.SetAttribute(layernode, "labelinfo", layer.labelinfo);
                }
                // An empty visibility is not written, so a layer without one loads back with no
                // Visibility attribute.
                if (!string.IsNullOrEmpty(layer.visibility))
                {
                    this.SetAttribute(layernode, "Visibility", layer.visibility);
                }
                node.AppendChild(layernode);
                string text = "";
                foreach (Element element in layer.Elements)
                {
                    // The elements' XAML is concatenated into one CDATA section per layer;
                    // LoadLayers reads it back through FirstChild.InnerText.
                    text += element.GenXaml(false, false, 0.0, 0.0, false);
                }
                System.Xml.XmlCDataSection cdata = node.OwnerDocument.CreateCDataSection(text);
                layernode.AppendChild(cdata);
            }
            // The fields are computed from the y:Xaml just written, so they describe the shapes
            // as saved.
            this.SaveFields(node, nsmgr);
        }
        /// <summary>
        /// Returns the XAML of all layers joined without any layer wrapper. The first GenXaml flag
        /// is true here, unlike the save path.
        /// </summary>
        public string GenCurrentXaml()
        {
            string text = "";
            foreach (Layer layer in this._layers)
            {
                foreach (Element element in layer.Elements)
                {
                    text += element.GenXaml(true, false, 0.0, 0.0, false);
                }
            }
            return text;
        }
        /// <summary>
        /// Builds an SVG fragment: a metadata block, then each element's SVG, with no enclosing svg
        /// root. With metadataonly only the metadata block is returned.
        /// </summary>
        public string GenSvg(bool metadataonly = false)
        {
            string text = "";
            text += "<metadata>";
            double minx;
            double miny;
            double maxx;
            double maxy;
            this.GetField(out minx, out miny, out maxx, out maxy);
            // The bounds are divided by 100 for the metadata; a minx of -250 is written as
            // <left>-2.5</left>.
            text = text + "<left>" + (minx / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "</left>";
            text = text + "<top>" + (miny / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "</top>";
            text = text + "<right>" + (maxx / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "</right>";
            text = text + "<bottom>" + (maxy / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "</bottom>";
            // A "def" attribute on the icon node, with any value, is reported as autostream.
            if (this._iconnode.Attributes["def"] != null)
            {
                text += "<autostream>true</autostream>";
            }
            // The context block is opened lazily, so an icon without local parameters gets no
            // empty <context> element.
            bool contextopen = false;
            foreach (System.Xml.XmlNode property in this._attrib.DocumentElement.ChildNodes)
            {
                // Only parameters marked global="False" are listed. Overrides of global parameters
                // carry "override" instead and are not included, unlike in SaveContext.
                if (property.Attributes["type"] != null && property.Attributes["global"] != null && property.Attributes["global"].Value == "False")
                {
                    if (!contextopen)
                    {
                        contextopen = true;
                        text += "<context>";
                    }
                    text += "<item ";
                    text += "name=\"" + property.Name + "\" ";
                    text += "type=\"" + property.Attributes["type"].Value + "\" ";
                    if (property.Attributes["max"] != null)
                    {
                        text += "max=\"" + System.Security.SecurityElement.Escape(property.Attributes["max"].Value) + "\" ";
                    }
                    if (property.Attributes["min"] != null)
                    {
                        text += "min=\"" + System.Security.SecurityElement.Escape(property.Attributes["min"].Value) + "\" ";
                    }
                    text += ">";
                    // The value and the limits are escaped, so special XML characters stay text.
                    text += System.Security.SecurityElement.Escape(property.InnerText);
                    text += "</item>";
                }
            }
            if (contextopen)
            {
                text += "</context>";
            }
            // Ports and anchors write their own metadata entries after the context.
            foreach (Port port in this._ports)
            {
                text += port.GenSvg();
            }
            foreach (Anchor anchor in this._anchors)
            {
                text += anchor.GenSvg();
            }
            text += "</metadata>";
            if (metadataonly)
            {
                return text;
            }
            // Element SVG follows the metadata in layer order, the first layer first.
            foreach (Layer layer in this._layers)
            {
                foreach (Element element in layer.Elements)
                {
                    text += element.GenSvg();
                }
            }
            return text;
        }
        /// <summary>
        /// Writes a standalone XAML UserControl to filename whose canvas shows the icon bound to
        /// its parameters.
        /// </summary>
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
            // The parameters are copied as they stand at this call; later changes to _attrib do
            // not reach the file.
            text += "<root xmlns=\"\">";
            text += this.AttribNode.InnerXml;
            text += "</root>";
            text += "</x:XData>";
            text += "</XmlDataProvider>";
            text += "<local:Calc x:Key=\"Calc\" />";
            text += "<local:MCalc x:Key=\"MCalc\" />";
            text += "<local:EnumCalc x:Key=\"EnumCalc\" />";
            text += "</UserControl.Resources>";
            // Setting the provider as the canvas DataContext is what lets the elements' "{Binding
            // XPath=...}" values resolve against /root.
            text += "<Canvas DataContext=\"{Binding Source={StaticResource Data}}\">";
            foreach (Layer layer in this._layers)
            {
                foreach (Element element in layer.Elements)
                {
                    // The second GenXaml flag is true only on this export path, and each fragment
                    // is run through ParseCode before being joined.
                    string xaml = element.GenXaml(false, true, 0.0, 0.0, false);
                    text += this.ParseCode(xaml, this._nsmgr);
                }
            }
            text += "</Canvas>";
            text += "</UserControl>";
            // Parsing the whole text first means that markup which is not well-formed throws an
            // XmlException before the file is written.
            xmlDocument.LoadXml(text);
            xmlDocument.Save(filename);
        }
        /// <summary>
        /// Replaces any y:Gradients element with one holding a copy of each local gradient, in list
        /// order.
        /// </summary>
        private void SaveGradients(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNode oldNode = root.SelectSingleNode("y:Gradients", nsmgr);
            if (oldNode != null)
            {
                root.RemoveChild(oldNode);
            }
            System.Xml.XmlNode gradients = root.OwnerDocument.CreateElement("Gradients", nsmgr.LookupNamespace("y"));
            root.AppendChild(gradients);
            foreach (System.Xml.XmlNode gradient in this._localgradients)
            {
                System.Xml.XmlNode imported = root.OwnerDocument.ImportNode(gradient, true);
                // The "new" mark is stripped from the saved copy only; the gradients held in
                // _localgradients keep it.
                imported.Attributes.RemoveNamedItem("new");
                gradients.AppendChild(imported);
            }
        }
        /// <summary>
        /// Writes the icon's local parameters to y:Context. An entry is local when it is typed and
        /// either has "override" or is marked global="False", the same test in both passes.
        /// </summary>
        private void SaveContext(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            int count = 0;
            foreach (System.Xml.XmlNode property in this._attrib.DocumentElement.ChildNodes)
            {
                // The first pass only counts, so an icon with no context entries loses any
                // existing Context element and does not get an empty one.
                if (property.Attributes["type"] != null && (property.Attributes["override"] != null || property.Attributes["global"] != null && property.Attributes["global"].Value == "False"))
                {
                    count++;
                }
            }
            // An existing Context element is reused so it keeps its place among the icon's
            // sections.
            System.Xml.XmlNode context = root.SelectSingleNode("y:Context", nsmgr);
            if (count == 0)
            {
                if (context != null)
                {
                    root.RemoveChild(context);
                }
                return;
            }
            if (context == null)
            {
                context = root.OwnerDocument.CreateElement("Context", nsmgr.LookupNamespace("y"));
                root.AppendChild(context);
            }
            else
            {
                // Old entries are cleared before the current ones are copied in, so deleted
                // parameters do not linger.
                context.RemoveAll();
            }
            foreach (System.Xml.XmlNode property in this._attrib.DocumentElement.ChildNodes)
            {
                if (property.Attributes["type"] != null && (property.Attributes["override"] != null || property.Attributes["global"] != null && property.Attributes["global"].Value == "False"))
                {
                    System.Xml.XmlNode imported = root.OwnerDocument.ImportNode(property, true);
                    // An icon's override of a global parameter is saved with it as a local entry.
                    // "override" is used only while editing and is left out of the saved context.
                    if (imported.Attributes["override"] != null)
                    {
                        imported.Attributes.RemoveNamedItem("override");
                        // An overridden entry must also carry a "global" attribute, since it is
                        // set here without a check.
                        imported.Attributes["global"].Value = "False";
                    }
                    context.AppendChild(imported);
                }
            }
        }
        private void SaveFields(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            // Field bounds are recomputed from root, so this relies on the Range and the y:Xaml
            // layers written before it in SaveIcon.
            IconField iconField = new IconField(this.KBase, root, nsmgr);
            // Load reads the saved layers and range back from root, CalcFields derives the fields,
            // and SaveFields writes them in the "y" namespace; the three calls must run in this
            // order.
            iconField.Load();
            iconField.CalcFields();
            iconField.SaveFields(root.OwnerDocument, nsmgr.LookupNamespace("y"));
        }
        /// <summary>
        /// Saves the ports and prunes Port nodes that no current port updated.
        /// </summary>
        private void SavePorts(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            // A KBase model keeps its ports inside a y:Ports element, created when absent; other
            // icons keep them directly under root.
            if (this.KBase)
            {
                System.Xml.XmlNode ports = root.SelectSingleNode("y:Ports", nsmgr);
                if (ports == null)
                {
                    ports = root.OwnerDocument.CreateElement("Ports", nsmgr.LookupNamespace("y"));
                    root.AppendChild(ports);
                }
                root = ports;
            }
            foreach (Port port in this._ports)
            {
                port.Save(root, nsmgr);
            }
            // After saving, a Port child survives only if it carries an "updated" attribute, which
            // is then removed. For a port to stay in the file, its Save must leave that mark.
            int count = root.ChildNodes.Count;
            for (int i = count - 1; i >= 0; i--)
            {
                System.Xml.XmlNode child = root.ChildNodes[i];
                if (child.LocalName == "Port")
                {
                    if (child.Attributes["updated"] == null)
                    {
                        root.RemoveChild(child);
                    }
                    else
                    {
                        child.Attributes.RemoveNamedItem("updated");
                    }
                }
            }
        }
        /// <summary>
        /// Anchors are removed and rewritten from the current anchor list, so the saved set matches
        /// it exactly.
        /// </summary>
        private void SaveAnchors(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Anchor", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                root.RemoveChild(childNode);
            }
            foreach (Anchor anchor in this._anchors)
            {
                anchor.Save(root, nsmgr);
            }
        }
        private void SaveCommands(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            // Commands and menus are removed together, and each command then writes its own nodes
            // back.
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Command|y:Menu", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                root.RemoveChild(childNode);
            }
            foreach (Command command in this._commands)
            {
                command.Save(root, nsmgr);
            }
        }
        /// <summary>
        /// Only groups directly in a layer are visited, not groups nested inside other groups,
        /// unlike the clip, animation and plot sections, which walk AllElements.
        /// </summary>
        private void SaveRepeaters(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Repeater", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                root.RemoveChild(childNode);
            }
            foreach (Layer layer in this._layers)
            {
                foreach (Element element in layer.Elements)
                {
                    if (element is Group)
                    {
                        Group group = (Group)element;
                        group.SaveRepeater(root, nsmgr);
                    }
                }
            }
        }
        /// <summary>
        /// Reapplies saved repeater settings to their groups by index. Must run after LoadLayers so
        /// FindElement can see the elements. An index that finds no element is skipped, but one
        /// that finds a non-Group makes the cast throw.
        /// </summary>
        private void LoadRepeaters(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Repeater", nsmgr);
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                string index = xmlNode.Attributes["index"].Value;
                Group group = (Group)this.FindElement(index, 0);
                if (group != null)
                {
                    group.LoadRepeater(xmlNode);
                }
            }
        }
        /// <summary>
        /// The elements and, after each group, its members at any depth, whose settings are saved
        /// under their "i.j" index.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Element> AllElements(System.Collections.Generic.IEnumerable<Element> elements)
        {
            // The walk is depth-first, in pre-order: for a layer holding A and group G, with G
            // holding B and group H, and H holding C, the order is A, G, B, H, C.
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
        /// <summary>
        /// Every element at any depth may write a y:Clip node; old ones are removed first so
        /// deleted clips do not remain.
        /// </summary>
        private void SaveClipElements(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Clip", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                root.RemoveChild(childNode);
            }
            foreach (Layer layer in this._layers)
            {
                foreach (Element element in this.AllElements(layer.Elements))
                {
                    element.SaveClip(root, nsmgr);
                }
            }
        }
        /// <summary>
        /// Each Clip needs "index" and "elements", and its index must find an element, because
        /// nothing here handles a missing attribute or a null element.
        /// </summary>
        private void LoadClipElements(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Clip", nsmgr);
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                string index = xmlNode.Attributes["index"].Value;
                string elements = xmlNode.Attributes["elements"].Value;
                Element element = this.FindElement(index, 0);
                element.LoadClip(elements);
            }
        }
        /// <summary>
        /// Animation nodes are rewritten for elements at any depth, each element deciding whether
        /// it writes one.
        /// </summary>
        private void SaveAnimation(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Animation", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                root.RemoveChild(childNode);
            }
            foreach (Layer layer in this._layers)
            {
                foreach (Element element in this.AllElements(layer.Elements))
                {
                    element.SaveAnimation(root, nsmgr);
                }
            }
        }
        /// <summary>
        /// As with clips, every y:Animation index must resolve to an element, or the call on the
        /// null result throws.
        /// </summary>
        private void LoadAnimation(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Animation", nsmgr);
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                string index = xmlNode.Attributes["index"].Value;
                Element element = this.FindElement(index, 0);
                element.LoadAnimation(xmlNode);
            }
        }
        /// <summary>
        /// Only polylines, at any depth, own plot settings.
        /// </summary>
        private void SavePlot(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Plot", nsmgr);
            foreach (System.Xml.XmlNode childNode in xmlNodeList)
            {
                root.RemoveChild(childNode);
            }
            foreach (Layer layer in this._layers)
            {
                foreach (Element element in this.AllElements(layer.Elements))
                {
                    if (element is Polyline)
                    {
                        Polyline polyline = (Polyline)element;
                        polyline.SavePlot(root, nsmgr);
                    }
                }
            }
        }
        /// <summary>
        /// A Plot whose index finds nothing, or finds an element that is not a Polyline, is skipped
        /// by the type test.
        /// </summary>
        private void LoadPlot(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = root.SelectNodes("y:Plot", nsmgr);
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                string index = xmlNode.Attributes["index"].Value;
                Element element = this.FindElement(index, 0);
                if (element is Polyline)
                {
                    Polyline polyline = (Polyline)element;
                    polyline.LoadPlot(xmlNode);
                }
            }
        }
        /// <summary>
        /// Sets an attribute with no namespace, creating it when absent and overwriting it
        /// otherwise.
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
        /// <summary>
        /// Returns the bounds of all layers as a Rect. WPF's Rect rejects a negative width or
        /// height, so this relies on the layers having narrowed the starting sentinels of GetField.
        /// </summary>
        public System.Windows.Rect GetSize()
        {
            double minx;
            double maxx;
            double miny;
            double maxy;
            this.GetField(out minx, out miny, out maxx, out maxy);
            return new System.Windows.Rect(minx, miny, maxx - minx, maxy - miny);
        }
        /// <summary>
        /// The sentinels start inverted, min at 1E+10 and max at -1E+10, so the first coordinate a
        /// layer reports replaces both.
        /// </summary>
        private void GetField(out double minx, out double miny, out double maxx, out double maxy)
        {
            minx = 1E+10;
            miny = 1E+10;
            maxx = -1E+10;
            maxy = -1E+10;
            foreach (Layer layer in this._layers)
            {
                // Each layer only widens the running bounds, so the result covers every layer.
                layer.GetField(ref minx, ref miny, ref maxx, ref maxy);
            }
        }
        /// <summary>
        /// Returns the parsed XAML of the first y:Xaml node only; XamlText layers are not selected
        /// and an icon without layers gives "".
        /// </summary>
        public string GetXamlCode(System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNodeList xmlNodeList = node.SelectNodes("y:Xaml", nsmgr);
            string text = "";
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
            {
                text += this.ParseCode(xmlNode.FirstChild.InnerText, nsmgr);
                break;
            }
            return text;
        }
        /// <summary>
        /// Switches the editor to a new icon. Unsaved edits to the current icon, judged by a
        /// non-empty undo or redo list, can be saved first. Then the view and editing state are
        /// reset and every section is read in dependency order.
        /// </summary>
        public void Load(System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nsmgr, bool hysysicon, System.Collections.Generic.List<string> inportnames, System.Collections.Generic.List<string> outportnames, System.Collections.Generic.List<string> biportnames, System.Collections.Generic.Dictionary<string, string> porttypes)
        {
            if (this._iconnode != null && (this.m_history.Count > 0 || this.m_redoList.Count > 0))
            {
                MessageBoxResult messageBoxResult = MessageBox.Show("Save the icon?", "Icon Save", MessageBoxButton.YesNo);
                if (messageBoxResult == MessageBoxResult.Yes)
                {
                    this.SaveIcon(this._iconnode, this._nsmgr);
                }
            }
            // KBase is set when the node is a Model and is never reset to false here, so it stays
            // on for later icons.
            if (node.Name == "Model")
            {
                this.KBase = true;
            }
            // _iconnode is replaced only after the optional save above, which writes to the
            // previous icon's node.
            this._iconnode = node;
            this._hysysicon = hysysicon;
            this._groupcount = 0;
            this._porttypes = porttypes;
            this.ClearHistory(this.m_history);
            this.ClearHistory(this.m_redoList);
            // Once the control has loaded, its parent must be a ScrollViewer. The view is reset to
            // scale 1, with Y flipped for HYSYS icons, and the origin is centered: an 800 by 600
            // viewport gives a translation of 400, 300.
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
            // The parameter document is created from the built-in resource only once; later loads
            // reuse it and only add context entries.
            if (this._attrib == null)
            {
                this._attrib = new System.Xml.XmlDocument();
                string xml = global::IconCtrl.Properties.Resources.Attributes;
                this._attrib.LoadXml(xml);
            }
            this.LoadDefaultGradients();
            this.RemoveLocalColors();
            this.ClearAnchors();
            // The icon's own context loads first. When LoadReferences returns a referenced icon,
            // loading continues from that node with context mode 1, so the drawing comes from the
            // reference.
            this.LoadContext(node, nsmgr, 0);
            System.Xml.XmlNode referenced = this.LoadReferences(node, nsmgr);
            if (referenced != null)
            {
                node = referenced;
                this.LoadContext(node, nsmgr, 1);
            }
            this.LoadGradients(node, nsmgr);
            // Layers load before ports, anchors and the indexed sections, since those find their
            // elements through the loaded layers.
            this.LoadLayers(node, nsmgr, true);
            this.LoadPorts(node, nsmgr);
            // Port names from the caller are applied only when ABE is false.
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
            // Ports are shown only for KBase models.
            this.TogglePorts(this.KBase);
            this.SetupGrid();
            if (this._portlocator != null)
            {
                this._portlocator.Reset();
            }
        }
        /// <summary>
        /// Reloads the shape-related sections of a referenced icon with context mode 2, without
        /// touching gradients, animation, plots or the label.
        /// </summary>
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
        /// <summary>
        /// Loads an icon for display rather than editing: layers load with designmode false. A
        /// fresh parameter document is built on every call, unlike Load, which keeps its document
        /// between calls.
        /// </summary>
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
            // A context passed in takes the place of the icon's own y:Context; only one of them is
            // added.
            if (context == null)
            {
                context = node.SelectSingleNode("y:Context", nsmgr);
            }
            if (context != null)
            {
                this.AddContext(context);
            }
            System.Xml.XmlNode referenced = this.LoadReferences(node, nsmgr);
            if (referenced != null)
            {
                node = referenced;
                this.LoadContext(node, nsmgr, 1);
            }
            this.LoadGradients(node, nsmgr);
            this.LoadLayers(node, nsmgr, false);
            this.LoadPorts(node, nsmgr);
            // Anchors are cleared before they are loaded, so a second call does not duplicate
            // them.
            this.ClearAnchors();
            this.LoadAnchors(node, nsmgr, 0.0, 0.0, 0);
            this.LoadCommands(node, nsmgr);
            this.LoadRepeaters(node, nsmgr);
            this.LoadClipElements(node, nsmgr);
            this.LoadAnimation(node, nsmgr);
            this.LoadPlot(node, nsmgr);
            this.LoadLabelPosition(node, nsmgr);
        }
        /// <summary>
        /// Rebuilds the layers from the y:Xaml and y:XamlText children of node. The first such node
        /// fills the new layer 0 and each later one gets a new layer.
        /// </summary>
        private void LoadLayers(System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nsmgr, bool designmode)
        {
            // Children that are not layers are removed from IconPanel first, walking backwards so
            // removal does not shift unvisited indices.
            int count = this.IconPanel.Children.Count;
            for (int i = count - 1; i >= 0; i--)
            {
                UIElement child = this.IconPanel.Children[i];
                if (!(child is Layer))
                {
                    this.IconPanel.Children.Remove(child);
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
                // A new layer is needed for the second and later nodes. In design mode, every
                // element in _elements at that point is disabled before it is made.
                if (count >= this._layers.Count)
                {
                    if (designmode)
                    {
                        foreach (Element element in this._elements)
                        {
                            element.Enable(false);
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
                    // The type is inferred from the attributes SaveIcon writes. "repeat" means
                    // type 2 and then also needs "relative", or parsing throws; "relative" alone
                    // means type 1; neither means type 0.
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
                // The layer is set up before its content is parsed and loaded, so the XAML goes
                // into the current layer.
                this._curLayer.Setup();
                string text = this.ParseCode(xmlNode.FirstChild.InnerText, nsmgr);
                this.LoadXaml(text, true);
                count++;
            }
            // With no layer nodes at all, the element list is cleaned, leaving only the empty
            // layer 0.
            if (count == 0)
            {
                this.CleanElementList();
            }
            // Listeners are told after every load, also for an icon without layers.
            if (this.LayerReset != null)
            {
                this.LayerReset(this, new System.EventArgs());
            }
        }
        /// <summary>
        /// Removes every gradient marked "local" from the store, together with its Fill choice. The
        /// walk runs backwards for removal, and each local gradient must have a "name" attribute.
        /// </summary>
        private void ResetGradients()
        {
            if (this._gradientsnode == null)
            {
                return;
            }
            int count = this._gradientsnode.ChildNodes.Count;
            for (int i = count - 1; i >= 0; i--)
            {
                System.Xml.XmlNode xmlNode = this._gradientsnode.ChildNodes[i];
                if (xmlNode.Attributes["local"] != null)
                {
                    this._gradientsnode.RemoveChild(xmlNode);
                    this.RemoveGradientFromAttributeList(xmlNode.Attributes["name"].Value);
                }
            }
        }
        /// <summary>
        /// Adds the icon's saved gradients to the store and offers each by name as a Fill choice.
        /// Nothing is removed here; ResetGradients must have run before for the store to hold only
        /// this icon's gradients.
        /// </summary>
        private void LoadGradients(System.Xml.XmlNode root, System.Xml.XmlNamespaceManager nsmgr)
        {
            System.Xml.XmlNode gradients = root.SelectSingleNode("y:Gradients", nsmgr);
            if (gradients == null)
            {
                return;
            }
            foreach (System.Xml.XmlNode gradient in gradients.ChildNodes)
            {
                // Loaded gradients are imported with the "local" mark, so ResetGradients drops them
                // before the next icon, and each one must have a "name" attribute, which is also
                // offered as a Fill choice.
                System.Xml.XmlNode imported = this._gradientsnode.OwnerDocument.ImportNode(gradient, true);
                this._gradientsnode.AppendChild(imported);
                this.SetAttribute(imported, "local", "True");
                System.Xml.XmlElement fill = this._wholelist.CreateElement("Fill");
                // The name is read from the source node, which is the same as the imported copy's
                // name.
                fill.InnerText = gradient.Attributes["name"].Value;
                this._attributelist.AppendChild(fill);
            }
        }
    }
}

/*
 * Handles the icon editor's combo boxes and buttons, builds new parameter definitions, snaps
 * points to the grid and drives mouse-move dragging, resizing and shape insertion. Each list
 * handler reads the XmlNode bound as the sender's DataContext. It maps that node back to a live
 * element, port, anchor or command, records a history entry where needed, and then applies the
 * change. ParameterFieldButtonClick turns the parameter field's inputs into a new child of the
 * _attrib document and registers its name in the selection lists. The mouse-move handler checks
 * _dragport, _inDrag, _inResize and _inInsert in that order and acts only on the first one that is
 * set, using GetPoint for snapping.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace IconCtrl
{
    public partial class IconCtrl : UserControl
    {
        #region list and parameter field handlers
        // called for all combo box selection changes
#pragma warning disable IDE1006 // naming
        public void ElementListSelectionChange(object sender, SelectionChangedEventArgs e)
#pragma warning restore IDE1006 // naming
        {
            // While the color dialog is open, _colorselector is non-null, and it is only cleared
            // after cb.SelectedValue is set further down; that assignment fires this handler
            // again, and this guard stops the nested call.
            if (_colorselector != null) return;

            // The branch is chosen by the combo box's Name, so renaming a control in the markup
            // silently moves it into the generic element-property branch at the end.
            var cb = (ComboBox)sender;
            if (cb.Name == "LayerList")        // top level list box for layer selection
            {
                // SwitchLayer ignores out-of-range indices, so a cleared selection (index -1)
                // leaves the current layer in place.
                this.SwitchLayer(cb.SelectedIndex);
            }
            else if (cb.Name == "LayerType")   // layer type
            {
                if (_curLayer != null)
                    _curLayer.Type = cb.SelectedIndex;
            }
            else if (cb.Name == "LayerVisibility")   // layer visibility
            {
                if (_curLayer != null)
                {
                    // The visibility items are XmlNodes, and the condition stored on the layer is
                    // the node's InnerText; index -1 means nothing is selected and is skipped.
                    if (cb.SelectedIndex >= 0)
                    {
                        var xn = (XmlNode)cb.Items[cb.SelectedIndex];
                        _curLayer.visibility = xn.InnerText;
                    }
                }
            }
            else     // change of element property
            {
                // Element property combos are bound to the element's XML node; a node whose parent
                // is null has already been detached from the element list and is ignored.
                if (!(cb.DataContext is XmlNode)) return;
                var xn = (XmlNode)cb.DataContext;
                if (xn.ParentNode == null) return;
                var obj = FindElement(xn);
                // The history entry is taken before the property changes, so it holds the prior
                // state; Alignment and the two arrow-size combos record no history here.
                if (cb.Name != "Alignment" && !cb.Name.EndsWith("ArrowSize"))
                   this.AddToHistory(HistoryCode.Change, this.GetChangeCode(cb.Name), obj, null, false);
                if (cb.Name == "Visibility")
                    obj.ChangeVisibility((string)cb.SelectedValue);
                else if (cb.Name == "StrokeThickness")
                    obj.ChangeProperty(cb.Name, (string)cb.SelectedValue, GradientsNode, _nsmgr);
                else if (cb.Name == "Alignment")
                {
                    // Alignment items are ComboBoxItems, so the value is their Content text, not
                    // SelectedValue.
                    var cbi = (ComboBoxItem)cb.SelectedItem;
                    if (cbi != null)
                        obj.ChangeProperty(cb.Name, (string)cbi.Content, GradientsNode, _nsmgr);
                }
                else if (cb.Name == "StartArrowSize" || cb.Name == "EndArrowSize")
                    obj.ChangeArrowSize((cb.Name == "StartArrowSize"), (cb.SelectedIndex + 1).ToString(), false);
                else if (cb.Name == "DashMotion")
                    obj.ChangeDashMotion((string)cb.SelectedValue);
                else
                {
                    // The "Other..." entry opens the color dialog, seeded with the element's
                    // current stroke (for Stroke and TextColor) or fill; any other combo name
                    // starts from an empty color.
                    var val = (string)cb.SelectedValue;
                    if (val == "Other...")
                    {
                        string color = "";
                        if (cb.Name == "Stroke" || cb.Name == "TextColor")
                            color = obj.Stroke;
                        else if (cb.Name == "Fill")
                            color = obj.Fill;
                        val = OpenColorSelector(color, (cb.Name == "Fill"));
                        // A chosen color is added to the shared color lists and selected in this
                        // combo; an empty result ends the handler without changing the element.
                        if (!string.IsNullOrEmpty(val))
                        {
                            AddWholeList(val);
                            cb.SelectedValue = val;
                        }
                        _colorselector = null;
                        if (String.IsNullOrEmpty(val))
                            return;
                    }
                    obj.ChangeProperty(cb.Name, val, GradientsNode, _nsmgr);
                }
            }
        }

        /// <summary>
        /// Shows the dialog modally and returns its Color after it closes; _colorselector stays set
        /// on return and the caller is responsible for clearing it.
        /// </summary>
        private string OpenColorSelector(string color, bool fill)
        {
            _colorselector = new ColorSelector();
            _colorselector.Owner = OwnerWindow;
            _colorselector.ShowDialog();
            return _colorselector.Color;
        }

        /// <summary>
        /// Maps a combo name to the history subcode: any name not listed, such as "Stroke",
        /// "TextColor" or "Visibility", falls back to Stroke.
        /// </summary>
        private HistorySubcode GetChangeCode(string property)
        {
            var code = HistorySubcode.Stroke;
            switch (property)
            {
                case "StrokeThickness":
                    code = HistorySubcode.Thickness;
                    break;
                case "StrokeDash":
                    code = HistorySubcode.Dash;
                    break;
                case "Fill":
                    code = HistorySubcode.Fill;
                    break;
                case "StartArrowSize":
                case "EndArrowSize":
                    code = HistorySubcode.ArrowSize;
                    break;
            }
            return code;
        }

        /// <summary>
        /// Deselection and disabling happen before _curLayer is replaced, and enabling happens
        /// after it, with _elements read in both loops; the element list is cleared before it is
        /// rebuilt, so it never mixes entries from two layers.
        /// </summary>
        private void SwitchLayer(int layer)
        {                                // change in layer selection
            if (layer < 0 || layer >= _layers.Count) return;
            this.SetCurrent(null);         // unselect any selection
            foreach (var elem in this._elements)  // disable current layer
                elem.Enable(false);
            _curLayer = _layers[layer];    // set and enable new layer
            this.CleanElementList();
            foreach (var elem in this._elements)
            {
                elem.Enable(true);
                // Each element produces its own XML description, built with _wholelist, and that
                // description is appended to _elementlist.
                var xn = elem.GetXml(_wholelist);
                _elementlist.AppendChild(xn);
            }
        }

        // called for all port combo box selection changes
        public void PortListSelectionChange(object sender, SelectionChangedEventArgs e)
        {
            var cb = (ComboBox)sender;
            if (!(cb.DataContext is XmlNode)) return;
            // With no ports there is nothing FindPort could match, so the event is dropped.
            if (_ports.Count == 0) return;
            var xn = (XmlNode)cb.DataContext;
            var obj = FindPort(xn);
            if (cb.Name == "AutoStreamDir")
            {
                // The first event after the list is bound only flips autostreaminit to "true" and
                // leaves the direction alone; later events record history and apply the new index
                // only if it differs from the current direction.
                if (xn.Attributes["autostreaminit"].Value == "false")
                    xn.Attributes["autostreaminit"].Value = "true";
                else if (obj.StreamDirection != cb.SelectedIndex)
                {
                    this.AddToHistory(HistoryCode.Port, HistorySubcode.AutoStream, obj, null, false);
                    obj.StreamDirection = cb.SelectedIndex;
                }
            }
            else if (cb.Name == "PortVisibility")
                obj.ChangeVisibility((string)cb.SelectedValue);
            else if (cb.Name == "PortTypeName")
            {
                // The node's update attribute selects the second argument: "true" passes false,
                // and any other value passes true.
                if (xn.Attributes["update"].Value == "true")
                    obj.ChangePortType((string)cb.SelectedValue, false);
                else
                    obj.ChangePortType((string)cb.SelectedValue, true);
            }
            else if (cb.Name == "PortName")
            {
                // A null SelectedValue, for example while the list is being repopulated, is
                // ignored.
                if (cb.SelectedValue != null)
                {
                    if (xn.Attributes["update"].Value == "true")
                        obj.ChangeName((string)cb.SelectedValue, false);
                    else
                        obj.ChangeName((string)cb.SelectedValue, true);
                }
            }
        }

        public void AnchorListSelectionChange(object sender, SelectionChangedEventArgs e)
        {           // called for all anchor selection changes
            var cb = (ComboBox)sender;
            if (!(cb.DataContext is XmlNode)) return;
            var xn = (XmlNode)cb.DataContext;
            // Anchors are matched by the name attribute of the bound node; only the first anchor
            // with that name is changed.
            var name = xn.Attributes["name"].Value;
            foreach (var anc in _anchors)
            {
                if (anc.Name == name)
                {
                    // As with ports, the first event only marks directinit as "true". Later events
                    // take the direction from the node's direction attribute, not from the combo
                    // index, and Convert.ToInt32 throws if that text is not an integer.
                    if (xn.Attributes["directinit"].Value == "false")
                        xn.Attributes["directinit"].Value = "true";
                    else
                    {
                        this.AddToHistory(HistoryCode.Anchor, HistorySubcode.Motion, anc, null, false);
                        anc.Direction = Convert.ToInt32(xn.Attributes["direction"].Value);
                    }
                    break;
                }
            }
        }

        public void CommandListSelectionChange(object sender, SelectionChangedEventArgs e)
        {                                // change in command selection
            var cb = (ComboBox)sender;
            if (!(cb.DataContext is XmlNode)) return;
            var xn = (XmlNode)cb.DataContext;
            var command = this.FindCommand(xn);
            if (command != null)
            {
                var val = "";
                // Only ElemName and EventName produce a value; other combos, or an empty
                // selection, leave val empty, and then Update is not called.
                if (cb.Name == "ElemName")
                    val = (string)cb.SelectedValue;
                else if (cb.Name == "EventName")
                {
                    // EventName items are ComboBoxItems, so the event name is read from their
                    // Content.
                    var choice = (ComboBoxItem)cb.SelectedValue;
                    if (choice != null)
                        val = (string)choice.Content;
                }
                if (!String.IsNullOrEmpty(val))
                    command.Update(xn, cb.Name, val);
            }
        }

        public void CommandListButtonClick(object sender, RoutedEventArgs e)
        {
            var pb = (Button)sender;

            if (!(pb.DataContext is XmlNode)) return;
            var xn = (XmlNode)pb.DataContext;
            // Deleting a command removes both the command object and its XML node, keeping the two
            // lists in step.
            if (pb.Name == "DeleteCommand")
            {
                var command = this.FindCommand(xn);
                _commands.Remove(command);
                xn.ParentNode.RemoveChild(xn);
            }
            else if (xn.Name == "MenuItem")
            {
                var menu = xn;
                while (menu.Name != "Menu") menu = menu.ParentNode;
                var command = this.FindCommand(menu);
                if (pb.Name == "DeleteMenu")
                    command.Menu.DeleteItem(xn);
                else if (pb.Name == "Up" || pb.Name == "Down")
                    command.Menu.ChangeItemOrder(xn, (pb.Name == "Up"));
            }
        }

        // refresh list after layer toggle
        internal void RefreshElements()
        {
            // Removing and then re-adding every element moves them to the end of the layer's
            // Children, in _elements order, so they are laid out and drawn after any other
            // children.
            var layerChildren = _curLayer.Children;
            foreach (var elem in _elements)
                layerChildren.Remove(elem);
            foreach (var elem in _elements)
                layerChildren.Add(elem);
        }

        // recalc group size
        public void RecalcSize()
        {
            foreach (var elem in _elements)
            {
                // Only Group elements are resized; their handles are refreshed after CalcSize, so
                // they follow the new bounds.
                if (elem is Group)
                {
                    var grp = elem as Group;
                    grp.CalcSize(false, false);
                    grp.RefreshHandles();
                }
            }
        }


        // adds a new parameter defined in the parameter field
        public void ParameterFieldButtonClick(object sender, RoutedEventArgs e)
        {
           var pb = (Button)sender;
           var parent = (StackPanel)pb.Parent;
           string name = null;
           string type = null;
           foreach (var elem in parent.Children)
           {
              if (elem is TextBox)   // name
              {
                 // Spaces in the name become underscores, so "max flow" is stored as "max_flow"
                 // and can be used as an XML element name below.
                 name = ((TextBox)elem).Text;
                 name = name.Replace(' ', '_');
              }
              else if (elem is ComboBox)  // type
              {
                 var cb = (ComboBox)elem;
                 if (cb.SelectionBoxItem != null)
                     type = (string)cb.SelectionBoxItem;
              }
              else if (elem is System.Windows.Controls.CheckBox)
              {
                 var cb = (System.Windows.Controls.CheckBox)elem;
                 var global = (bool)cb.IsChecked;
              }
           }
            // A parameter needs both a name and a selected type; otherwise nothing is created.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(type))
            {
                return;
            }
            // The name is offered in the lists that match its type: colors go to the color lists,
            // Visibility to the visibility list, string and numeric types to the parameter list,
            // and DashAnimation to the dash motion list; other types are not listed here.
            if (type == "COLOR" || type == "ColorAnimation")
                this.AddColorToAttributeList(name);
            else if (type == "Visibility")
                this.AddItemToList(type, name);
            else if (type == "string" || type == "int" || type == "double" || type == "DoubleAnimation")
                this.AddItemToList("Parameter", name);
            else if (type == "DashAnimation")
                this.AddItemToList("DashMotion", name);
            var xn = _attrib.CreateElement(name);
            var xa = _attrib.CreateAttribute("type");
            xa.Value = type;
            xn.Attributes.Append(xa);
            // The global flag is stored as "True" or "False", from bool.ToString on the
            // GlobalParam check box.
            var cbg = (System.Windows.Controls.CheckBox)_parameterfield.FindName("GlobalParam");
            var xag = _attrib.CreateAttribute("global");
            xag.Value = cbg.IsChecked.Value.ToString();
            xn.Attributes.Append(xag);
            if (type == "string" || type == "COLOR")
            {
                var tdv = (TextBox)_parameterfield.FindName("TextDefaultValue");
                xn.InnerText = tdv.Text;
            }
            else if (type == "boolean")
            {
                // A boolean keeps both texts in value, for example "On,Off", and starts with the
                // true text as its value.
                var tv1 = (TextBox)_parameterfield.FindName("TrueValue");
                var tv2 = (TextBox)_parameterfield.FindName("FalseValue");
                var xav = _attrib.CreateAttribute("value");
                xav.Value = tv1.Text + "," + tv2.Text;
                xn.Attributes.Append(xav);
                xn.InnerText = tv1.Text;
            }
            else if (type == "Visibility")
            {
                // Visibility parameters always offer Visible and Hidden and default to Visible.
                var xav = _attrib.CreateAttribute("value");
                xav.Value = "Visible,Hidden";
                xn.Attributes.Append(xav);
                xn.InnerText = "Visible";
            }
            else if (type == "Gradient")
            {
                var cbb = (ComboBox)_parameterfield.FindName("BaseGradient");
                var xab = _attrib.CreateAttribute("base");
                var bv = (string)cbb.SelectedValue;
                xab.Value = bv;
                xn.Attributes.Append(xab);
                // Colors and offsets are numbered from one in child order, so three color boxes
                // give color1, color2 and color3.
                var sp1 = (StackPanel)_parameterfield.FindName("ColorValues");
                for (int i = 0; i < sp1.Children.Count; ++i)
                {
                    var tb1 = (TextBox)sp1.Children[i];
                    var xa1 = _attrib.CreateAttribute("color" + (i + 1));
                    xa1.Value = tb1.Text;
                    xn.Attributes.Append(xa1);
                }
                var sp2 = (StackPanel)_parameterfield.FindName("OffsetValues");
                for (int i = 0; i < sp2.Children.Count; ++i)
                {
                    var tb2 = (TextBox)sp2.Children[i];
                    var xa2 = _attrib.CreateAttribute("offset" + (i + 1));
                    xa2.Value = tb2.Text;
                    xn.Attributes.Append(xa2);
                }
                // Once the node has its base, colors and offsets, it is passed to
                // AddDerivedGradient.
                this.AddDerivedGradient(xn);
            }
            else if (type == "enum")
            {
                var cb = (ComboBox)_parameterfield.FindName("EnumCollection");
                var val = "";
                // Enum values are joined with commas, with no separator after the last; an empty
                // collection gives "". Each value is offered as a visibility condition, as
                // AddContext does on load.
                foreach (string item in cb.Items)
                {
                    if (val != "") val += ",";
                    val += item;
                    this.AddItemToList("Visibility", name + "[" + item + "]");
                }
                var xav = _attrib.CreateAttribute("values");
                xav.Value = val;
                xn.Attributes.Append(xav);
            }
            else if (type == "ColorAnimation")
            {
                var tb1 = (TextBox)_parameterfield.FindName("AnimColor1");
                var tb2 = (TextBox)_parameterfield.FindName("AnimColor2");
                var tb3 = (TextBox)_parameterfield.FindName("AnimColorDuration");
                // The animation runs from the first color to the second over the given duration,
                // and autoreverse is always "True". The parameter's value starts at the from
                // color, and AddAnimatedBrush receives the finished node.
                var xa1 = _attrib.CreateAttribute("from");
                xa1.Value = tb1.Text;
                xn.Attributes.Append(xa1);
                var xa2 = _attrib.CreateAttribute("to");
                xa2.Value = tb2.Text;
                xn.Attributes.Append(xa2);
                var xa3 = _attrib.CreateAttribute("duration");
                xa3.Value = tb3.Text;
                xn.Attributes.Append(xa3);
                var xa4 = _attrib.CreateAttribute("autoreverse");
                xa4.Value = "True";
                xn.Attributes.Append(xa4);
                xn.InnerText = tb1.Text;
                this.AddAnimatedBrush(xn);
            }
            else if (type == "DoubleAnimation")
            {
                var tb1 = (TextBox)_parameterfield.FindName("AnimFrom");
                var tb2 = (TextBox)_parameterfield.FindName("AnimTo");
                var tb3 = (TextBox)_parameterfield.FindName("AnimDuration");
                // Numeric animations store from, to and duration in the same way as color
                // animations, with autoreverse fixed to "True" and the value starting at from.
                var xa1 = _attrib.CreateAttribute("from");
                xa1.Value = tb1.Text;
                xn.Attributes.Append(xa1);
                var xa2 = _attrib.CreateAttribute("to");
                xa2.Value = tb2.Text;
                xn.Attributes.Append(xa2);
                var xa3 = _attrib.CreateAttribute("duration");
                xa3.Value = tb3.Text;
                xn.Attributes.Append(xa3);
                var xa4 = _attrib.CreateAttribute("autoreverse");
                xa4.Value = "True";
                xn.Attributes.Append(xa4);
                xn.InnerText = tb1.Text;
            }
            else if (type == "DashAnimation")
            {
                var cb = (ComboBox)_parameterfield.FindName("AnimDashDirection");
                var tb = (TextBox)_parameterfield.FindName("AnimDashDuration");
                var xa1 = _attrib.CreateAttribute("direction");
                // The dash direction is stored as the selected index, so no selection stores "-1".
                xa1.Value = cb.SelectedIndex.ToString();
                xn.Attributes.Append(xa1);
                var xa2 = _attrib.CreateAttribute("duration");
                xa2.Value = tb.Text;
                xn.Attributes.Append(xa2);
            }
            else if (type == "XYList")
            {
                // XYList parameters start with empty x and y value lists.
                var xa1 = _attrib.CreateAttribute("xvalues");
                xa1.Value = "";
                xn.Attributes.Append(xa1);
                var xa2 = _attrib.CreateAttribute("yvalues");
                xa2.Value = "";
                xn.Attributes.Append(xa2);
            }
            else
            {
                // Every type not matched above, including int and double, is stored as a min/max
                // range with a default value.
                var tb1 = (TextBox)_parameterfield.FindName("MinValue");
                var tb2 = (TextBox)_parameterfield.FindName("MaxValue");
                var tb3 = (TextBox)_parameterfield.FindName("DefaultValue");
                var xa1 = _attrib.CreateAttribute("min");
                xa1.Value = tb1.Text;
                xn.Attributes.Append(xa1);
                var xa2 = _attrib.CreateAttribute("max");
                xa2.Value = tb2.Text;
                xn.Attributes.Append(xa2);
                xn.InnerText = tb3.Text;
            }
            // The node joins the root of _attrib only after all of its attributes are set; the
            // parameter editor, if open, is told about it afterwards.
            _attrib.DocumentElement.AppendChild(xn);
            if (this._parametereditor != null)
                this._parametereditor.Add(xn);  // update parameter editor list
        }
        #endregion

        #region properties
        public bool HysysIcon { get { return _hysysicon; } }
        #endregion

        #region mouse events
        /// <summary>
        /// Without snapping the point is returned unchanged. Square snapping rounds to the nearest
        /// grid line, with halves away from zero: with _grid 10, an X of 14 gives (int)(19/10)*10 =
        /// 10, and an X of -16 gives (int)(-21/10)*10 = -20.
        /// </summary>
        void GetPoint(Point p, out double x, out double y)
        {
            x = p.X;
            y = p.Y;
            if (_snap)
            {
                if (_isometric)
                {
                    // Isometric columns are _grid * _cosval wide, and rows are twice _grid *
                    // _sinval high.
                    double w = _grid * _cosval;
                    // compute x and y based on grid
                    if (p.X > 0)
                        x = (int)((p.X + w * 0.5) / w) * w;
                    else
                        x = (int)((p.X - w * 0.5) / w) * w;
                    // After snapping, x is a whole multiple of w, so er is the column index; odd
                    // columns are shifted by half a row, giving the staggered isometric lattice.
                    var er = (int)(x / w);
                    double h = _grid * _sinval * 2;
                    double s = er % 2 == 0 ? 0.0 : h / 2.0;
                    if (p.Y > 0)
                        y = (int)((p.Y + h * 0.5) / h) * h + s;
                    else
                        y = (int)((p.Y - h * 0.5) / h) * h - s;
                }
                else
                {
                    if (p.X > 0)
                        x = (int)((p.X + _grid * 0.5) / _grid) * _grid;
                    else
                        x = (int)((p.X - _grid * 0.5) / _grid) * _grid;
                    if (p.Y > 0)
                        y = (int)((p.Y + _grid * 0.5) / _grid) * _grid;
                    else
                        y = (int)((p.Y - _grid * 0.5) / _grid) * _grid;
                }
            }
        }


        // called on a mouse drag within the icon window
        void IconCtrl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Only one mode is served per event, in this priority: port drag, element drag,
            // resize, insert preview.
            if (_dragport != null)        // dragging a port on an element
            {
                var p = e.GetPosition(this.IconPanel);
                _portlocator.MovePort(p);
            }
            else if (_inDrag)            // dragging an element
            {
                var p = e.GetPosition(this.IconPanel);
                // The drag only updates once the pointer has moved more than a threshold since the
                // last applied position: 1 unit without snapping, or one grid step with snapping
                // (grid * cos horizontally in isometric mode). Smaller moves are ignored, and
                // _curX/_curY keep their old values.
                var deltax = Math.Abs(p.X - _curX);
                var deltay = Math.Abs(p.Y - _curY);
                var delta = 1.0;
                var deltaw = 1.0;
                if (_snap && _grid > delta)
                {
                    delta = _grid;
                    if (_isometric)
                        deltaw = _grid * _cosval;
                    else
                        deltaw = delta;
                }
                if (deltax > deltaw || deltay > delta)
                {
                    var x = p.X;
                    var y = p.Y;
                    // For elements, the pointer is converted into the element's own coordinates
                    // before the offset from the drag start (_startX, _startY) is taken, so the
                    // deltas are totals since the drag began, not per event.
                    if (_current is Element) ((Element)_current).RevConvCoord(ref x, ref y);
                    deltax = x - _startX;
                    deltay = y - _startY;
                    // Snapping makes the final position _baseX + deltax land on the grid. With
                    // _grid 10, _baseX 3 and a raw deltax of 14, (int)((3 + 14 + 5) / 10) * 10 - 3
                    // = 17, so the object ends at 20.
                    if (_snap)
                    {
                        if (_isometric)
                        {
                            double w = _grid * _cosval;
                            // compute deltax and deltay based on grid
                            if (_baseX + deltax < 0.0)
                                deltax = (int)((_baseX + deltax - w * 0.5) / w) * w - _baseX;
                            else
                                deltax = (int)((_baseX + deltax + w * 0.5) / w) * w - _baseX;
                            if (_baseY + deltay < 0.0)
                                deltay = (int)((_baseY + deltay - _grid * 0.5) / _grid) * _grid - _baseY;
                            else
                                deltay = (int)((_baseY + deltay + _grid * 0.5) / _grid) * _grid - _baseY;
                            // adjust y if odd row
                            int row;
                            // The column parity uses a 0.4 w bias rather than 0.5, and Math.Abs
                            // makes negative odd columns count as odd too; odd columns move down
                            // half a grid step to stay on the staggered lattice.
                            if (_baseX + deltax < 0.0)
                                row = (int)((_baseX + deltax - w * 0.4) / w);
                            else
                                row = (int)((_baseX + deltax + w * 0.4) / w);
                            if (Math.Abs(row) % 2 == 1)
                                deltay += _grid * 0.5;
                        }
                        else
                        {
                            if (_baseX + deltax < 0.0)
                                deltax = (int)((_baseX + deltax - _grid * 0.5) / _grid) * _grid - _baseX;
                            else
                                deltax = (int)((_baseX + deltax + _grid * 0.5) / _grid) * _grid - _baseX;
                            if (_baseY + deltay < 0.0)
                                deltay = (int)((_baseY + deltay - _grid * 0.5) / _grid) * _grid - _baseY;
                            else
                                deltay = (int)((_baseY + deltay + _grid * 0.5) / _grid) * _grid - _baseY;
                        }
                    }
                    if (_current is Anchor)
                    {
                        // Anchor direction 1 locks horizontal motion and direction 2 locks
                        // vertical motion; other values allow both.
                        var dir = ((Anchor)_current).Direction;
                        if (dir == 1)
                            deltax = 0.0;
                        else if (dir == 2)
                            deltay = 0.0;
                        ((Anchor)_current).Drag(deltax, deltay);
                    }
                    var tobj = _current;
                    if (_current is Element)
                    {
                        // When the element's label is being dragged, the parent element is the one
                        // updated and translated.
                        if (((Element)_current).OnLabel)
                            tobj = _current.Parent as BaseObj;
                        ((Element)tobj).UpdateValues(deltax, deltay);
                    }
                    // The offset goes into a TranslateTransform inside the object's
                    // TransformGroup: index 2 for groups and index 0 for every other object.
                    var dt = ((BaseObj)tobj).RenderTransform as TransformGroup;
                    var i = (tobj is Group) ? 2 : 0;
                    var dt1 = dt.Children[i] as TranslateTransform;
                    dt1.X = deltax;
                    dt1.Y = deltay;
                    this._curX = p.X;
                    this._curY = p.Y;
                }
            }
            else if (_inResize)           // resizing an element
            {
                // Resizing measures the pointer relative to the current layer rather than
                // IconPanel. The snapped point goes to Resize, and _handle is passed by reference,
                // so Resize can change which handle is active.
                var p = e.GetPosition(this._curLayer);
                if (this._current != null)
                {
                    GetPoint(p, out double x, out double y);
                    ((Element)this._current).Resize(ref _handle, x, y);
                }
            }
            else if (_inInsert != null && _dragElement != null)   // in insert for line or element
            {
                // During insertion the preview shape follows the snapped pointer, measured
                // relative to IconPanel.
                var p = e.GetPosition(this.IconPanel);
                GetPoint(p, out double x, out double y);
                if (_inInsert == "Line")
                {
                    var line = (System.Windows.Shapes.Line)_dragElement;
                    line.X2 = x;
                    line.Y2 = y;
                }
                else if (_inInsert == "Rectangle" || _inInsert == "Ellipse")
                {
                    // Point 0 is the fixed corner where insertion began; points 1 to 3 are
                    // replaced in place to outline a rectangle whose opposite corner is at the
                    // pointer, so the polyline needs at least four points.
                    var poly = (System.Windows.Shapes.Polyline)_dragElement;
                    poly.Points.RemoveAt(1);
                    poly.Points.Insert(1, new Point(x, poly.Points[0].Y));
                    poly.Points.RemoveAt(2);
                    poly.Points.Insert(2, new Point(x, y));
                    poly.Points.RemoveAt(3);
                    poly.Points.Insert(3, new Point(poly.Points[0].X, y));
                }
                else if (_inInsert == "Path" || _inInsert == "Path2")
                {
                    var poly = (System.Windows.Shapes.Polyline)_dragElement;
                    // The five-point outline has point 0 at the middle of one edge. When the
                    // pointer is down-right or up-left of point 0, the outline is mirrored
                    // horizontally: start (0,0) and pointer (10,5) give (10,0), (10,5), (-10,5),
                    // (-10,0). Otherwise it is mirrored vertically: pointer (10,-5) gives (0,-5),
                    // (10,-5), (10,5), (0,5).
                    if ((x >= poly.Points[0].X && y >= poly.Points[0].Y)
                        || (x < poly.Points[0].X && y <= poly.Points[0].Y))
                    {
                        var deltax = x - poly.Points[0].X;
                        poly.Points.RemoveAt(1);
                        poly.Points.Insert(1, new Point(x, poly.Points[0].Y));
                        poly.Points.RemoveAt(2);
                        poly.Points.Insert(2, new Point(x, y));
                        poly.Points.RemoveAt(3);
                        poly.Points.Insert(3, new Point(poly.Points[0].X - deltax, y));
                        poly.Points.RemoveAt(4);
                        poly.Points.Insert(4, new Point(poly.Points[0].X - deltax, poly.Points[0].Y));
                    }
                    else
                    {
                        var deltay = y - poly.Points[0].Y;
                        poly.Points.RemoveAt(1);
                        poly.Points.Insert(1, new Point(poly.Points[0].X, y));
                        poly.Points.RemoveAt(2);
                        poly.Points.Insert(2, new Point(x, y));
                        poly.Points.RemoveAt(3);
                        poly.Points.Insert(3, new Point(x, poly.Points[0].Y - deltay));
                        poly.Points.RemoveAt(4);
                        poly.Points.Insert(4, new Point(poly.Points[0].X, poly.Points[0].Y - deltay));
                    }
                    // If a temporary path exists, it is reshaped to match the preview outline.
                    if (_tempPath != null)
                        this._tempPath.Resize(poly);
                }
                else if (_inInsert == "Polygon")
                {
                    var polygon = (System.Windows.Shapes.Polygon)_dragElement;
                    // Only the last vertex follows the pointer; the earlier vertices stay where
                    // they were placed.
                    var i = polygon.Points.Count;
                    polygon.Points.RemoveAt(i - 1);
                    polygon.Points.Insert(i - 1, new Point(x, y));
                }
                else if (_inInsert == "Polyline" || _inInsert == "PolyCurve")
                {
                    var polyline = (System.Windows.Shapes.Polyline)_dragElement;
                    var i = polyline.Points.Count;
                    polyline.Points.RemoveAt(i - 1);
                    polyline.Points.Insert(i - 1, new Point(x, y));
                }
            }
        }
        #endregion
    }
}

/*
 * Handles clicks and edits coming from the icon editor's element, port and anchor list views. Each
 * row control's DataContext is an XmlNode, and FindElement, FindPort, FindAnchor or FindCommand
 * maps that node back to the model object it describes. Most branches call AddToHistory before
 * changing anything, so the undo entry captures the old state. Element changes keep three
 * structures aligned: the _elements list, the current layer's Children on the canvas, and the XML
 * rows under _elementlist that feed the list view. _grouping holds the currently checked elements
 * and is shared by the row handler, the toolbar handler and the clip and delete commands.
 */
namespace IconCtrl
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Xml;

    /// <summary>
    /// IconCtrl.xaml の相互作用ロジック
    /// </summary>
    public partial class IconCtrl : UserControl
    {
        /// <summary>
        /// Single entry point for every control inside an element row. It dispatches first on the
        /// control type (TextBox, CheckBox, ComboBox, otherwise ContentControl) and then on the
        /// control's Name. The Name therefore selects the property or command, and these strings
        /// must match the names used in the row templates.
        /// </summary>
        public void ElementListViewButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox)
            {
                TextBox tb = (TextBox)sender;
                // The row's XML node is the only link to the model object, so an unbound box has
                // nothing to edit and the method returns.
                System.Xml.XmlNode node = (System.Xml.XmlNode)tb.DataContext;
                if (node == null)
                {
                    return;
                }

                if (tb.Name == "TextContent")
                {
                    // The cast assumes only text rows carry a TextContent box. The history entry
                    // is recorded before the text changes so that undo restores the previous
                    // contents.
                    var el = (Text)FindElement(node);
                    AddToHistory(HistoryCode.Change, HistorySubcode.TextContents, el);
                    el.TextContent(tb.Text);
                }
                else if (tb.Name == "TextSize")
                {
                    var el = (Text)FindElement(node);
                    AddToHistory(HistoryCode.Change, HistorySubcode.TextSize, el);
                    el.TextSize(tb.Text);
                }
                else if (tb.Name == "AngleConverter")
                {
                    // Unlike most edits here, setting the angle converter records no history
                    // entry.
                    var el = (Group)FindElement(node);
                    el.SetAngleConverter(tb.Text);
                }
                else if (tb.Name == "StrokeDash")
                {
                    var el = FindElement(node);
                    AddToHistory(HistoryCode.Change, HistorySubcode.Dash, el);
                    // Dash edits go through the general ChangeProperty path, which also receives
                    // the gradients node and namespace manager along with the property name and
                    // raw text.
                    el.ChangeProperty(tb.Name, tb.Text, GradientsNode, _nsmgr);
                }
                else if (tb.Name == "PortName")
                {
                    var port = FindPort(node);
                    AddToHistory(HistoryCode.Port, HistorySubcode.Rename, port);
                    port.ChangeName(tb.Text, false);
                }
                else if (tb.Name == "xparam" || tb.Name == "xconv" || tb.Name == "yparam" || tb.Name == "yconv")
                {
                    var anchor = FindAnchor(node);
                    // tb.Name is stored with the entry so undo knows which of the four parameters
                    // (xparam, xconv, yparam, yconv) was changed.
                    AddToHistory(HistoryCode.Anchor, HistorySubcode.Param, anchor, tb.Name);
                    anchor.SetParam(tb.Name, tb.Text);
                }
                else if (tb.Name.StartsWith("Value"))
                {
                    var el = FindElement(node);
                    AddToHistory(HistoryCode.Move, HistorySubcode.Resize, el);
                    // ChangeValue returns a message string. Any non-empty text is shown to the
                    // user in a message box, and an empty or null result shows nothing.
                    string value = el.ChangeValue(tb.Name, tb.Text);
                    if (!string.IsNullOrEmpty(value))
                    {
                        System.Windows.MessageBox.Show(value);
                    }
                }
                else if (tb.Name.StartsWith("Point"))
                {
                    // A point row is a child of its element's row, so the element is found from
                    // ParentNode. The point's "name" attribute loses its first character to give
                    // the index; for example, a name "P2" edited through "PointX" produces the key
                    // "PointX.2".
                    var el = FindElement(node.ParentNode);
                    AddToHistory(HistoryCode.Move, HistorySubcode.Resize, el);
                    string index = node.Attributes["name"].Value;
                    el.ChangeValue(tb.Name + "." + index.Substring(1), tb.Text);
                }
                else if (tb.Name == "StartAngle" || tb.Name == "EndAngle")
                {
                    var el = FindElement(node);
                    // Only Path elements carry start and end angles, so the edit is ignored for
                    // any other element kind.
                    if (el is Path)
                    {
                        AddToHistory(HistoryCode.Move, HistorySubcode.Resize, el, tb.Name);
                        ((Path)el).ChangeValue(tb.Name, tb.Text);
                    }
                }
                else if (tb.Name == "ElemName")
                {
                    var el = FindElement(node);
                    // Renaming records no history. The new name is also appended to _namelist as a
                    // Name element, so every rename adds one entry there.
                    el.ChangeName(tb.Text);
                    XmlElement newname = _wholelist.CreateElement("Name");
                    newname.InnerText = tb.Text;
                    _namelist.AppendChild(newname);
                }
                else if (tb.Name == "Command" || tb.Name == "Header")
                {
                    // Menu entries can nest as MenuItem rows. The loop climbs to the first
                    // ancestor that is not a MenuItem, which is the row FindCommand recognises,
                    // while Update still receives the original node to know which entry changed.
                    var el = node;
                    while (el.Name == "MenuItem")
                    {
                        el = el.ParentNode;
                    }
                    var com = FindCommand(el);
                    if (com != null)
                    {
                        com.Update(node, tb.Name, tb.Text);
                    }
                }
                else if (tb.Name == "XYParam" || tb.Name == "XConverter" || tb.Name == "YConverter")
                {
                    var el = FindElement(node);
                    // Plot settings apply only to polylines, and the edit is dropped for other
                    // elements.
                    if (el is Polyline)
                    {
                        var polyline = (Polyline)el;
                        polyline.SetPlot(tb.Name, tb.Text);
                    }
                }
            }
            else if (sender is CheckBox)
            {
                CheckBox cb = (CheckBox)sender;
                System.Xml.XmlNode node = (System.Xml.XmlNode)cb.DataContext;
                if (node == null)
                {
                    return;
                }

                // Checking an element keeps _grouping restricted to siblings. Any selected member
                // with a different Parent is unchecked and dropped first. For example, with [a at
                // top level, b in group G], checking c in G leaves [b, c].
                if (cb.Name == "Grouping")
                {
                    var el = FindElement(node);
                    if (cb.IsChecked == true)
                    {
                        int count = _grouping.Count;
                        // Iterating backwards means Remove does not shift the members that are
                        // still unvisited.
                        for (int i = count - 1; i >= 0; i--)
                        {
                            // Uncheck members not having the same parent
                            var member = _grouping[i];
                            if (member.Parent != el.Parent)
                            {
                                // The row's IsChecked attribute drives the checkbox in the list,
                                // so writing it clears the visible tick as well.
                                member.DataNode.Attributes["IsChecked"].Value = "false";
                                _grouping.Remove(member);
                            }
                        }
                        _grouping.Add(el);
                    }
                    else
                    {
                        _grouping.Remove(el);
                    }
                }
                else if (cb.Name == "BoldText" || cb.Name == "ItalicText" || cb.Name == "UnderText")
                {
                    // Style checkboxes are guarded against a missing element before history is
                    // recorded.
                    var el = (Text)FindElement(node);
                    if (el != null)
                    {
                        AddToHistory(HistoryCode.Change, HistorySubcode.TextType, el);
                        el.TextStyle(cb.Name, cb.IsChecked == true);
                    }
                }
                else if (cb.Name == "ArrowAtStart" || cb.Name == "ArrowAtEnd")
                {
                    var el = FindElement(node);
                    // The subcode follows the new checkbox state, and cb.Name tells undo which end
                    // of the line gained or lost its arrow.
                    if (cb.IsChecked == true)
                    {
                        AddToHistory(HistoryCode.Change, HistorySubcode.ArrowAdd, el, cb.Name);
                    }
                    else
                    {
                        AddToHistory(HistoryCode.Change, HistorySubcode.ArrowRemove, el, cb.Name);
                    }
                    el.AddArrow(cb.Name, cb.IsChecked == true);
                }
                else if (cb.Name == "AnchorHandle")
                {
                    var anchor = FindAnchor(node);
                    AddToHistory(HistoryCode.Anchor, HistorySubcode.Handle, anchor);
                    anchor.AsHandle = (bool)cb.IsChecked;
                }
                else if (cb.Name == "CheckBox1" || cb.Name == "CheckBox2")
                {
                    // The two generic checkboxes mean different things per element kind. For a
                    // Path, CheckBox1 sets Closed and CheckBox2 sets Circle. For an Ellipse,
                    // either checkbox sets Circle. None of these changes records history.
                    var el = FindElement(node);
                    if (el is Path)
                    {
                        Path path = (Path)el;
                        if (cb.Name == "CheckBox1")
                        {
                            path.Closed = (bool)cb.IsChecked;
                        }
                        else
                        {
                            path.Circle = (bool)cb.IsChecked;
                        }
                    }
                    else if (el is Ellipse)
                    {
                        Ellipse path = (Ellipse)el;
                        path.Circle = (bool)cb.IsChecked;
                    }
                }
                else if (cb.Name == "TextReadOnly")
                {
                    // The read-only flag of a text entry is set directly, with no history entry.
                    var te = (TextEntry)FindElement(node);
                    te.ReadOnly = (bool)cb.IsChecked;
                }
            }
            else if (sender is ComboBox)
            {
                ComboBox cb = (ComboBox)sender;
                XmlNode node = (XmlNode)cb.DataContext;

                if (cb.Name == "PortName")
                {
                    var port = FindPort(node);
                    // A rename is recorded only when the text really differs, which avoids empty
                    // undo steps. Clearing the name also blanks the row's porttype attribute when
                    // that attribute exists.
                    if (port.Name != cb.Text)
                    {
                        AddToHistory(HistoryCode.Port, HistorySubcode.Rename, port);
                        port.ChangeName(cb.Text, false);
                        if (string.IsNullOrEmpty(cb.Text) && node.Attributes["porttype"] != null)
                        {
                            node.Attributes["porttype"].Value = "";
                        }
                    }
                }
                else if (cb.Name == "AngleMap")
                {
                    var group = (Group)FindElement(node);
                    // Parsing uses the invariant culture, so "90.5" reads the same under any
                    // locale. Text that does not parse leaves the angle unchanged without any
                    // message.
                    if (Double.TryParse(cb.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out double angle))
                    {
                        group.SetAngle(angle);
                    }
                }
            }
            else // Probably a ContentControl
            {
                ContentControl cc = (ContentControl)sender;
                if (cc.Name == "NewColor")
                {
                    // Create new Color
                    TextBox newcolorname = (TextBox)_elementtreeview.FindName("NewColorName");
                    // Whitespace-only input is ignored and leaves the message's visibility
                    // unchanged. Otherwise, a valid name hides the error text and adds the colour,
                    // and an invalid name shows the error text.
                    if (!string.IsNullOrWhiteSpace(newcolorname.Text))
                    {
                        TextBlock messageout = (TextBlock)_elementtreeview.FindName("MessageOut");
                        if (ValidColor(newcolorname.Text))
                        {
                            messageout.Visibility = Visibility.Hidden;
                            AddLocalColor(newcolorname.Text);
                        }
                        else
                        {
                            messageout.Visibility = Visibility.Visible;
                        }
                    }
                }
                else if (cc.Name == "AddLayer")
                {
                    // A new Layer is built over IconPanel and appended to _layers.
                    Layer newlayer = new Layer(IconPanel);
                    _layers.Add(newlayer);
                    // The host rebuilds its layer list on LayerReset, as after a load.
                    if (LayerReset != null)
                        LayerReset(this, new EventArgs());
                }
                else
                {
                    // The remaining commands act on the current layer, which is captured once
                    // here.
                    var layer = _curLayer;
                    if (cc.Name == "Group" || cc.Name == "GroupElements")
                    {
                        if (_grouping.Count == 0)
                        {
                            return;
                        }
                        // The pre-increment numbers each new group uniquely, so the first group
                        // made gets 1.
                        Group newgroup = new Group(++_groupcount);
                        newgroup.Control = this;

                        // If the selected elements have the same parent Group,
                        // remove them from their parent and insert the new Group
                        // at the position of the previous first selected element.
                        Group parentgroup = null;
                        // Each checked element is detached from where it sits: either from its
                        // parent Group, or from the layer, _elements and the XML list. It is then
                        // inserted at index 0 of the new group, so members [a, b, c] end up in the
                        // order [c, b, a]. The Grouping checkbox has already restricted the
                        // selection to siblings, so parentgroup is their shared parent.
                        foreach (var el in _grouping)
                        {
                            el.DataNode.Attributes["IsChecked"].Value = "False";
                            if (el.Parent is Group)
                            {
                                parentgroup = (Group)el.Parent;
                                parentgroup.Remove(el);
                            }
                            else
                            {
                                layer.Children.Remove(el);
                                _elements.Remove(el);
                                _elementlist.RemoveChild(el.DataNode);
                            }
                            if (el is Group)
                            {
                                ((Group)el).Parent = newgroup;
                            }
                            newgroup.Insert(0, el);
                        }
                        // The selection is consumed by grouping; the IsChecked attributes were
                        // already reset in the loop.
                        _grouping.Clear();
                        if (parentgroup != null)
                        {
                            newgroup.Parent = parentgroup;
                        }

                        // History is recorded once the group holds its members, and before the
                        // group is placed in the tree.
                        AddToHistory(HistoryCode.Grouping, HistorySubcode.Group, newgroup);
                        // GetXml builds the group's row from _wholelist. That row goes first in
                        // the parent group's XML, or first in _elementlist and _elements, while
                        // the layer's Children receives the group at its end.
                        var ng = newgroup.GetXml(_wholelist);
                        if (parentgroup != null)
                        {
                            parentgroup.Insert(0, newgroup);
                            parentgroup.DataNode.InsertBefore(ng, parentgroup.DataNode.FirstChild);
                        }
                        else
                        {
                            layer.Children.Add(newgroup);
                            _elements.Insert(0, newgroup);
                            _elementlist.InsertBefore(ng, _elementlist.FirstChild);
                        }
                        // The size is computed only after every member is in place, and then the
                        // list is refreshed.
                        newgroup.CalcSize(true, false);
                        RefreshElements();
                    }
                    else
                    {
                        var node = (System.Xml.XmlNode)cc.DataContext;

                        if (cc.Name == "Ungroup")
                        {
                            // Ungrouping sends the members to the grandparent Group's Members when
                            // the row's parent row is a Group, and otherwise to the layer and
                            // _elements. The node is passed so Ungroup can place them where the
                            // group stood.
                            var oldgroup = (Group)FindElement(node);

                            AddToHistory(HistoryCode.Grouping, HistorySubcode.Ungroup, oldgroup);

                            // If the Group is a member of another Group, its members
                            // go to the the grandparent, otherwise to the Canvas.
                            var parent = node.ParentNode;

                            if (parent.Name == "Group")
                            {
                                var parentgroup = (Group)FindElement(parent);
                                oldgroup.Ungroup(parentgroup, parentgroup.Members, node);
                            }
                            else
                            {
                                oldgroup.Ungroup(layer, _elements, node);
                            }
                            RefreshElements();
                        }
                        else if (cc.Name == "ApplyRepeat")
                        {
                            var group = (Group)FindElement(node);
                            // The five repeat fields are looked up by name in the same StackPanel
                            // as the button. Their raw texts go to ApplyRepeat unparsed, and no
                            // history entry is recorded.
                            var panel = (StackPanel)cc.Parent;
                            var count = (TextBox)panel.FindName("RepeatCount");
                            string count_txt = count.Text;
                            var offx = (TextBox)panel.FindName("XOffset");
                            string xoff_txt = offx.Text;
                            var offy = (TextBox)panel.FindName("YOffset");
                            string yoff_txt = offy.Text;
                            var incx = (TextBox)panel.FindName("DX");
                            string xinc_txt = incx.Text;
                            var incy = (TextBox)panel.FindName("DY");
                            string yinc_txt = incy.Text;

                            group.ApplyRepeat(count_txt, xoff_txt, yoff_txt, xinc_txt, yinc_txt);
                        }
                        else if (cc.Name == "RotateLeft" || cc.Name == "RotateRight")
                        {
                            var el = (Group)FindElement(node);
                            AddToHistory(HistoryCode.Move, (cc.Name == "RotateLeft" ? HistorySubcode.RotateLeft : HistorySubcode.RotateRight), el);

                            // Passing true rotates left and false rotates right; the subcode
                            // recorded above matches the direction.
                            el.Rotate(cc.Name == "RotateLeft");
                        }
                        else if (cc.Name == "FlipX" || cc.Name == "FlipY")
                        {
                            var el = (Group)FindElement(node);
                            AddToHistory(HistoryCode.Move, (cc.Name == "FlipX" ? HistorySubcode.FlipX : HistorySubcode.FlipY), el);

                            // The flag is true for FlipY and false for FlipX.
                            el.Flip(cc.Name == "FlipY");
                        }
                        else if (cc.Name == "ClipButton")
                        {
                            var el = FindElement(node);
                            el.ShowClipElements();
                        }
                        else if (cc.Name == "UpdateButton")
                        {
                            // The element's clip set is rebuilt from the current selection: it is
                            // cleared, each checked element is added, and then the clip is
                            // applied.
                            var el = FindElement(node);
                            el.ClearClipElements();
                            foreach (var member in _grouping)
                            {
                                el.AddClipElement(member);
                            }
                            el.UpdateClip();
                        }
                        else if (node != null && node.ParentNode.Name == "Group")
                        {
                            var group = (Group)FindElement(node.ParentNode);
                            group.ButtonCommand(cc.Name, node);
                        }
                        else
                        {
                            if (cc.Name == "DeletePoint")
                            {
                                // A point row's parent node is the polyline element's row, which
                                // FindElement finds at any depth.
                                var poly = FindElement(node.ParentNode);
                                AddToHistory(HistoryCode.Move, HistorySubcode.Resize, poly);

                                // A point is removed inside its polyline, and the method returns
                                // before the _elements index lookup, which applies only to
                                // top-level rows.
                                poly.DeletePoint(node);
                                return;
                            }
                            var el = (Element)null;
                            var index = 0;
                            if (node != null)
                            {
                                // FindElementIndex gives the row's position in _elements, and the
                                // code relies on _elements and the XML rows keeping the same
                                // order. Without a row, el stays null and index stays 0.
                                index = FindElementIndex(node);
                                el = _elements[index];
                            }
                            // Delete removes the element in this row and also every checked
                            // element; only the single element and the checked members of a group,
                            // which their group deletes, get a history entry.
                            if (cc.Name == "Delete")
                            {
                                // Single element
                                if (el != null)
                                {
                                    // History is recorded first. The element then clears itself
                                    // and its handles, and is removed from all three places:
                                    // _elements by index, the layer canvas, and the XML list.
                                    AddToHistory(HistoryCode.Delete, HistorySubcode.Delete, el);
                                    el.Delete();
                                    el.ShowHandles(false);
                                    _elements.RemoveAt(index);
                                    layer.Children.Remove(el);
                                    _elementlist.RemoveChild(node);
                                }
                                // Group of elements; the row's own element is already removed.
                                foreach (var member in _grouping)
                                {
                                    // The row's own element may also be checked, but it is already
                                    // gone, so it is skipped here.
                                    if (member == el)
                                        continue;
                                    if (member.Parent is Group)
                                    {
                                        ((Group)member.Parent).ButtonCommand("Delete", member.DataNode);
                                        continue;
                                    }
                                    member.Delete();
                                    _elements.Remove(member);
                                    layer.Children.Remove(member);
                                    _elementlist.RemoveChild(member.DataNode);
                                }
                                _grouping.Clear();
                            }
                            else if (cc.Name == "Up")
                            {
                                // The guard makes Up a no-op for the first element. The element
                                // swaps with its predecessor, and its regenerated row is inserted
                                // before the previous Element or Group sibling, skipping any other
                                // nodes. For example, [A, B, C] with Up on C becomes [A, C, B].
                                if (node != null && index > 0)
                                {
                                    AddToHistory(HistoryCode.ZIndex, HistorySubcode.Raise, el);

                                    _elements.RemoveAt(index);
                                    _elements.Insert(index - 1, el);
                                    var prev = PreviousElementNode(node);
                                    _elementlist.RemoveChild(node);
                                    node = el.GetXml(_wholelist);
                                    _elementlist.InsertBefore(node, prev);
                                    RefreshElements();
                                }
                            }
                            else if (cc.Name == "Down")
                            {
                                // This mirrors Up and is a no-op for the last element. For
                                // example, [A, B, C] with Down on A becomes [B, A, C].
                                if (node != null && index < _elements.Count - 1)
                                {
                                    AddToHistory(HistoryCode.ZIndex, HistorySubcode.Lower, el);

                                    _elements.RemoveAt(index);
                                    _elements.Insert(index + 1, el);
                                    var next = NextElementNode(node);
                                    _elementlist.RemoveChild(node);
                                    node = el.GetXml(_wholelist);
                                    _elementlist.InsertAfter(node, next);
                                    RefreshElements();
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Toolbar counterpart of the row handler. It acts on every element in _grouping rather
        /// than on one row, and dispatches on the button's Name.
        /// </summary>
        public void ElementListViewButtonClick2(object sender, RoutedEventArgs e, TreeView tree)
        {
            var button = (System.Windows.Controls.Primitives.ButtonBase)sender;

            if (button.Name == "GroupElements")
            {
                if (_grouping.Count == 0)
                {
                    return;
                }
                Group newgroup = new Group(++_groupcount);
                newgroup.Control = this;

                // If the selected elements have the same parent Group,
                // remove them from their parent and insert the new Group
                // at the position of the previous first selected element.
                Group parentgroup = null;
                // Unlike the row version, this uses Add, so the new group keeps the members in
                // selection order rather than reversed.
                foreach (var el in _grouping)
                {
                    el.DataNode.Attributes["IsChecked"].Value = "False";
                    if (el.Parent is Group)
                    {
                        parentgroup = (Group)el.Parent;
                        parentgroup.Remove(el);
                    }
                    else
                    {
                        _curLayer.Children.Remove(el);
                        _elements.Remove(el);
                        _elementlist.RemoveChild(el.DataNode);
                    }
                    if (el is Group)
                    {
                        ((Group)el).Parent = newgroup;
                    }
                    newgroup.Add(el);
                }
                _grouping.Clear();
                if (parentgroup != null)
                {
                    newgroup.Parent = parentgroup;
                }

                AddToHistory(HistoryCode.Grouping, HistorySubcode.Group, newgroup);
                var ng = newgroup.GetXml(_wholelist);
                if (parentgroup != null)
                {
                    parentgroup.Insert(0, newgroup);
                    parentgroup.DataNode.InsertBefore(ng, parentgroup.DataNode.FirstChild);
                }
                else
                {
                    _curLayer.Children.Add(newgroup);
                    _elements.Insert(0, newgroup);
                    _elementlist.InsertBefore(ng, _elementlist.FirstChild);
                }
                newgroup.CalcSize(true, false);
                RefreshElements();
            }
            else
            if (button.Name == "Up")
            {
                // Each checked element moves up one place in turn, with group members handled by
                // their group. Order matters: selecting B and then C in [A, B, C] gives [B, A, C]
                // and then [B, C, A]. The selection is cleared afterwards.
                foreach (var member in _grouping)
                {
                    var node = member.DataNode;
                    if (member.Parent is Group)
                    {
                        var parentgroup = (Group)member.Parent;
                        parentgroup.ButtonCommand("Up", node);
                    }
                    else
                    {
                        int index = FindElementIndex(node);
                        if (index > 0)
                        {
                            AddToHistory(HistoryCode.ZIndex, HistorySubcode.Raise, member);
                            _elements.RemoveAt(index);
                            _elements.Insert(index - 1, member);
                            var prev = PreviousElementNode(node);
                            _elementlist.RemoveChild(node);
                            node = member.GetXml(_wholelist);
                            _elementlist.InsertBefore(node, prev);
                        }
                    }
                }
                _grouping.Clear();
                RefreshElements();
            }
            else
            if (button.Name == "Down")
            {
                // Each checked element moves down one place in selection order. An element already
                // at the end stays where it is, and group members are delegated to their group.
                foreach (var member in _grouping)
                {
                    var node = member.DataNode;
                    if (member.Parent is Group)
                    {
                        var parentgroup = (Group)member.Parent;
                        parentgroup.ButtonCommand("Down", node);
                    }
                    else
                    {
                        int index = FindElementIndex(node);
                        if (index < _elements.Count - 1)
                        {
                            AddToHistory(HistoryCode.ZIndex, HistorySubcode.Lower, member);

                            _elements.RemoveAt(index);
                            _elements.Insert(index + 1, member);
                            var next = NextElementNode(node);
                            _elementlist.RemoveChild(node);
                            node = member.GetXml(_wholelist);
                            _elementlist.InsertAfter(node, next);
                        }
                    }
                }
                _grouping.Clear();
                RefreshElements();
            }
            else
            if (button.Name == "Delete")
            {
                // The tick is cleared before removal. Top-level elements are removed by index from
                // _elements, from the canvas and from the XML list, while group members are
                // deleted by their own group.
                foreach (var member in _grouping)
                {
                    var node = member.DataNode;
                    node.Attributes["IsChecked"].Value = "False";
                    if (member.Parent is Group)
                    {
                        var parentgroup = (Group)member.Parent;
                        parentgroup.ButtonCommand("Delete", node);
                    }
                    else
                    {
                        int index = FindElementIndex(node);
                        AddToHistory(HistoryCode.Delete, HistorySubcode.Delete, member);
                        member.Delete();
                        member.ShowHandles(false);
                        _elements.RemoveAt(index);

                        _curLayer.Children.Remove(member);
                        _elementlist.RemoveChild(node);
                    }
                }
                _grouping.Clear();
            }
            else
            if (button.Name == "RotLeft" || button.Name == "RotRight" || button.Name == "FlipX" || button.Name == "FlipY")
            {
                // The pivot is the average centre of those members that report one. For example,
                // centres (0,0) and (10,4) give (5,2), and every member then turns or flips about
                // that shared point.
                double mx, my;
                double cx = 0;
                double cy = 0;
                int count = 0;
                foreach (var member in _grouping)
                {
                    if (member.GetCenterPoint(out mx, out my))
                    {
                        cx += mx;
                        cy += my;
                        count++;
                    }
                }
                cx /= (double)count;
                cy /= (double)count;

                // GroupBegin and GroupEnd bracket the per-member Move entries under the button's
                // tooltip, so the whole transform forms one history group.
                AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, (string)button.ToolTip);
                foreach (var member in _grouping)
                {
                    var node = member.DataNode;
                    int i = FindElementIndex(node);
                    AddToHistory(HistoryCode.Move, HistorySubcode.Move, member);
                    member.Modify(button.Name, cx, cy);
                }
                AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd, null, null);
            }
        }
        /// <summary>
        /// Deletes one element chosen on the canvas rather than in the list, locating it by
        /// reference instead of by index. After the label redirect, nothing happens if the object
        /// is not an Element.
        /// </summary>
        private void DeleteObject(BaseObj obj)
        {
            // A Text's label Rectangle, selected by a click on the frame, stands for its Text.
            if (obj is Element && ((Element)obj).OnLabel)
            {
                ((Element)obj).ShowHandles(false);
                obj = (BaseObj)((Element)obj).Parent;
            }
            if (obj is Element)
            {
                AddToHistory(HistoryCode.Delete, HistorySubcode.Delete, obj);
                var el = (Element)obj;
                el.Delete();
                el.ShowHandles(false);
                _elements.Remove(el);
                _curLayer.Children.Remove(el);
                _elementlist.RemoveChild(el.DataNode);
            }
        }
        /// <summary>
        /// Accepts any text that ColorConverter.ConvertFromString parses, such as "Red" or
        /// "#FF0000". Any exception counts as invalid.
        /// </summary>
        private bool ValidColor(string colorname)
        {
            try
            {
                var col = (Color)ColorConverter.ConvertFromString(colorname);
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Walks forward through the siblings and skips any node not named Element or Group. Down
        /// uses the result as the anchor for InsertAfter.
        /// </summary>
        internal XmlNode NextElementNode(XmlNode node)
        {
            while (node != null)
            {
                var next = node.NextSibling;
                if (next.Name == "Element" || next.Name == "Group")
                {
                    return next;
                }
                node = next;
            }
            return null;
        }
        /// <summary>
        /// Backward mirror of NextElementNode, used as the anchor for InsertBefore when an element
        /// moves up.
        /// </summary>
        internal XmlNode PreviousElementNode(XmlNode node)
        {
            while (node != null)
            {
                var prev = node.PreviousSibling;
                if (prev.Name == "Element" || prev.Name == "Group")
                {
                    return prev;
                }
                node = prev;
            }
            return null;
        }
        /// <summary>
        /// Handles buttons inside a port row. The radio button captions In, Both and Out are turned
        /// into the codes "0", "-1" and "1" for ChangeIOType.
        /// </summary>
        public void PortListViewButtonClick(object sender, RoutedEventArgs e)
        {
            var btn = (System.Windows.Controls.Primitives.ButtonBase)sender;

            Port port = null;
            var node = (System.Xml.XmlNode)btn.DataContext;
            if (node != null)
            {
                port = FindPort(node);
            }

            // Change of IOType
            if (btn is RadioButton && port != null)
            {
                AddToHistory(HistoryCode.Port, HistorySubcode.IOtype, port);
                var radiobtn = (RadioButton)btn;
                string iotype = (string)radiobtn.Content;
                if (iotype == "In")
                {
                    iotype = "0";
                }
                else if (iotype == "Both")
                {
                    iotype = "-1";
                }
                else // "Out"
                {
                    iotype = "1";
                }
                port.ChangeIOType(iotype);
                // The row is removed and reinserted at the same place, before its old next sibling
                // or at the end, so the port order is unchanged.
                var nextnode = node.NextSibling;
                _portlist.RemoveChild(node);
                if (nextnode != null)
                {
                    _portlist.InsertBefore(node, nextnode);
                }
                else
                {
                    _portlist.AppendChild(node);
                }
            }
            else if (btn.Name == "DeletePort")
            {
                DeletePort(node, port);
            }
        }
        public void PortListViewButtonClick2(object sender, RoutedEventArgs e, ListView list)
        {
            var button = (System.Windows.Controls.Primitives.ButtonBase)sender;
            // Delete acts on the first checked row and then stops, because DeletePort itself
            // removes every other checked row. The rotate commands instead apply to each checked
            // port, with no history entry.
            foreach (System.Xml.XmlNode node in list.Items)
            {
                if (node.Attributes["IsChecked"].Value == "True")
                {
                    var port = FindPort(node);
                    if (button.Name == "DeletePort")
                    {
                        DeletePort(node, port);
                        break;
                    }
                    else if (button.Name == "RotateLeft" || button.Name == "RotateRight")
                    {
                        int dir = 0;
                        if (button.Name == "RotateLeft")
                        {
                            // A left rotation passes 1 and a right rotation passes 0 to
                            // ChangeAttrib.
                            dir = 1;
                        }
                        else if (button.Name == "RotateRight")
                        {
                            dir = 0;
                        }
                        port.ChangeAttrib(dir);
                    }
                }
            }
        }
        /// <summary>
        /// Removes the given port and then every checked port, each from _ports, IconPanel and the
        /// XML list, with one history entry each. A deleted port that is the current one is
        /// deselected first.
        /// </summary>
        private void DeletePort(XmlNode node, Port port)
        {
            // Delete Port
            if (port != null)
            {
                if (port == _curport)
                {
                    SetCurrent(null);
                }
                AddToHistory(HistoryCode.Port, HistorySubcode.Delete, port);
                _ports.Remove(port);
                IconPanel.Children.Remove(port);
                _portlist.RemoveChild(node);
            }
            int i = _portlist.ChildNodes.Count;
            // Scanning backwards means RemoveChild does not shift the rows that are still to be
            // visited. The given row was already removed, so it is not seen again.
            for (int j = i - 1; j >= 0; j--)
            {
                var node2 = _portlist.ChildNodes[j];
                if (node2.Attributes["IsChecked"].Value == "True")
                {
                    var port2 = FindPort(node2);
                    if (port2 != null)
                    {
                        if (port2 == _curport)
                        {
                            SetCurrent(null);
                        }
                        AddToHistory(HistoryCode.Port, HistorySubcode.Delete, port2);
                        _ports.Remove(port2);
                        IconPanel.Children.Remove(port2);
                        _portlist.RemoveChild(node2);
                    }
                }
            }
        }
        public void AnchorListViewButtonClick(object sender, RoutedEventArgs e)
        {
            var btn = (System.Windows.Controls.Primitives.ButtonBase)sender;

            // View the xml node of this Anchor
            var node = (XmlNode)btn.DataContext;

            // Get the index of this node
            var parent = node.ParentNode;
            int index = 0;
            // The row's position among its siblings is used as the index into _anchors, which
            // assumes both keep the same order.
            foreach (XmlNode x in parent.ChildNodes)
            {
                if (x.Equals(node))
                {
                    break;
                }
                index++;
            }
            var anchor = _anchors[index];

            if (btn.Name == "Delete")
            {
                // Deletion removes the anchor from the list, the panel and the XML rows together,
                // so the two orders stay matched.
                AddToHistory(HistoryCode.Anchor, HistorySubcode.Delete, anchor);
                anchor.Delete();
                _anchors.RemoveAt(index);
                IconPanel.Children.Remove(anchor);
                _anchorlist.RemoveChild(node);
            }
            else if (btn.Name == "Apply")
            {
                // Anchor values are valid: reset param strings
                anchor.ResetAnimation();

                // Apply resets the animation and then reapplies each axis whose parameter is
                // non-empty, using that axis's converter text. It records no history.
                string xmember = (string)node.Attributes["xparam"].Value;
                if (!string.IsNullOrEmpty(xmember))
                {
                    string xconv = (string)node.Attributes["xconv"].Value;
                    anchor.SetValue("xparam", xmember, xconv);
                }
                string ymember = (string)node.Attributes["yparam"].Value;
                if (!string.IsNullOrEmpty(ymember))
                {
                    string yconv = (string)node.Attributes["yconv"].Value;
                    anchor.SetValue("yparam", ymember, yconv);
                }
            }
        }
    }
}

/*
 * Handles mouse input for an icon-drawing canvas and keeps the XML attribute and gradient lists
 * that the canvas uses. A left press in an insert mode either starts a preview shape on the
 * current layer or drops a port, anchor, label or icon at once. The matching left release turns
 * the preview into a lasting element, or it commits a drag or resize and records it in the undo
 * history. A right release finishes or cancels multi-click shapes, and the wheel zooms or scrolls.
 * The fields _inInsert, _dragElement, _tempPath, _current, _inDrag and _inResize carry this state
 * from press to release. The rest of the file loads the render transform and resource XML, keeps
 * _wholelist in step with the gradient names, and builds WPF gradient brushes from XML,
 * registering animated ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml;
using System.Xml.Serialization;

namespace IconCtrl
{
    public partial class IconCtrl : UserControl
    {
        /// <summary>
        /// Handles the MouseLeftButtonUp event of the IconCtrl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs" /> instance containing the event data.</param>
        private void IconCtrl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A port drag ends before any other release handling: the dragged port becomes the
            // current port, SetAttrib is called on it, and the drag reference is cleared so the
            // next release does not repeat this.
            if (_dragport != null) //dropping a port.
            {
                _curport = _dragport;
                _dragport.SetAttrib();
                _dragport = null;
            }
            // While an item is dragged, its offset is held in a TranslateTransform. A Group keeps
            // that transform as the third child of its TransformGroup, and every other item keeps
            // it as the first, so the index must match how each type builds its transform group.
            if (_inDrag)
            {
                TransformGroup transformGroup = _current.RenderTransform as TransformGroup;
                int index = (_current is Group) ? 2 : 0;
                TranslateTransform translateTransform = (TranslateTransform)transformGroup.Children[index];
                double x = translateTransform.X;
                double y = translateTransform.Y;
                // Only a real displacement records history and commits the new coordinates. A
                // click with no movement skips this block but still ends the drag below.
                if (x != 0 || y != 0)
                {
                    // The history code follows the item type: Anchor and LabelAt have their own
                    // codes, and everything else is logged as a generic Move.
                    if (_current is Anchor)
                    {
                        AddToHistory(HistoryCode.Anchor, HistorySubcode.Move, _current);
                    }
                    else if (_current is LabelAt)
                    {
                        AddToHistory(HistoryCode.Label, HistorySubcode.Move, _current);
                    }
                    else
                    {
                        AddToHistory(HistoryCode.Move, HistorySubcode.Move, _current);
                    }
                    // The history entry is added before Move changes the data info. Move then
                    // applies the (x, y) offset to the stored data.
                    _current.Move(x, y); //update data info
                    if (_current is Element)
                    {
                        (_current as Element).UpdateClipping();
                    }
                    // A moved child can change the extent of its enclosing Group, so the group
                    // recomputes its size.
                    if (_current.Parent is Group)
                    {
                        (_current.Parent as Group).CalcSize(false, false);
                    }
                }
                // EndMove runs for anchors and labels even when the offset was zero, so whatever
                // they do at the end of a move happens on every drag release.
                if (_current is Anchor)
                {
                    (_current as Anchor).EndMove();
                }
                else if (_current is LabelAt)
                {
                    (_current as LabelAt).EndMove();
                }
                // An element placed on a label belongs to a Text parent, and that parent is told
                // the move ended.
                if (_current is Element && (_current as Element).OnLabel)
                {
                    Text txt = _current.Parent as Text;
                    txt.EndMove(this);
                }
                // The drag flag is cleared and the port locator is reset, so the next press starts
                // fresh.
                _inDrag = false;
                _portlocator.Reset();
            }
            // A resize ends with the handle that was grabbed. The element's handles are then
            // redrawn to the new bounds, and a Text parent is told about the resize.
            if (_inResize)
            {
                (_current as Element).EndResize(_handle);
                (_current as Element).RefreshHandles();
                if ((_current as Element).OnLabel)
                {
                    Text txt = _current.Parent as Text;
                    txt.Resized();
                }
                _inResize = false;
                _portlocator.Reset();
            }
            // Polygon, Polyline and PolyCurve are left out because they are built by repeated
            // clicks and are finished by the right-button release handler.
            if (_inInsert != null && _inInsert != "Polygon" && _inInsert != "Polyline" && _inInsert != "PolyCurve") // end the insertion of an element
            {
                Point p2 = e.GetPosition(IconPanel);
                Point p3 = e.GetPosition(this);
                // The distance is measured in IconCtrl coordinates against the press point, as
                // horizontal plus vertical change. For example, a press at (100,100) and a release
                // at (104,103) gives 4+3=7, which is under 10, so the action counts as a click. A
                // click discards drag shapes, and only a click creates Text, TextBox or Cloud.
                bool cancelnew = Math.Abs(p3.X - _insertPos.X) + Math.Abs(p3.Y - _insertPos.Y) < 10;
                // The preview shape is always taken off the layer. On a real drag, the new element
                // is built from the preview's geometry.
                _curLayer.Children.Remove(_dragElement);
                Element newelement = null;
                if (!cancelnew)
                {
                    // A Line is built from the preview WPF Line. Rectangle and Ellipse are built
                    // from the multi-point preview polyline.
                    if (_inInsert == "Line")
                    {
                        System.Windows.Shapes.Line line = (System.Windows.Shapes.Line)_dragElement;
                        newelement = new Line(line);
                    }
                    else if (_inInsert == "Rectangle")
                    {
                        System.Windows.Shapes.Polyline poly = (System.Windows.Shapes.Polyline)_dragElement;
                        newelement = new Rectangle(poly);
                    }
                    else if (_inInsert == "Ellipse")
                    {
                        System.Windows.Shapes.Polyline poly = (System.Windows.Shapes.Polyline)_dragElement;
                        newelement = new Ellipse(poly);
                    }
                    else if (_inInsert == "Path" || _inInsert == "Path2")
                    {
                        // The flag passed to Path tells whether the mode was Path2. The light gray
                        // Path preview drawn during the drag is removed because the real Path
                        // replaces it.
                        System.Windows.Shapes.Polyline poly = (System.Windows.Shapes.Polyline)_dragElement;
                        newelement = new Path(poly, _inInsert == "Path2");
                        if (_tempPath != null)
                        {
                            _curLayer.Children.Remove(_tempPath);
                            _tempPath = null;
                        }
                    }
                }
                else
                {
                    // GetPoint turns the IconPanel position into IconCtrl coordinates. Both text
                    // variants are placed at the click point.
                    if (_inInsert == "TextBox" || _inInsert == "Text")
                    {
                        double x; //IconCtrl coordinate
                        double y;
                        GetPoint(p2, out x, out y);
                        if (_inInsert == "TextBox")
                        {
                            newelement = new TextEntry(x, y);
                        }
                        else
                        {
                            newelement = new Text(this, null, x, y, _hysysicon, false);
                        }
                    }
                    else if (_inInsert == "Cloud")
                    {
                        double x; //IconCtrl coordinate
                        double y;
                        GetPoint(p2, out x, out y);
                        // A Cloud gets its own Text at the same point. The Text is added as an
                        // element before the cloud, and the cloud is then added below as the new
                        // element.
                        Cloud cloud = new Cloud(x, y);
                        Text text = new Text(this, null, x, y, false, true);
                        cloud.AddText(text);
                        AddElement(text);
                        newelement = cloud;
                    }
                }
                // Each new element is added and also made current. A plain Text gets keyboard
                // focus so the user can type into it at once.
                if (newelement != null)
                {
                    AddElement(newelement); //add it
                    SetCurrent(newelement); //make it current same time as selecting a new element
                    if (_inInsert == "Text")
                    {
                        (newelement as Text).SetFocus();
                    }
                }
                else
                {
                    // When no element was made, the preview is removed again and any Path preview
                    // is dropped.
                    _curLayer.Children.Remove(_dragElement); //delete the shape
                    if (_tempPath != null)
                    {
                        _curLayer.Children.Remove(_tempPath);
                        _tempPath = null;
                    }
                }
                // Port mode stays on after a release, so several ports can be dropped with
                // successive clicks. Every other mode that reaches this point is ended through
                // CancelInsert.
                if (_inInsert != "Port")
                {
                    CancelInsert();
                }
            }
        }

        /// <summary>
        /// Handles the MouseLeftButtonDown2 event of the IconCtrl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs" /> instance containing the event data.</param>
        private void IconCtrl_MouseLeftButtonDown2(object sender, MouseButtonEventArgs e)
        {
            // Each left press also raises a "MouseEvent" notification for outside listeners.
            FireEvent("MouseEvent", "LeftButtonDown");
        }

        /// <summary>
        /// Handles the MouseLeftButtonUp2 event of the IconCtrl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs" /> instance containing the event data.</param>
        private void IconCtrl_MouseLeftButtonUp2(object sender, MouseButtonEventArgs e)
        {
            FireEvent("MouseEvent", "LeftButtonUp");
            // Releasing the left button closes the popup menu if one exists.
            if (m_menupopup != null)
            {
                m_menupopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Cancels the insert.
        /// </summary>
        private void CancelInsert()
        {
            // Clears the insert mode and the preview reference, restores the arrow cursor and
            // announces that insert mode is off. The preview shape itself is not removed here; the
            // release handlers remove it from the layer before they call this.
            _inInsert = null; //cancel inserting a new element
            _dragElement = null; //null this pointer
            Cursor = Cursors.Arrow;
            FireEvent("Insert", "off");
        }

        /// <summary>
        /// Handles the MouseLeftButtonDown event of the IconCtrl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs" /> instance containing the event data.</param>
        private void IconCtrl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // p is the layer that receives the preview shapes.
            Canvas p = _curLayer;
            // A press deselects the current item unless a drag or resize is already flagged, so
            // those operations keep their target.
            if (!_inDrag && !_inResize) //null current
            {
                SetCurrent(null);
            }
            bool UseShift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            bool UseCtrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            Point p2 = e.GetPosition(IconPanel);
            if (_inInsert != null)
            {
                // The press point is stored in IconCtrl coordinates so the left release can tell a
                // click from a drag using the 10-unit threshold.
                _insertPos = e.GetPosition(this);
                double x; //IconCtrl coordinate
                double y;
                GetPoint(p2, out x, out y);
                // A Line starts with zero length at the press point, and its second end is
                // stretched as the mouse drags.
                if (_inInsert == "Line") //create a new element
                {
                    System.Windows.Shapes.Line newline = new System.Windows.Shapes.Line();
                    newline.X1 = x;
                    newline.Y1 = y;
                    newline.X2 = x;
                    newline.Y2 = y;
                    newline.Stroke = Brushes.Black;
                    _dragElement = newline; //keep its pointer for dragging
                    p.Children.Add(newline);
                }
                else if (_inInsert == "Rectangle" || _inInsert == "Ellipse" || _inInsert == "Path" || _inInsert == "Path2")
                {
                    // Rectangle and Ellipse previews start as a five-point polyline collapsed onto
                    // the press point. Path and Path2 get a sixth point and a light gray stroke,
                    // and a Path built from the same polyline is layered on top as _tempPath.
                    System.Windows.Shapes.Polyline poly = new System.Windows.Shapes.Polyline();
                    poly.Points.Add(new Point(x, y));
                    poly.Points.Add(new Point(x, y));
                    poly.Points.Add(new Point(x, y));
                    poly.Points.Add(new Point(x, y));
                    poly.Points.Add(new Point(x, y));
                    if (_inInsert == "Path" || _inInsert == "Path2")
                    {
                        poly.Points.Add(new Point(x, y));
                        poly.Stroke = Brushes.LightGray;
                    }
                    else
                    {
                        poly.Stroke = Brushes.Black;
                    }
                    _dragElement = poly; //keep its pointer for dragging
                    p.Children.Add(poly);
                    if (_inInsert == "Path" || _inInsert == "Path2")
                    {
                        _tempPath = new Path(poly);
                        p.Children.Add(_tempPath);
                    }
                }
                else if (_inInsert == "Polygon")
                {
                    // The first Polygon click creates two points: a fixed one and a trailing one.
                    // Each later click appends another point. The right release drops the trailing
                    // point and creates the polygon.
                    if (_dragElement != null) //continual click-release for Polygons
                    {
                        System.Windows.Shapes.Polygon poly = (System.Windows.Shapes.Polygon)_dragElement;
                        poly.Points.Add(new Point(x, y));
                    }
                    else
                    {
                        System.Windows.Shapes.Polygon poly = new System.Windows.Shapes.Polygon();
                        poly.Points.Add(new Point(x, y));
                        poly.Points.Add(new Point(x, y));
                        poly.Stroke = Brushes.Black;
                        _dragElement = poly; //keep its pointer for dragging
                        p.Children.Add(poly);
                    }
                }
                else if (_inInsert == "Polyline" || _inInsert == "PolyCurve")
                {
                    // Polyline and PolyCurve use the same two-point start and append-per-click
                    // scheme as Polygon, and they are finished by a right release.
                    if (_dragElement != null) //continual click-release for Polylines
                    {
                        System.Windows.Shapes.Polyline poly = (System.Windows.Shapes.Polyline)_dragElement;
                        poly.Points.Add(new Point(x, y));
                    }
                    else
                    {
                        System.Windows.Shapes.Polyline poly = new System.Windows.Shapes.Polyline();
                        poly.Points.Add(new Point(x, y));
                        poly.Points.Add(new Point(x, y));
                        poly.Stroke = Brushes.Black;
                        _dragElement = poly; //keep its pointer for dragging
                        p.Children.Add(poly);
                    }
                }
                else if (_inInsert == "Port") //drop it here
                {
                    // Ports are made visible before the drop. The counter is only ever increased
                    // here, and it feeds both the name and the index. For example, after p1, p2
                    // and p3, with p3 then deleted, the next drop is named p4.
                    FireEvent("TogglePort", "on");
                    TogglePorts(true);
                    _portcounter++; //build from scratch if it is deleted
                    Port port = new Port(x, y, this, "p" + _portcounter.ToString(), _portcounter);
                    _ports.Add(port); //collection
                    AddToHistory(HistoryCode.Port, HistorySubcode.Add, port);
                    // The port's XML goes into the port list of _wholelist before it is rendered
                    // and added to the panel.
                    _portlist.AppendChild(port.GetXml(_wholelist)); //add to port list (Xml)
                    port.Render(false, true); //add at the end to allow port order
                    IconPanel.Children.Add(port);
                }
                else if (_inInsert == "Anchor") //anchor for Wormhole Attach
                {
                    // The counter is incremented before it is used, so the first anchor is named
                    // a1.
                    Anchor anchor = new Anchor(x, y, this, "a" + (++_anchorcounter).ToString());
                    _anchors.Add(anchor); //collection
                    AddToHistory(HistoryCode.Anchor, HistorySubcode.Add, anchor);
                    _anchorlist.AppendChild(anchor.GetXml(_wholelist)); //add to anchor list (Xml)
                    anchor.Render(true);
                    IconPanel.Children.Add(anchor);
                }
                else if (_inInsert == "Label")
                {
                    // A second Label drop does nothing while _label is set. After a successful
                    // drop, the cursor and the insert notification are reset here. The mode itself
                    // stays set until CancelInsert runs on release.
                    if (_label == null) //only one "label" allowed
                    {
                        FireEvent("TogglePort", "on");
                        TogglePorts(true);
                        _label = new LabelAt(x, y, this);
                        _label.Render(true);
                        AddToHistory(HistoryCode.Label, HistorySubcode.Add, _label);
                        IconPanel.Children.Add(_label);
                        Cursor = Cursors.Arrow;
                        FireEvent("Insert", "off"); //only one Label at at time
                    }
                }
                else if (_inInsert == "Icon") //drop it here
                {
                    // The icon mode ends after a single drop, as CancelInsert ends every insert.
                    LoadComponent(_insertIcon, x, y);
                    CancelInsert();
                }
            }
            else //null _inInsert, (re)current may be set here
            {
                // With no insert mode, the press point is stored as both the current point and the
                // drag start, in IconPanel coordinates.
                _curX = p2.X;
                _curY = p2.Y;
                _startX = p2.X;
                _startY = p2.Y;
                if (_current != null)
                {
                    // For a current item, its base point is read. For an Element, both the start
                    // point and the base point are converted back with RevConvCoord so they match
                    // the element's own coordinates.
                    _current.GetBasePoint(out _baseX, out _baseY);
                    if (_current is Element)
                    {
                        Element elmt = (Element)_current;
                        elmt.RevConvCoord(ref _startX, ref _startY);
                        elmt.RevConvCoord(ref _baseX, ref _baseY);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the MouseRightButtonUp event of the IconCtrl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs" /> instance containing the event data.</param>
        private void IconCtrl_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A right release finishes a multi-click shape. The preview is removed first, and a
            // lasting element is made only if enough points exist.
            if (_inInsert == "Polygon" || _inInsert == "Polyline" || _inInsert == "PolyCurve")
            {
                if (_dragElement != null)
                {
                    _curLayer.Children.Remove(_dragElement); //remove the original one first
                    if (_inInsert == "Polyline")
                    {
                        System.Windows.Shapes.Polyline poly = (System.Windows.Shapes.Polyline)_dragElement;
                        // A Polyline needs more than one point before the trailing point is
                        // removed. For example, three clicks give 2+1+1=4 points; removing the
                        // trailing one leaves three vertices.
                        if (poly.Points.Count > 1)
                        {
                            poly.Points.RemoveAt(poly.Points.Count - 1);
                            Polyline newelmt = new Polyline(poly);
                            AddElement(newelmt); //add it
                            SetCurrent(newelmt); //make it current same time as selecting a new element
                        }
                    }
                    else if (_inInsert == "PolyCurve")
                    {
                        System.Windows.Shapes.Polyline poly = (System.Windows.Shapes.Polyline)_dragElement;
                        // A PolyCurve needs more than three points before the trailing point is
                        // removed. A shorter one is discarded.
                        if (poly.Points.Count > 3)
                        {
                            poly.Points.RemoveAt(poly.Points.Count - 1);
                            PolyCurve newelmt = new PolyCurve(poly);
                            AddElement(newelmt); //add it
                            SetCurrent(newelmt); //make it current same time as selecting a new element
                        }
                    }
                    else
                    {
                        System.Windows.Shapes.Polygon polygon = (System.Windows.Shapes.Polygon)_dragElement;
                        // A Polygon needs more than two points before the trailing point is
                        // removed. A shorter one is discarded.
                        if (polygon.Points.Count > 2)
                        {
                            polygon.Points.RemoveAt(polygon.Points.Count - 1);
                            Polygon newelmt = new Polygon(polygon);
                            AddElement(newelmt); //add it
                            SetCurrent(newelmt); //make it current same time as selecting a new element
                        }
                    }
                }
                // The insert ends whether or not an element was made. Marking the event handled
                // stops it from being processed further along its route.
                CancelInsert();
                e.Handled = true;
            }
            else if (_inInsert != null)
            {
                // In any other insert mode, a right release just cancels the insert.
                CancelInsert();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The wheel scrolls or zooms. Shift scrolls horizontally, Ctrl scrolls vertically, and
        /// with no modifier the view zooms about the cursor by 1.1 per notch up or 1/1.1 per notch
        /// down. Two notches up zoom by 1.21. A zero delta does nothing, yet the event is still
        /// marked handled so the parent does not scroll.
        /// </summary>
        private void IconCtrl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Point p = e.GetPosition(this);
            bool UseShift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            bool UseCtrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            if (e.Delta < 0)
            {
                if (UseShift)
                    Scroll(-10, 0);
                else if (UseCtrl)
                    Scroll(0, 10);
                else
                    Zoom(1.0 / 1.1, p);
            }
            else if (e.Delta > 0)
            {
                if (UseShift)
                    Scroll(10, 0);
                else if (UseCtrl)
                    Scroll(0, -10);
                else
                    Zoom(1.1, p);
            }
            e.Handled = true;
        }

        private void IconCtrl_Loaded(object sender, RoutedEventArgs e)
        {
            // _bLoaded records that Loaded has run.
            _bLoaded = true;
            // With KBase set, the @Color and @CColor attribute entries are renamed to their
            // display names.
            if (KBase)
            {
                AdjustWholeList();
            }
            // When hosted directly in a ScrollViewer, scroll changes redraw the scale.
            if (this.Parent is ScrollViewer)
            {
                ScrollViewer scr = (ScrollViewer)this.Parent;
                scr.ScrollChanged += new ScrollChangedEventHandler(scrview_ScrollChanged);
            }
            // The root transform scales first and then translates. The translation uses _bx and
            // _by when either one is non-zero; otherwise it centres the origin in the control.
            TransformGroup transformGroup = new TransformGroup();
            // An icon loaded with the flip flag keeps a negative ScaleY.
            transformGroup.Children.Add(new ScaleTransform(_scale, _hysysicon ? -_scale : _scale));
            if (_bx != 0 || _by != 0)
            {
                transformGroup.Children.Add(new TranslateTransform(_bx, _by));
            }
            else
            {
                transformGroup.Children.Add(new TranslateTransform(ActualWidth / 2.0, ActualHeight / 2.0)); //inside Scrollview
            }
            // On a PFS sheet, a third, zero translation is added to the group.
            if (_onPfs) //on PFS sheet
            {
                transformGroup.Children.Add(new TranslateTransform(0, 0));
            }
            RootPanel.RenderTransform = transformGroup;
            // The attribute and metadata documents are loaded only when they are not already set,
            // so a repeated Loaded event does not reload them.
            if (_attrib == null)
            {
                _attrib = new XmlDocument();
                string xml = Properties.Resources.Attributes;
                _attrib.LoadXml(xml);
            }
            if (_adsmap == null)
            {
                Assembly assm = Assembly.GetExecutingAssembly();
                // The metadata XML is read from an embedded manifest resource, and the reader is
                // disposed after the text is loaded.
                Stream stream = assm.GetManifestResourceStream("IconCtrl.Ads-Metadata.xml");
                using (StreamReader reader = new StreamReader(stream))
                {
                    _adsmap = new XmlDocument();
                    _adsmap.LoadXml(reader.ReadToEnd());
                }
            }
            // The context menu bindings read their properties from the attribute document's root
            // element.
            IconPanel.DataContext = _attrib.DocumentElement; //setup ContextMenu properties
            LoadDefaultGradients();
            // On PFS, setup stops here. The grid, parameter editor, port locator and background
            // context menu are not created.
            if (_onPfs) //separated from IconCtrl in PFS direct file access
            {
                return;
            }
            SetupGrid();
            _parametereditor = new ParameterEditor(_parameterfield, _adsmodelmap, _attrib, _adsmap, this);
            _portlocator = new PortLocator(IconPanel);
            ContextMenu = this.Resources["BackgroundMenu"] as ContextMenu; //Context menu on background
            // Both undo and redo are reported as cleared once the control is loaded.
            FireEvent("History", "UndoClear");
            FireEvent("History", "RedoClear");
        }

        private void scrview_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The scale is rebuilt on each scroll only while _scaleon is set.
            if (_scaleon)
                SetupScale();
        }
        /// <summary>
        /// Gets the gradients content from the Gradients resource.
        /// </summary>
        public string GradientsData
        {
            get { return Properties.Resources.Gradients; }
        }

        /// <summary>
        /// Loads the built-in gradients when none are set.
        /// </summary>
        private void LoadDefaultGradients()
        {
            // The built-in gradients are loaded only when no gradients node has been set, so a
            // node assigned earlier is kept.
            if (_gradientsnode == null) //default gradient
            {
                XmlDocument gradientdocument = new XmlDocument();
                gradientdocument.LoadXml(Properties.Resources.Gradients);
                _gradientsnode = gradientdocument.DocumentElement;
            }
        }

        /// <summary>
        /// Builds a fresh _wholelist document from a fixed skeleton. It holds the fixed Stroke,
        /// Fill and StrokeThickness choices, plus empty sections for elements, ports, port names,
        /// anchors, commands and names. The cached node fields all point into this document, so
        /// replacing _wholelist elsewhere would leave them pointing at the old one.
        /// </summary>
        private void SetupWholeList()
        {
            string wholeelmt = "<Root>";
            wholeelmt += "<Visibility>----</Visibility>";
            wholeelmt += "<Parameter>----</Parameter>";
            wholeelmt += "<DashMotion>----</DashMotion>";
            wholeelmt += "<Attributes>";
            wholeelmt += "<Stroke>None</Stroke>";
            wholeelmt += "<Stroke>@Color</Stroke>";
            wholeelmt += "<Stroke>@CColor</Stroke>";
            wholeelmt += "<Fill>None</Fill>";
            wholeelmt += "<Fill>@Color</Fill>";
            wholeelmt += "<Fill>@CColor</Fill>";
            wholeelmt += "<Fill>Transparent</Fill>";
            wholeelmt += "<Fill>Vertical</Fill>";
            wholeelmt += "<Fill>Horizontal</Fill>";
            wholeelmt += "<Fill>Sphere</Fill>";
            wholeelmt += "<Fill>Top Half Sphere</Fill>";
            wholeelmt += "<Fill>Bottom Half Sphere</Fill>";
            wholeelmt += "<Fill>Left Half Sphere</Fill>";
            wholeelmt += "<Fill>Right Half Sphere</Fill>";
            wholeelmt += "<StrokeThickness>0.2</StrokeThickness>";
            wholeelmt += "<StrokeThickness>0.5</StrokeThickness>";
            wholeelmt += "<StrokeThickness>1</StrokeThickness>";
            wholeelmt += "<StrokeThickness>2</StrokeThickness>";
            wholeelmt += "<StrokeThickness>3</StrokeThickness>";
            wholeelmt += "<StrokeThickness>4</StrokeThickness>";
            wholeelmt += "<StrokeThickness>5</StrokeThickness>";
            wholeelmt += "</Attributes>";
            wholeelmt += "<Elements></Elements>";
            wholeelmt += "<Ports></Ports>";
            wholeelmt += "<PortTypes></PortTypes>";
            wholeelmt += "<InPortNames></InPortNames>";
            wholeelmt += "<OutPortNames></OutPortNames>";
            wholeelmt += "<BiPortNames></BiPortNames>";
            wholeelmt += "<Anchors></Anchors>";
            wholeelmt += "<Commands></Commands>";
            wholeelmt += "<Names></Names>";
            wholeelmt += "</Root>";
            _wholelist = new XmlDocument();
            _wholelist.LoadXml(wholeelmt);
            _attributelist = _wholelist.SelectSingleNode("/Root/Attributes");
            _elementlist = _wholelist.SelectSingleNode("/Root/Elements");
            _portlist = _wholelist.SelectSingleNode("/Root/Ports");
            _porttypelist = _wholelist.SelectSingleNode("/Root/PortTypes");
            _inportnamelist = _wholelist.SelectSingleNode("/Root/InPortNames");
            _outportnamelist = _wholelist.SelectSingleNode("/Root/OutPortNames");
            _biportnamelist = _wholelist.SelectSingleNode("/Root/BiPortNames");
            _anchorlist = _wholelist.SelectSingleNode("/Root/Anchors");
            _commandlist = _wholelist.SelectSingleNode("/Root/Commands");
            _namelist = _wholelist.SelectSingleNode("/Root/Names");
            // Insertion notifications are hooked on the owner document of the element list, which
            // is _wholelist itself.
            _elementlist.OwnerDocument.NodeInserted += new XmlNodeChangedEventHandler(OwnerDocument_NodeInserted);
        }

        private void AdjustWholeList()
        {
            // The same relabelling is applied to Stroke entries and then to Fill entries.
            // "Default" and "Other..." are later kept by LoadGradientsList.
            XmlNodeList nl = _attributelist.SelectNodes("Stroke");
            foreach (XmlNode node in nl) //replace "@Color" by "Default" and "@CColor" by "Other..."
            {
                if (node.InnerText == "@Color")
                    node.InnerText = "Default";
                else if (node.InnerText == "@CColor")
                    node.InnerText = "Other...";
            }
            nl = _attributelist.SelectNodes("Fill");
            foreach (XmlNode node in nl) //replace "@Color" by "Default" and "@CColor" by "Other..."
            {
                if (node.InnerText == "@Color")
                    node.InnerText = "Default";
                else if (node.InnerText == "@CColor")
                    node.InnerText = "Other...";
            }
        }

        /// <summary>
        /// Adds the color to Stroke and Fill sections in _wholelist.
        /// </summary>
        /// <param name="color">The color.</param>
        private void AddWholeList(string color)
        {
            // Only the Stroke section is checked. When no Stroke has this text, the color is
            // appended as both a Stroke and a Fill entry, so both lists gain it together.
            XmlNode attrib0 = _attributelist.SelectSingleNode("Stroke[text()='" + color + "']");
            if (attrib0 == null)
            {
                XmlElement newnode = _wholelist.CreateElement("Stroke");
                newnode.InnerText = color;
                _attributelist.AppendChild(newnode);
                newnode = _wholelist.CreateElement("Fill");
                newnode.InnerText = color;
                _attributelist.AppendChild(newnode);
            }
        }

        private void OwnerDocument_NodeInserted(object sender, XmlNodeChangedEventArgs e)
        {
            XmlElement eml = e.Node as XmlElement;
        }

        private void CleanElementList()
        {
            // The loop runs backwards so that removing a child does not shift the indices still to
            // be visited. Only Element and Group children are removed, and the name list is then
            // emptied completely.
            int count = _elementlist.ChildNodes.Count;
            for (int i = count - 1; i >= 0; i--)
            {
                XmlNode node = _elementlist.ChildNodes[i];
                if (node.Name == "Element" || node.Name == "Group")
                {
                    _elementlist.RemoveChild(node);
                }
            }
            _namelist.RemoveAll();
        }
        /// <summary>
        /// Adds the animated gradient.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="brush">The brush.</param>
        /// <param name="animbrushes">The animbrushes.</param>
        /// <param name="animparams">The animparams.</param>
        public void AddAnimatedGradient(string name, GradientBrush brush, AnimatedBrush[] animbrushes,
            XmlNode[] animparams)
        {
            // The brush is wrapped with its per-stop animated brushes and parameters and
            // registered, so CreateGradientBrush finds it by name later.
            AnimatedBrush animtbrush = new AnimatedBrush(name, brush, animbrushes, animparams, this);
            _animatedbrushes.Add(animtbrush);
        }

        /// <summary>
        /// Updates the gradient as the downstream brushes change.
        /// </summary>
        /// <param name="brush0">The brush0.</param>
        /// <param name="runflag">if set to <c>true</c> [runflag].</param>
        public void UpdateAnimatedGradient(AnimatedBrush brush0, bool runflag)
        {
            // Every registered brush other than the one that changed is passed the changed brush
            // and the run flag through UpdateFromChild.
            foreach (AnimatedBrush brush in _animatedbrushes) //upstream in the dependent relation
            {
                if (brush != brush0)
                {
                    brush.UpdateFromChild(brush0, runflag);
                }
            }
        }

        private void AddAnimatedBrush(XmlNode node)
        {
            // An animated brush built from its XML node is added to the same registry that
            // CreateGradientBrush searches.
            AnimatedBrush brush = new AnimatedBrush(node, this);
            _animatedbrushes.Add(brush);
        }

        private void AddItemToList(string element, string value)
        {
            // Nothing is added before _wholelist exists.
            if (_wholelist == null)
                return;
            // The new item is inserted right after the first top-level child with the same name.
            // For example, children Stroke A and Stroke B, with C added, become A, C, B. If no
            // child has that name, nothing is added.
            int nc = _wholelist.DocumentElement.ChildNodes.Count;
            for (int i = 0; i < nc; i++)
            {
                XmlNode node = _wholelist.DocumentElement.ChildNodes[i];
                if (node.Name == element)
                {
                    XmlElement newnode = _wholelist.CreateElement(element);
                    newnode.InnerText = value;
                    _wholelist.DocumentElement.InsertAfter(newnode, node);
                    break;
                }
            }
        }

        private void RemoveItemFromList(string element, string value)
        {
            // Only the first top-level child that matches both the name and the text is removed.
            // The break is needed because removing a node while the foreach continues would break
            // the enumeration.
            foreach (XmlNode node in _wholelist.DocumentElement.ChildNodes)
            {
                if (node.Name == element && node.InnerText == value)
                {
                    _wholelist.DocumentElement.RemoveChild(node);
                    break;
                }
            }
        }

        private void LoadGradientsList()
        {
            // Nothing is done before SetupWholeList has created the attribute list.
            if (_attributelist == null)
                return;
            // Working backwards, this removes every Fill entry except "----", "None", entries
            // starting with "@", "Default" and "Other...". That includes the Transparent,
            // Vertical, Horizontal and sphere entries from SetupWholeList. The list is then
            // rebuilt with one Fill per child of _gradientsnode, using that child's name
            // attribute.
            int nc = _attributelist.ChildNodes.Count;
            for (int i = nc - 1; i >= 0; i--) //clean the in_memory Gradients List
            {
                XmlNode node = _attributelist.ChildNodes[i];
                if (node.Name == "Fill" && node.InnerText != "----" && node.InnerText != "None" &&
                    !node.InnerText.StartsWith("@")
                    && node.InnerText != "Default" && node.InnerText != "Other...")
                {
                    _attributelist.RemoveChild(node); //delete the current Gradient list
                }
            }
            if (_gradientsnode != null)
            {
                foreach (XmlNode node in _gradientsnode.ChildNodes) //build the Gradients list
                {
                    XmlElement newnode = _wholelist.CreateElement("Fill");
                    newnode.InnerText = node.Attributes["name"].Value;
                    _attributelist.AppendChild(newnode);
                }
            }
        }

        /// <summary>
        /// Loads the local gradients.
        /// </summary>
        /// <param name="nodelist">The nodelist.</param>
        public void LoadLocalGradients(XmlNodeList nodelist)
        {
            // The node list is kept, and a Fill entry is appended for each node's name. Existing
            // entries are not cleared, so loading the same list twice gives duplicate names.
            _localgradients = nodelist;
            foreach (XmlNode node in nodelist) //build the Gradients list
            {
                XmlElement newnode = _wholelist.CreateElement("Fill");
                newnode.InnerText = node.Attributes["name"].Value;
                _attributelist.AppendChild(newnode);
            }
        }

        /// <summary>
        /// Creates the gradient brush.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="root">The root.</param>
        /// <returns>
        /// GradientBrush
        /// </returns>
        public GradientBrush CreateGradientBrush(string name, XmlNode root)
        {
            // A brush already registered as animated under this name is returned as is, so
            // animated gradients are built only once.
            GradientBrush brush = null;
            if (AnimatedBrush(name) != null)
            {
                brush = (GradientBrush)AnimatedBrush(name).Brush;
                return brush;
            }
            // A linear brush requires StartPoint and EndPoint attributes. A radial brush sets only
            // the attributes that are present and keeps WPF defaults for the rest: centre and
            // origin at (0.5,0.5), radii 0.5.
            if (root.Name == "LinearGradientBrush")
            {
                brush = new LinearGradientBrush();
                string startpoint = root.Attributes["StartPoint"].Value;
                string endpoint = root.Attributes["EndPoint"].Value;
                ((LinearGradientBrush)brush).StartPoint = ConvertPoint(startpoint);
                ((LinearGradientBrush)brush).EndPoint = ConvertPoint(endpoint);
            }
            else if (root.Name == "RadialGradientBrush")
            {
                brush = new RadialGradientBrush();
                if (root.Attributes["GradientOrigin"] != null)
                {
                    string originpoint = root.Attributes["GradientOrigin"].Value;
                    ((RadialGradientBrush)brush).GradientOrigin = ConvertPoint(originpoint);
                }
                if (root.Attributes["Center"] != null)
                {
                    string centerpoint = root.Attributes["Center"].Value;
                    ((RadialGradientBrush)brush).Center = ConvertPoint(centerpoint);
                }
                if (root.Attributes["RadiusX"] != null)
                {
                    string radiusx = root.Attributes["RadiusX"].Value;
                    ((RadialGradientBrush)brush).RadiusX = double.Parse(radiusx, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                }
                if (root.Attributes["RadiusY"] != null)
                {
                    string radiusy = root.Attributes["RadiusY"].Value;
                    ((RadialGradientBrush)brush).RadiusY = double.Parse(radiusy, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                }
            }
            // A root with any other name creates no brush, and null is returned.
            if (brush != null)
            {
                // Stops are found by the property-element path, such as
                // LinearGradientBrush.GradientStops/GradientStop. The two arrays run parallel to
                // the stops through index, and unused slots stay null.
                XmlNodeList stops = root.SelectNodes(root.Name + ".GradientStops/GradientStop");
                AnimatedBrush[] animbrushes = new AnimatedBrush[stops.Count];
                XmlNode[] animparams = new XmlNode[stops.Count];
                int index = 0;
                bool animated = false;
                foreach (XmlNode stop in stops) //brush nodes
                {
                    string offset = stop.Attributes["Offset"].Value;
                    string color = stop.Attributes["Color"].Value;
                    GradientStop stopbrush = new GradientStop();
                    // A bound color such as "{Binding XPath=Flow}" yields the name "Flow". If that
                    // name is a registered animated brush, the stop's color is left unset and the
                    // brush is recorded in its slot. Otherwise the stop's color is bound by XPath
                    // to that name.
                    if (color.StartsWith("{Binding "))
                    {
                        string binding = ExtractSubstring(color, '=', '}');
                        AnimatedBrush brush0 = AnimatedBrush(binding);
                        if (brush0 != null) //animated sub brush
                        {
                            animated = true;
                            animbrushes[index] = brush0;
                        }
                        else //normal bindings for a color parameter
                        {
                            Binding b0 = new Binding();
                            b0.XPath = binding;
                            BindingOperations.SetBinding(stopbrush, GradientStop.ColorProperty, b0);
                        }
                    }
                    else
                    {
                        // A literal color is parsed by ColorConverter, so named colors and hex
                        // forms are both accepted.
                        stopbrush.Color = (Color)ColorConverter.ConvertFromString(color);
                    }
                    // A bound offset follows the same rule. An animated parameter fills the stop's
                    // slot in animparams; otherwise an XPath binding is set.
                    if (offset.StartsWith("{Binding "))
                    {
                        string binding = ExtractSubstring(offset, '=', '}');
                        XmlNode param = AnimatedParameter(binding);
                        if (param != null) //animated parameter
                        {
                            animated = true;
                            animparams[index] = param;
                        }
                        else //normal bindings for a offset parameter
                        {
                            Binding b0 = new Binding();
                            b0.XPath = binding;
                            BindingOperations.SetBinding(stopbrush, GradientStop.OffsetProperty, b0);
                        }
                    }
                    else
                    {
                        // Invariant culture means "0.5" parses the same in every locale.
                        stopbrush.Offset = double.Parse(offset, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    }
                    brush.GradientStops.Add(stopbrush);
                    index++;
                }
                // If any stop is animated, the whole brush is registered under this name, and
                // later calls with the name return it from the first branch.
                if (animated)
                {
                    AddAnimatedGradient(name, brush, animbrushes, animparams);
                }
            }
            return brush;
        }

        private Point ConvertPoint(string value)
        {
            // The text is split at the comma into x and y with invariant culture, so a decimal
            // comma cannot be used. For example, "0.5,1" gives (0.5, 1).
            string[] parts = value.Split(',');
            double x = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            double y = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            return new Point(x, y);
        }

        /// <summary>
        /// Extracts the substring between two characters.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <param name="from">From.</param>
        /// <param name="to">To.</param>
        /// <returns>
        /// string (inside the two characters)
        /// </returns>
        public string ExtractSubstring(string str, char from, char to)
        {
            // The first occurrence of each character is used. For example, "{Binding XPath=Flow}"
            // with '=' and '}' finds positions 14 and 19 and returns "Flow". If either character
            // is missing, or the closing one comes first, the whole string is returned unchanged.
            int pos0 = str.IndexOf(from);
            int pos1 = str.IndexOf(to);
            if (pos0 >= 0 && pos1 > pos0)
                return str.Substring(pos0 + 1, pos1 - pos0 - 1);
            return str;
        }

        /// <summary>
        /// Updates the derived gradient in resource.
        /// </summary>
        /// <param name="node">The node.</param>
        public void UpdateDerivedGradient(XmlNode node)
        {
            // The node's element name is the gradient name, and its "base" attribute names the
            // source gradient. Both are looked up in _gradientsnode under the y prefix of _nsmgr.
            // Only when both exist is the first child of this gradient replaced with content
            // converted from the base, after which every element refreshes its brush for that
            // name.
            string basegrd = node.Attributes["base"].Value;
            string name = node.Name;
            XmlNode basenode = _gradientsnode.SelectSingleNode("y:Gradient[@name='" + basegrd + "']", _nsmgr);
            XmlNode thisnode = _gradientsnode.SelectSingleNode("y:Gradient[@name='" + name + "']", _nsmgr);
            if (basenode != null && thisnode != null)
            {
                XmlNode newnode = ConvertDerivedGradientContent(node, basenode);
                thisnode.ReplaceChild(newnode, thisnode.FirstChild);
                foreach (Element elmt in _elements)
                {
                    elmt.UpdateGradientBrush(name, GradientsNode, _nsmgr);
                }
            }
        }
        /// <summary>
        /// Adds the derived gradient to resource.
        /// </summary>
        /// <param name="node">The node.</param>
        private void AddDerivedGradient(XmlNode node)
        {
            // Runs only when the base gradient exists. It adds a Fill entry for the new name and a
            // y:Gradient element marked local="True" that holds the converted content. No check
            // for an existing gradient of the same name is made, so adding twice gives two
            // entries.
            string basegrd = node.Attributes["base"].Value;
            string name = node.Name;
            XmlNode basenode = _gradientsnode.SelectSingleNode("y:Gradient[@name='" + basegrd + "']", _nsmgr);
            if (basenode != null)
            {
                XmlElement newnode = _wholelist.CreateElement("Fill");
                newnode.InnerText = name;
                _attributelist.AppendChild(newnode);
                XmlElement gradient = _gradientsnode.OwnerDocument.CreateElement("Gradient", _nsmgr.LookupNamespace("y"));
                SetAttribute(gradient, "name", name);
                SetAttribute(gradient, "local", "True");
                XmlNode newcontent = ConvertDerivedGradientContent(node, basenode);
                gradient.AppendChild(newcontent);
                _gradientsnode.AppendChild(gradient); //update resource
            }
        }
    }
}

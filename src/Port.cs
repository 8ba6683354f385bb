/*
 * Represents one connection port of an icon as a small WPF arrow drawn on the icon's canvas,
 * loaded from an XML Port element and written back to it. The XML constructor reads position,
 * in/out type and side letter from several attribute forms (ABE, kbase and plain) and scales the
 * coordinates to canvas units. Render must run before any rotation, move, highlight or redraw,
 * because it creates the transforms and shapes those calls use. The side letter in _attrib and the
 * rotation angle in _rform describe the same orientation and are converted into each other by
 * GetAngle and GetAttrib. Drags change only the translate transform until Move or EndMove copies
 * the position into _x/_y, and GetXml creates the data node that UpdateData edits and that Save
 * and GenSvg read for the auto-stream direction.
 */
using System;
using System.Xml;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Controls;
using System.Globalization;
namespace IconCtrl
{
    public class Port : TagObj
    {
        /// <summary>
        /// Emitted as the "index" attribute by GetXml.
        /// </summary>
        private int _index;
        /// <summary>
        /// _oldname is the name as last saved; Save looks it up in kbase mode so that a renamed
        /// port still finds its element.
        /// </summary>
        private string _name, _oldname;
        /// <summary>
        /// _x/_y are canvas coordinates, equal to the translate offset after a move is committed;
        /// _x2/_y2 are read only when an x2 attribute exists.
        /// </summary>
        private double _x, _y, _x2, _y2;
        /// <summary>
        /// "0" is an inlet, "1" an outlet and "-1" a bidirectional port, as GetXml reports them.
        /// </summary>
        private string _type;
        /// <summary>
        /// Side letter l, r, u or d; for ABE angles other than the four right angles it stays " ".
        /// </summary>
        private string _attrib;
        private string _moniker;
        private string _porttype;
        private bool _bNoRange;
        private IconCtrl _parent;
        private System.Windows.Shapes.Rectangle _back;
        private Canvas _canvas;
        private double _anchordx, _anchordy;
        /// <summary>
        /// 1 to 4 for left, right, up and down; 0 when the side letter matched none of these.
        /// </summary>
        private int _side;
        private RotateTransform _rform;
        private TranslateTransform _tform;
        private Anchor _anchor;
        private bool _autostream;
        /// <summary>
        /// 1 to 4 for l, r, u and d, matching the "direction" attribute in the data node; 0 means
        /// no default stream direction.
        /// </summary>
        private int _streamdirection;
        /// <summary>
        /// Set by GetXml; UpdateData and GetAutoStreamDirection need it.
        /// </summary>
        private XmlNode _datanode;
        private string _group;
        private bool _kbase;
        private bool _abe;
        /// <summary>
        /// Non-ABE coordinates are multiplied by 100, and the dx/dy (kbase) form is multiplied by a
        /// further 25, so 0.4 becomes 1000; Save divides by 100 or 2500 to return to file units.
        /// </summary>
        public Port(XmlNode node, IconCtrl parent, int index, bool kbaseAutoStream)
        {
            _parent = parent;
            _kbase = parent.KBase;
            _abe = parent.ABE;
            _index = index;
            _name = GetString(node, "name");
            _oldname = _name;
            _x = GetDouble(node, "x");
            _y = GetDouble(node, "y");
            if (!parent.ABE)
            {
                _x *= 100;
                _y *= 100;
            }
            if (node.Attributes["x2"] == null)
            {
                _bNoRange = true;
            }
            else
            {
                _x2 = GetDouble(node, "x2");
                _y2 = GetDouble(node, "y2");
            }
            if (parent.ABE)
            {
                string name = _name.ToLower();
                // The inlet test runs first: "drain" ends in "in" and becomes "0", while "outlet"
                // matches neither inlet test and becomes "1".
                if (name.StartsWith("inlet") || name.EndsWith("in"))
                {
                    _type = "0";
                }
                else if (name.StartsWith("outlet") || name.EndsWith("out"))
                {
                    _type = "1";
                }
                else
                {
                    _type = "-1";
                }
                // Any angle other than 0, 90, 180 or 270 leaves " ", which gives no side and a
                // zero direction vector.
                int angle = GetInt(node, "angle");
                _attrib = " ";
                if (angle == 0) { _attrib = "r";  }
                if (angle == 180) { _attrib = "l";  }
                if (angle == 90) { _attrib = "u";  }
                if (angle == 270) { _attrib = "d"; }
            }
            else
            {
                _type = GetString(node, "type");
                if (_type == null)
                {
                    string sdir = GetString(node, "direction");
                    if (!string.IsNullOrEmpty(sdir))
                    {
                        // Maps a direction to a type as 2 - direction, so "2" gives "0", "1" gives
                        // "1" and "3" gives "-1"; Save writes 2 - type back.
                        _type = (2 - int.Parse(sdir)).ToString();
                    }
                }
                _porttype = GetString(node, "portType");
                _attrib = GetString(node, "attrib");
                if (_attrib == null)
                {
                    int dx = GetInt(node, "dx");
                    int dy = GetInt(node, "dy");
                    // When dx and dy are both 0, both branches run and the second wins, giving
                    // "d".
                    if (dy == 0)
                    {
                        _attrib = dx < 0 ? "l" : "r";
                    }
                    if (dx == 0)
                    {
                        _attrib = dy > 0 ? "u" : "d";
                    }
                    _x *= 25;
                    _y *= 25;
                }
            }
            _moniker = GetString(node, "moniker");
            // The stored y is negated into canvas y except for Hysys icons whose port has a
            // moniker; Save applies the same condition to undo it.
            if (!_parent.HysysIcon || _moniker == null)
            {
                if (!parent.ABE) _y = -_y;
            }
            string def = GetString(node, "def");
            if (def != null)
            {
                _autostream = true;
            }
            // In kbase auto-stream mode the ports named exactly Inlet and Outlet always get an
            // auto stream whose direction is their side letter, replacing any def value.
            if (kbaseAutoStream)
            {
                if (_name == "Inlet" || _name == "Outlet")
                {
                    _autostream = true;
                    def = _attrib;
                }
            }
            // A def letter outside l, r, u and d leaves the stream direction at 0.
            if (def != null)
            {
                switch (def)
                {
                    case "l":
                        _streamdirection = 1;
                        break;
                    case "r":
                        _streamdirection = 2;
                        break;
                    case "u":
                        _streamdirection = 3;
                        break;
                    case "d":
                        _streamdirection = 4;
                        break;
                }
            }
            _group = GetString(node, "group");
            _visibilitymap = GetString(node, "visibility");
            // The letter is lowercased, so "L" also maps to side 1; " " leaves _side at 0.
            switch (char.ToLower(_attrib[0]))
            {
                case 'l':
                    _side = 1; break;
                case 'r':
                    _side = 2; break;
                case 'u':
                    _side = 3; break;
                case 'd':
                    _side = 4; break;
            }
            // On a PFS no mouse handlers are attached, so ports there cannot be dragged or
            // queried.
            if (!parent.OnPfs)
            {
                this.MouseLeftButtonDown += new MouseButtonEventHandler(Port_MouseDown);
                this.MouseRightButtonDown += new MouseButtonEventHandler(Port_MouseRightButtonDown);
            }
        }
        //constructor - allow user to add custom port
        public Port(double x, double y, IconCtrl parent, string name, int index)
        {
            // A custom port starts as an inlet facing left with no range; Render must still be
            // called to draw it.
            _parent = parent;
            _kbase = parent.KBase;
            _x = x;
            _y = y;
            _attrib = "l";
            _side = 1;
            _type = "0";
            _name = name;
            _oldname = name;
            _porttype = "PIP_L_PR";
            _index = index;
            _moniker = null;
            _bNoRange = true;
            if (!parent.OnPfs)
            {
                this.MouseLeftButtonDown += new MouseButtonEventHandler(Port_MouseDown);
                this.MouseRightButtonDown += new MouseButtonEventHandler(Port_MouseRightButtonDown);
            }
        }
        //port moved
        public event EventHandler PortMoved;
        //port visibility changed
        public event EventHandler PortVisibilityChanged;
        /// <summary>
        /// Registers this port with the parent as the one being dragged and enlarges it without the
        /// red background.
        /// </summary>
        private void Port_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _parent.DragPort = this;
            Highlight(true, false);
        }
        private void Port_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _parent.HandleQuery(this, "");
        }
        public string Name { get { return _name; } }
        /// <summary>
        /// Rotates only when the side actually changes; _attrib is not updated here, and SetAttrib
        /// recomputes it from the rotation.
        /// </summary>
        public int AccessSide
        {
            set
            {
                if (value != _side) Rotate(value);
                _side = value;
            }
        }
        public IconCtrl Ctrl { get { return _parent; } }
        public XmlNode DataNode { get { return _datanode; } }
        public string IOtype { get { return _type; } }
        public string PortType { get { return _porttype; } }
        public int StreamDirection
        {
            get { return _streamdirection; }
            set { _streamdirection = value; }
        }
        /// <summary>
        /// Returns the committed position, not any drag offset still pending in the transform.
        /// </summary>
        public void GetLocation(out double x, out double y, out int side)
        {
            x = _x;
            y = _y;
            side = _side;
        }
        /// <summary>
        /// Writes this port into the icon XML, creating the element if no match is found. In kbase
        /// mode the lookup uses _oldname, so a renamed port still finds its original element and
        /// the name attribute is updated in place; _oldname then takes the new name for later saves.
        /// </summary>
        public void Save(XmlNode root, XmlNamespaceManager nsmgr)
        {
            XmlNode node = null;
            // The name is compared as a value, so any character may stand in it.
            foreach (XmlNode port in root.SelectNodes("y:Port", nsmgr))
            {
                if (port.Attributes["name"] != null && port.Attributes["name"].Value == (_kbase ? _oldname : _name))
                {
                    node = port;
                    break;
                }
            }
            if (node == null)
            {
                node = root.OwnerDocument.CreateElement("Port", nsmgr.LookupNamespace("y"));
                AddAttribute(node, "name", _name);
                root.AppendChild(node);
            }
            else
            {
                if (_oldname != _name)
                {
                    node.Attributes["name"].Value = _name;
                }
            }
            _oldname = _name;
            AddAttribute(node, "updated", "true");
            // Canvas units per file unit: x = 40 saves as 0.4, and in kbase mode x = 1000 saves as
            // 1000 / 2500 = 0.4.
            double unit = 100;
            if (_kbase)
            {
                AddAttribute(node, "portType", _porttype);
                // Inverse of the constructor mapping: type "-1" is written as direction 3.
                AddAttribute(node, "direction", (2 - int.Parse(_type)).ToString());
                int dx = 0;
                int dy = 0;
                // The side is taken from the current rotation rather than _attrib, so rotations
                // not yet copied into _attrib are still saved; this needs Render to have created
                // _rform.
                string a = GetAttrib((int)_rform.Angle, _type);
                if (a == "l")
                {
                    dx = -1;
                }
                else if (a == "r")
                {
                    dx = 1;
                }
                else if (a == "u")
                {
                    dy = 1;
                }
                else if (a == "d")
                {
                    dy = -1;
                }
                AddAttribute(node, "dx", dx.ToString());
                AddAttribute(node, "dy", dy.ToString());
                unit *= 25;
            }
            else {
                AddAttribute(node, "type", _type);
                AddAttribute(node, "attrib", GetAttrib((int)_rform.Angle, _type));            
            }
            // Invariant culture keeps a dot as the decimal separator whatever the user's locale
            // is.
            AddAttribute(node, "x", (_x / unit).ToString(CultureInfo.InvariantCulture.NumberFormat));
            if (!_parent.HysysIcon || _moniker == null)
            {
                AddAttribute(node, "y", (-_y / unit).ToString(CultureInfo.InvariantCulture.NumberFormat));
            }
            else
            {
                AddAttribute(node, "y", (_y / unit).ToString(CultureInfo.InvariantCulture.NumberFormat));
            }
            //save autostream info
            string direction = GetAutoStreamDirection();
            // The auto-stream flag is recomputed from the data node, so before GetXml has run the
            // direction is empty and any existing def attribute is removed.
            _autostream = direction != "";
            if (_autostream)
            {
                AddAttribute(node, "def", direction);
            }
            else
            {
                if (node.Attributes["def"] != null)
                {
                    node.Attributes.Remove(node.Attributes["def"]);
                }
            }
            // An empty visibility map removes a stale visibility attribute instead of writing an
            // empty one.
            if (!string.IsNullOrEmpty(_visibilitymap))
            {
                AddAttribute(node, "visibility", _visibilitymap);
            }
            else if (node.Attributes["visibility"] != null)
            {
                node.Attributes.Remove(node.Attributes["visibility"]);
            }
        }
        /// <summary>
        /// Emits an SVG port element. Coordinates are divided by 100 and the y sign is not flipped,
        /// unlike Save. Names and groups are escaped for XML.
        /// </summary>
        public string GenSvg()
        {
            string xml = "<port ";
            xml += "id=\"" + System.Security.SecurityElement.Escape(Name) + "\" ";
            xml += "iotype=\"" + IOtype + "\" ";
            //save autostream info
            string direction = GetAutoStreamDirection();
            if (direction != "")
            {
                xml += "def=\"" + direction + "\" ";
            }
            if (_group != null)
            {
                xml += "group=\"" + System.Security.SecurityElement.Escape(_group) + "\" ";
            }
            // Always divides by 100, even for kbase ports whose coordinates were scaled by 2500.
            xml += "x=\"" + (_x / 100).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            xml += "y=\"" + (_y / 100).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            xml += "angle=\"" + GetAngle().ToString() + "\"";
            xml += "/>";
            return xml;
        }
        /// <summary>
        /// Angle for SVG output: an inlet points opposite to an outlet, so an inlet on side "r" and
        /// an outlet on side "l" both give 180, and " " gives 0.
        /// </summary>
        private int GetAngle()
        {
            if (IOtype == "0")
            {
                if (_attrib == "u")
                {
                    return 90;
                }
                else if (_attrib == "d")
                {
                    return -90;
                }
                else if (_attrib == "r")
                {
                    return 180;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                if (_attrib == "d")
                {
                    return 90;
                }
                else if (_attrib == "u")
                {
                    return -90;
                }
                else if (_attrib == "l")
                {
                    return 180;
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Maps the data node's direction value 1 to 4 back to l, r, u or d; any other value, or no
        /// data node, gives an empty string.
        /// </summary>
        private string GetAutoStreamDirection()
        {
            string direction = "";
            if (_datanode != null)
            {
                switch (_datanode.Attributes["direction"].Value)
                {
                    case "1":
                        direction = "l";
                        break;
                    case "2":
                        direction = "r";
                        break;
                    case "3":
                        direction = "u";
                        break;
                    case "4":
                        direction = "d";
                        break;
                }
            }
            return direction;
        }
        //serialize its anchor offset to Xml
        public void SaveAnchor(XmlNode root, XmlNamespaceManager nsmgr)
        {

            // Unlike Save, no existing element is looked up, so each call appends a new element.
            XmlNode node = root.OwnerDocument.CreateElement("Port", nsmgr.LookupNamespace("y"));
            AddAttribute(node, "name", _name);
            AddAttribute(node, "dx", _anchordx.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(node, "dy", _anchordy.ToString(CultureInfo.InvariantCulture.NumberFormat));
            root.AppendChild(node);
        }
        public string GenAnchorSvg()
        {
            string xml = "<port ";
            xml += "name=\"" + _name + "\" ";
            xml += "dx=\"" + _anchordx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            xml += "dy=\"" + _anchordy.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            xml += "/>";
            return xml;
        }
        /// <summary>
        /// Sets the offset without touching the anchor link; TagAnchor derives the offset from the
        /// positions instead.
        /// </summary>
        public void SetOffset(double dx, double dy)
        {
            _anchordx = dx;
            _anchordy = dy;
        }
        public void ChangeName(string name, bool standalone)
        {
            // The history entry is recorded before _name changes, so it captures the old name.
            if (standalone)
            {
                _parent.AddToHistory(HistoryCode.Port, HistorySubcode.Rename, this, null, false);
            }
            _name = name;
            this.ToolTip = _name;
            // A port without a name loses its port type.
            if (string.IsNullOrEmpty(_name))
            {
                _porttype = "";
            }
        }
        public void ChangeIOType(string value)
        {
            // An unchanged type returns without redrawing.
            if (_type == value)
            {
                return;
            }
            _type = value;
            // Draw lays out the shapes by type, so the old background and canvas are removed
            // before the redraw; otherwise both sets would remain as children.
            double angle = GetAngle(_attrib[0], _type, false);
            _rform.Angle = angle;
            //redraw the panel
            this.Children.Remove(_back);
            this.Children.Remove(_canvas);
            Draw(false);
            // The visibility binding was on the old canvas.
            SetVisibility();
        }
        /// <summary>
        /// Modifier 0 turns by +90 degrees and 1 by -90; any other value keeps the angle but still
        /// refreshes _attrib. For example, 0 turned by -90 stays -90 after % 360, and GetAttrib
        /// reads it as 270, which is "u" for an inlet.
        /// </summary>
        public void ChangeAttrib(int modifier)
        {
            int angle = (int)_rform.Angle;
            switch (modifier)
            {
                case 0:
                    angle += 90;
                    break;
                case 1:
                    angle -= 90;
                    break;
            }
            angle = angle % 360;
            _rform.Angle = angle;
            _attrib = GetAttrib(angle, _type);
        }
        public override void TagAnchor(string id, Anchor anchor, bool reversedirection)
        {
            // Leaves the previous anchor's list first, so a port is listed on at most one anchor
            // through this call.
            if (_anchor != null) { _anchor.UntagPort(this); }
            if (anchor != null)
            {
                anchor.TagPort(this);
                _anchor = anchor;
                // The offset is the port position minus the anchor position: a port at (50, 20)
                // tagged to an anchor at (30, 10) stores (20, 10).
                _anchordx = _x - anchor.X;
                _anchordy = _y - anchor.Y;
            }
            else
            {
                _anchor = null;
            }
        }
        /// <summary>
        /// Leaves the given anchor's list; _anchor is cleared only when it is that anchor.
        /// </summary>
        public void UntagAnchor(Anchor anchor)
        {
            anchor.UntagPort(this);
            if (_anchor == anchor) { _anchor = null; }
        }
        //move the port, no undo
        public void Move(double x, double y)
        {
            _x = x;
            _y = y;
            _tform.X = x;
            _tform.Y = y;
            return;
        }
        //for port drag operation
        public void Drag(double dx, double dy)
        {
            _tform.X = _x + dx;
            _tform.Y = _y + dy;
            return;
        }
        //is the port visible
        public bool Visible
        {
            get { return _canvas.IsVisible; }
        }
        //get current location
        public void GetPosition(out double x, out double y)
        {
            x = _x;
            y = _y;
            return;
        }
        //set the x or y value, offset by the anchor offset
        public void SetPosition(bool yvalue, double value)
        {
            if (yvalue)
            {
                _tform.Y = value + _anchordy;
            }
            else
            {
                _tform.X = value + _anchordx;
            }
            EndMove();
            if (this.PortMoved != null)
            {
                this.PortMoved(this, new EventArgs());
            }
        }
        //when moving ends, this function should be called to record the new position in _x and _y
        public void EndMove()
        {
            _x = _tform.X;
            _y = _tform.Y;

        }
        //accept a new port type
        public void ChangePortType(string name, bool standalone)
        {
            if (standalone)
            {
                _parent.AddToHistory(HistoryCode.Port, HistorySubcode.PortType, this, null, false);
            }
            _porttype = name;
        }
        /// <summary>
        /// Same angles as GetAngle without the Hysys swap: side 1 gives 180 for an inlet and 0 for
        /// other types, side 3 gives -90 for an inlet and 90 for other types.
        /// </summary>
        private void Rotate(int side)
        {
            int angle = 0;
            switch (side)
            {
                case 1:                   
                    angle = (_type == "0") ? 180 : 0;
                    break;
                case 2:
                    angle = (_type == "0") ? 0 : 180;
                    break;
                case 3:
                    angle = (_type == "0") ? -90 : 90;
                    break;
                case 4:
                    angle = (_type == "0") ? 90 : -90;
                    break;
             }
             _rform.Angle = angle;
        }
        /// <summary>
        /// Builds the port's data element and keeps it as _datanode; the visibility attribute holds
        /// MatchItem's result for the visibility map, or 0 when there is no map.
        /// </summary>
        public XmlNode GetXml(XmlDocument doc)
        {
            XmlElement node = doc.CreateElement("Port");
            AddAttribute(node, "IsChecked", "false");
            AddAttribute(node, "index", _index.ToString());
            AddAttribute(node, "name", _name);
            if (_kbase)
            {
                AddAttribute(node, "porttype", _parent.PortTypeDisplayName(_porttype));
            }
            AddAttribute(node, "inport", _type == "0" ? "True" : "False");
            AddAttribute(node, "outport", _type == "1" ? "True" : "False");
            if ( _kbase | _abe)
            {
                AddAttribute(node, "biport", (_type == "-1") ? "True" : "False");
            }
            AddAttribute(node, "direction", _streamdirection.ToString());
            AddAttribute(node, "autostreaminit", "false");
            int match = 0;
            if (!string.IsNullOrEmpty(_visibilitymap))
            {
                match = MatchItem(doc, "Visibility", _visibilitymap);
            }
            AddAttribute(node, "visibility", match.ToString());
            AddAttribute(node, "update", "false");
            _datanode = node;
            return node;
        }
        public void UpdateData(string attrib, string value)
        {
            // Attributes that GetXml did not create are ignored.
            if (_datanode.Attributes[attrib] == null)
            {
                return;
            }
            // The update flag is "true" only while the value is being written and is reset to
            // "false" afterwards.
            _datanode.Attributes["update"].Value = "true";
            _datanode.Attributes[attrib].Value = value;
            _datanode.Attributes["update"].Value = "false";
        }
        public void Render(bool onPfs, bool visible)
        {
            // The transforms are applied in the order rotate, scale, translate, so the arrow turns
            // about its own origin before it is placed at (_x, _y); Highlight depends on the
            // ScaleTransform being child 1.
            int angle = GetAngle(_attrib[0], _type, false);
            //set to its side face angle
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(_rform = new RotateTransform(angle));
            tg.Children.Add(new ScaleTransform(.3, .3));
            tg.Children.Add(_tform = new TranslateTransform(_x, _y));
            this.RenderTransform = tg;
            Draw(onPfs);
            SetVisibility();
            if (!visible)
            {
                this.Visibility = Visibility.Hidden;
            }
        }
        public void SetAttrib()
        {
            _attrib = GetAttrib((int)_rform.Angle, _type);
        }
        /// <summary>
        /// Builds a transparent 50 x 20 hit area, a stem and a head. dx is 0 for an inlet and 50
        /// otherwise, so an inlet's shapes extend to the right of the origin and other types'
        /// shapes extend to the left.
        /// </summary>
        private void Draw(bool onPfs)
        {
            this.ToolTip = _name;
            int dx = _type == "0" ? 0 : 50;
            _back = new System.Windows.Shapes.Rectangle();
            Canvas.SetTop(_back, -10);
            Canvas.SetLeft(_back, -dx);
            _back.Width = 50;
            _back.Height = 20;
            _back.Fill = Brushes.Transparent;
            System.Windows.Shapes.Rectangle rect = new System.Windows.Shapes.Rectangle();
            Canvas.SetTop(rect, -3);
            Canvas.SetLeft(rect, 20 - dx);
            // A bidirectional port has a shorter stem and a second arrow head at the origin.
            if (_type == "-1")
            {
                rect.Width = 20;
            }
            else
            {
                rect.Width = 30;
            }
            rect.Height = 6;
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
            PathGeometry geo = new PathGeometry();
            PathFigureCollection pfc = new PathFigureCollection();
            PathFigure pf = new PathFigure();
            pf.StartPoint = new Point(-dx, 0);
            PathSegmentCollection psc = new PathSegmentCollection();
            // The segments are not stroked, so the head shows only through its fill.
            if (_type == "-1")
            {
                //arrow
                psc.Add(new LineSegment(new Point(20 - dx, -10), false));
                psc.Add(new LineSegment(new Point(20 - dx, 10), false));
            }
            else
            {
                //triangle
                psc.Add(new LineSegment(new Point(30 - dx, -10), false));
                psc.Add(new LineSegment(new Point(20 - dx, 0), false));
                psc.Add(new LineSegment(new Point(30 - dx, 10), false));
            }
            pf.Segments = psc;
            pfc.Add(pf);
            //second arrow head for bidirectional port
            if (_type == "-1")
            {
                PathFigure pf1 = new PathFigure();
                pf1.StartPoint = new Point(0, 0);
                PathSegmentCollection psc1 = new PathSegmentCollection();
                psc1.Add(new LineSegment(new Point(-20, -10), false));
                psc1.Add(new LineSegment(new Point(-20, 10), false));
                pf1.Segments = psc1;
                pfc.Add(pf1);
            }
            geo.Figures = pfc;
            // On a PFS the shapes are filled with Transparent, which stays hit-testable in WPF but
            // shows nothing.
            if (onPfs)
            {
                rect.Fill = Brushes.Transparent;
                path.Fill = Brushes.Transparent;
            }
            else
            {
                rect.Fill = Brushes.Green;
                path.Fill = Brushes.Green;
            }
            path.Data = geo;
            _canvas = new Canvas();
            _canvas.Children.Add(rect);
            _canvas.Children.Add(path);
            this.Children.Add(_back);
            this.Children.Add(_canvas);
        }
        /// <summary>
        /// Switches the scale between 0.5 and 0.3; bLarge also switches the background between red
        /// and transparent.
        /// </summary>
        public void Highlight(bool bOn, bool bLarge)
        {
            TransformGroup tg = (TransformGroup)RenderTransform;
            ScaleTransform st = (ScaleTransform)tg.Children[1];
            if (bOn)
            {
                st.ScaleX = 0.5;
                st.ScaleY = 0.5;
                if (bLarge)
                {
                    _back.Fill = Brushes.Red;
                }
            }
            else
            {
                st.ScaleX = 0.3;
                st.ScaleY = 0.3;
                if (bLarge)
                {
                    _back.Fill = Brushes.Transparent;
                }
            }
        }
        protected override void SetVisibility()
        {
            // Without a visibility map any earlier binding is cleared, so the canvas keeps its own
            // visibility.
            Binding old = BindingOperations.GetBinding(_canvas, Canvas.VisibilityProperty); 
            if (string.IsNullOrEmpty(_visibilitymap))
            {
                if (old != null)
                {
                    BindingOperations.ClearBinding(_canvas, Canvas.VisibilityProperty);
                }
                return;
            }
            Binding b = new Binding();
            // Binds the canvas visibility to the named child of /Attributes in the inherited data
            // source, and reports later changes through PortVisibilityChanged.
            b.XPath = "/Attributes/" + _visibilitymap;
            _canvas.SetBinding(Canvas.VisibilityProperty, b);
            _canvas.IsVisibleChanged += new DependencyPropertyChangedEventHandler(Port_IsVisibleChanged);
        }
        private void Port_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.PortVisibilityChanged != null)
            {
                this.PortVisibilityChanged(this, new EventArgs());
            }
        }
        /// <summary>
        /// In Hysys mode u and d are swapped before lookup. An inlet defaults to 0, which means
        /// side r; other types default to 0, which means side l.
        /// </summary>
        private int GetAngle(char attrib, string type, bool bHysys)
        {
            int angle = 0;
            if (bHysys)
            {
                if (attrib == 'd')
                {
                    attrib = 'u';
                }
                else if (attrib == 'u')
                {
                    attrib = 'd';
                }
            }
            if (type == "0")
            {
                switch (attrib)
                {
                    case 'l':
                        angle = 180;
                        break;
                    case 'd':
                        angle = 90;
                        break;
                    case 'u':
                        angle = -90;
                        break;
                }
            }
            else
            {
                switch (attrib)
                {
                    case 'r':
                        angle = 180;
                        break;
                    case 'u':
                        angle = 90;
                        break;
                    case 'd':
                        angle= -90;
                        break;
                }
            }
            return angle;
        }
        private string GetAttrib(int angle, string type)
        {
            // Inverse of GetAngle: a negative angle is normalized first, so -90 becomes 270 and
            // gives "d" for an outlet. Any angle not matched, such as 0, gives "r" for an inlet
            // and "l" for other types.
            if (angle < 0) { angle += 360; }
            string attrib="";
            if (type == "0")
            {
                if (angle == 180) { attrib = "l";  }
                else if (angle == 90) { attrib = "d"; }
                else if (angle == 270) { attrib = "u"; }
                else attrib = "r";
            }
            else
            {
                if (angle == 180) { attrib = "r"; }
                else if (angle == 90) { attrib = "u"; }
                else if (angle == 270) { attrib = "d"; }
                else attrib = "l";
            }
            return attrib;
        }
        /// <summary>
        /// Unit vector for the side with y positive upward, so "u" gives (0, 1), matching the dx/dy
        /// values Save writes; " " gives (0, 0).
        /// </summary>
        public System.Drawing.Point GetDirection()
        {
            System.Drawing.Point p = new System.Drawing.Point();
            if (_attrib == "l")
            {
                p.X = -1;
            }
            else if (_attrib == "r")
            {
                p.X = 1;
            }
            else if (_attrib == "u") {
                p.Y  = 1;
            }
            else if (_attrib == "d") {
                p.Y = -1;
            }
            return p;
        }
    }
}

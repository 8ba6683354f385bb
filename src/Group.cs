using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;

namespace IconCtrl
{
    /// <summary>
    /// Grouped elements. Members keep their own coordinates, local to the group, and the group
    /// draws them through its RenderTransform: [0] rotate and [1] scale about (_cx, _cy), [2] the
    /// drag offset that BaseObj.Move zeroes, [3] the base offset (_bx, _by). Members is the model
    /// order; Children also holds the empty canvas given to Element and the repeated copies.
    /// </summary>
    public class Group : Element
    {
        internal double _minx, _miny, _maxx, _maxy;     // Member bounds, local
        internal double _bx, _by;                       // Base offset
        internal double _cx, _cy;                       // Centre of rotation and scale, local
        internal double _scalex = 1, _scaley = 1;       // A flip is a negative scale
        internal double _angle;                         // Degrees
        internal RotateTransform _rform;
        internal ScaleTransform _sform;
        TranslateTransform _bform;
        double _px, _py, _qx;                           // Scale and rotate handle positions
        string _angleconv = "";                         // "param" or "param[conversion]"
        int _repeatcount;
        double _xoffset, _yoffset, _dx, _dy;
        List<UIElement> _copies = new List<UIElement>();
        List<Element> _members = new List<Element>();

        /// <summary>
        /// A new, empty group; its centre is set by CalcSize(true, ...) once the members are in.
        /// </summary>
        public Group(int id)
            : base(new Canvas())
        {
            Index = id;
            Setup();
        }

        /// <summary>
        /// A group loaded from a XAML Canvas. The caller moves the canvas children in afterwards;
        /// the transforms are read by type, and without a rotate the centre is left to CalcSize.
        /// </summary>
        public Group(Canvas cv, IconCtrl control, int id, int import)
            : base(cv)
        {
            Control = control;
            Index = id;
            _cx = double.NaN;
            TransformGroup tg = cv.RenderTransform as TransformGroup;
            Transform[] transforms = tg != null ? tg.Children.ToArray() : new Transform[] { cv.RenderTransform };
            foreach (Transform t in transforms)
            {
                if (t is RotateTransform)
                {
                    RotateTransform rt = (RotateTransform)t;
                    _angle = rt.Angle;
                    _cx = rt.CenterX;
                    _cy = rt.CenterY;
                    // A bound angle is kept as its converter text, as TagObj keeps a visibility map.
                    Binding binding = BindingOperations.GetBinding(rt, RotateTransform.AngleProperty);
                    if (binding != null)
                    {
                        _angleconv = binding.Converter == null ? binding.XPath : binding.XPath + "[" + (string)binding.ConverterParameter + "]";
                    }
                }
                else if (t is ScaleTransform)
                {
                    _scalex = ((ScaleTransform)t).ScaleX;
                    _scaley = ((ScaleTransform)t).ScaleY;
                }
                else if (t is TranslateTransform)
                {
                    _bx = ((TranslateTransform)t).X;
                    _by = ((TranslateTransform)t).Y;
                }
            }
            Setup();
        }

        private void Setup()
        {
            _rform = new RotateTransform();
            _sform = new ScaleTransform();
            _bform = new TranslateTransform();
            TransformGroup tg = (TransformGroup)RenderTransform;
            tg.Children.Insert(0, _rform);
            tg.Children.Insert(1, _sform);
            tg.Children.Add(_bform);
            ApplyTransform();
            InitializeAnchored(2);
        }

        /// <summary>
        /// The enclosing group, or null when the group sits in a layer.
        /// </summary>
        public new Group Parent { get; set; }

        public List<Element> Members
        {
            get { return _members; }
        }

        /// <summary>
        /// Neither XML nor coordinates are touched; callers do both.
        /// </summary>
        public void Add(Element e)
        {
            Insert(_members.Count, e);
        }

        public void Insert(int index, Element e)
        {
            _members.Insert(index, e);
            if (e is Group)
            {
                ((Group)e).Parent = this;
            }
            RefreshMembers();
        }

        /// <summary>
        /// Takes the member out with its XML node, before it joins another group.
        /// </summary>
        public void Remove(Element e)
        {
            Children.Remove(e);
            _members.Remove(e);
            _datanode.RemoveChild(e.DataNode);
        }

        /// <summary>
        /// Hands the members to parent (a Layer or a Group) at this group's place, back in the
        /// parent's coordinates, and moves their XML nodes before node, which then goes. The base
        /// offset is kept, since undo rebuilds the group with it.
        /// </summary>
        public void Ungroup(Canvas parent, List<Element> elements, XmlNode node)
        {
            ShowHandles(false);
            int index = elements.IndexOf(this);
            foreach (Element e in _members)
            {
                Children.Remove(e);
                e.Move(_bx, _by);
                parent.Children.Add(e);
                elements.Insert(index++, e);
                node.ParentNode.InsertBefore(e.DataNode, node);
                if (e is Group)
                {
                    ((Group)e).Parent = parent as Group;
                }
            }
            parent.Children.Remove(this);
            elements.Remove(this);
            node.ParentNode.RemoveChild(node);
            _members.Clear();
            if (parent is Group)
            {
                ((Group)parent).RefreshMembers();
                ((Group)parent).CalcSize(false, false);
            }
            else
            {
                Control.RefreshElements();
            }
        }

        /// <summary>
        /// Bounds from the members. A new group, or a loaded one with no rotate centre, is centred
        /// on them; otherwise the centre stays so a transformed group does not jump.
        /// </summary>
        public void CalcSize(bool newgroup, bool loaded)
        {
            _minx = _miny = 1e30;
            _maxx = _maxy = -1e30;
            foreach (Element m in _members)
            {
                m.GetField(ref _minx, ref _maxx, ref _miny, ref _maxy);
            }
            if (newgroup || (loaded && double.IsNaN(_cx)))
            {
                _cx = (_minx + _maxx) / 2;
                _cy = (_miny + _maxy) / 2;
                ApplyTransform();
            }
            AddHandles();
            if (Parent != null)
            {
                Parent.CalcSize(false, false);
            }
        }

        /// <summary>
        /// Re-adds the members in list order, so stacking follows Members.
        /// </summary>
        public void RefreshMembers()
        {
            foreach (Element m in _members)
            {
                Children.Remove(m);
            }
            foreach (Element m in _members)
            {
                Children.Add(m);
            }
        }

        /// <summary>
        /// id is a dotted index path below this group, e.g. "1" or "0.2".
        /// </summary>
        public Element FindMember(string id)
        {
            string[] split = id.Split(new char[] { '.' }, 2);
            Element elem = _members[int.Parse(split[0])];
            if (split.Length == 1)
            {
                return elem;
            }
            return elem is Group ? ((Group)elem).FindMember(split[1]) : null;
        }

        /// <summary>
        /// The member, at any depth, whose data node is node.
        /// </summary>
        public Element FindElement(XmlNode node)
        {
            foreach (Element m in _members)
            {
                if (m.DataNode == node)
                {
                    return m;
                }
                if (m is Group)
                {
                    Element found = ((Group)m).FindElement(node);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gives the members, at any depth, the rows under node, a row of this group built by
        /// GetXml, which holds the member rows in Members order.
        /// </summary>
        public void SetMemberNodes(XmlNode node)
        {
            for (int i = 0; i < _members.Count; i++)
            {
                _members[i].DataNode = node.ChildNodes[i];
                if (_members[i] is Group)
                {
                    ((Group)_members[i]).SetMemberNodes(node.ChildNodes[i]);
                }
            }
        }

        public XmlNode GetMemberNode(string id)
        {
            Element elem = FindMember(id);
            return elem == null ? null : elem.DataNode;
        }

        /// <summary>
        /// "i" for Members[i], "i.sub" inside member group i, "" when e is not in this group.
        /// </summary>
        public string GetMemberIndex(Element e)
        {
            for (int i = 0; i < _members.Count; i++)
            {
                if (_members[i] == e)
                {
                    return i.ToString();
                }
                if (_members[i] is Group)
                {
                    string sub = ((Group)_members[i]).GetMemberIndex(e);
                    if (sub != "")
                    {
                        return i.ToString() + "." + sub;
                    }
                }
            }
            return "";
        }

        public string ElementID(Element e)
        {
            return Control.GetElementIndex(e);
        }

        /// <summary>
        /// Up, Down and Delete of a member row, as the layer rows do them; the group is appended to
        /// the history entry so that undo acts inside the group.
        /// </summary>
        public void ButtonCommand(string command, XmlNode node)
        {
            Element member = _members.Find(m => m.DataNode == node);
            if (member == null)
            {
                return;
            }
            int i = _members.IndexOf(member);
            if (command == "Up" && i > 0)
            {
                Control.AddToHistory(HistoryCode.ZIndex, HistorySubcode.Raise, member);
                Control.AddToHistory(HistoryCode.ZIndex, HistorySubcode.Raise, this, null, true);
                _members.RemoveAt(i);
                _members.Insert(i - 1, member);
                XmlNode prev = node.PreviousSibling;
                _datanode.RemoveChild(node);
                _datanode.InsertBefore(member.GetXml(Control.WholeList), prev);
                RefreshMembers();
            }
            else if (command == "Down" && i < _members.Count - 1)
            {
                Control.AddToHistory(HistoryCode.ZIndex, HistorySubcode.Lower, member);
                Control.AddToHistory(HistoryCode.ZIndex, HistorySubcode.Lower, this, null, true);
                _members.RemoveAt(i);
                _members.Insert(i + 1, member);
                XmlNode next = node.NextSibling;
                _datanode.RemoveChild(node);
                _datanode.InsertAfter(member.GetXml(Control.WholeList), next);
                RefreshMembers();
            }
            else if (command == "Delete")
            {
                // Append takes the member's indexes and XML, so it comes before the removal.
                Control.AddToHistory(HistoryCode.Grouping, HistorySubcode.Delete, member);
                Control.AddToHistory(HistoryCode.Grouping, HistorySubcode.Delete, this, null, true);
                member.Delete();
                member.ShowHandles(false);
                Children.Remove(member);
                _members.Remove(member);
                _datanode.RemoveChild(node);
                CalcSize(false, false);
            }
        }

        /// <summary>
        /// Writes a y:Repeater node when a repeat is set, then those of the member groups.
        /// </summary>
        public void SaveRepeater(XmlNode root, XmlNamespaceManager nsmgr)
        {
            if (_repeatcount > 0)
            {
                XmlNode repeater = root.OwnerDocument.CreateElement("Repeater", nsmgr.LookupNamespace("y"));
                AddAttribute(repeater, "index", Control.GetElementIndex(this));
                AddAttribute(repeater, "count", _repeatcount.ToString());
                AddAttribute(repeater, "xoffset", Str(_xoffset));
                AddAttribute(repeater, "yoffset", Str(_yoffset));
                AddAttribute(repeater, "dx", Str(_dx));
                AddAttribute(repeater, "dy", Str(_dy));
                root.AppendChild(repeater);
            }
            foreach (Element m in _members)
            {
                if (m is Group)
                {
                    ((Group)m).SaveRepeater(root, nsmgr);
                }
            }
        }

        public void LoadRepeater(XmlNode node)
        {
            ApplyRepeat(GetString(node, "count"), GetString(node, "xoffset"), GetString(node, "yoffset"),
                GetString(node, "dx"), GetString(node, "dy"));
        }

        /// <summary>
        /// Draws count copies of the members, copy k shifted by (xoffset + k * dx, yoffset + k *
        /// dy). The copies are drawn only: they are in neither Members nor the XML. Text that does
        /// not parse keeps the old value.
        /// </summary>
        public void ApplyRepeat(string count, string xoffset, string yoffset, string dx, string dy)
        {
            int n;
            double v;
            if (Int32.TryParse(count, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                _repeatcount = n;
            }
            if (Double.TryParse(xoffset, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                _xoffset = v;
            }
            if (Double.TryParse(yoffset, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                _yoffset = v;
            }
            if (Double.TryParse(dx, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                _dx = v;
            }
            if (Double.TryParse(dy, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                _dy = v;
            }
            UpdateData();
            foreach (UIElement copy in _copies)
            {
                Children.Remove(copy);
            }
            _copies.Clear();
            // The copies are read from the members' XAML, wrapped as LoadXaml wraps a layer.
            string xaml = IconCtrl.XamlCanvas;
            foreach (Element m in _members)
            {
                xaml += m.GenXaml(false, false);
            }
            xaml = Control.ParseGradient(xaml) + "</Canvas>";
            for (int k = 0; k < _repeatcount; k++)
            {
                Canvas copy = (Canvas)XamlReader.Parse(xaml);
                copy.RenderTransform = new TranslateTransform(_xoffset + k * _dx, _yoffset + k * _dy);
                copy.IsHitTestVisible = false;
                _copies.Add(copy);
                Children.Add(copy);
            }
        }

        /// <summary>
        /// The converter text is "param" or "param[conversion]"; GenXaml binds the angle with it.
        /// </summary>
        public void SetAngleConverter(string text)
        {
            _angleconv = text;
            UpdateData();
        }

        public void SetAngle(double angle)
        {
            _angle = angle;
            ApplyTransform();
            RefreshHandles();
        }

        /// <summary>
        /// Left is counter-clockwise on screen. Only the transform turns; the members are
        /// untouched. The rotation is applied before the mirror, so with one axis mirrored the
        /// angle changes the other way, as the rotate handle allows for.
        /// </summary>
        public void Rotate(bool left)
        {
            _angle += (left ? -90 : 90) * Math.Sign(_scalex * _scaley);
            ApplyTransform();
            RefreshHandles();
        }

        /// <summary>
        /// The centre of the member bounds as drawn.
        /// </summary>
        public override bool GetCenterPoint(out double x, out double y)
        {
            Point p = RenderTransform.Transform(new Point((_minx + _maxx) / 2, (_miny + _maxy) / 2));
            x = p.X;
            y = p.Y;
            return _minx <= _maxx;
        }

        /// <summary>
        /// Turns or flips the group about its own centre (_cx, _cy) as drawn, then moves that
        /// centre to where the turn or flip about (cx, cy) takes it.
        /// </summary>
        public override void Modify(string command, double cx, double cy)
        {
            double px = _cx + _bx;
            double py = _cy + _by;
            switch (command)
            {
                case "RotLeft":
                    Rotate(true);
                    Move(cx + (py - cy) - px, cy - (px - cx) - py);
                    break;
                case "RotRight":
                    Rotate(false);
                    Move(cx - (py - cy) - px, cy + (px - cx) - py);
                    break;
                case "FlipX":
                    Flip(false);
                    Move(2 * (cx - px), 0);
                    break;
                case "FlipY":
                    Flip(true);
                    Move(0, 2 * (cy - py));
                    break;
            }
        }

        /// <summary>
        /// True mirrors the y axis, false the x axis.
        /// </summary>
        public void Flip(bool yaxis)
        {
            if (yaxis)
            {
                _scaley = -_scaley;
            }
            else
            {
                _scalex = -_scalex;
            }
            ApplyTransform();
            RefreshHandles();
        }

        /// <summary>
        /// Puts the fields into the transforms and the data node; Move(0, 0) relies on it after
        /// history restores the fields.
        /// </summary>
        private void ApplyTransform()
        {
            _rform.Angle = _angle;
            _rform.CenterX = _cx;
            _rform.CenterY = _cy;
            _sform.ScaleX = _scalex;
            _sform.ScaleY = _scaley;
            _sform.CenterX = _cx;
            _sform.CenterY = _cy;
            _bform.X = _bx;
            _bform.Y = _by;
            UpdateData();
        }

        private void UpdateData()
        {
            if (_datanode == null)
            {
                return;
            }
            AddAttribute(_datanode, "angle", Str(_angle));
            AddAttribute(_datanode, "angleconv", _angleconv);
            AddAttribute(_datanode, "repeatcount", _repeatcount.ToString());
            AddAttribute(_datanode, "xoffset", Str(_xoffset));
            AddAttribute(_datanode, "yoffset", Str(_yoffset));
            AddAttribute(_datanode, "dx", Str(_dx));
            AddAttribute(_datanode, "dy", Str(_dy));
        }

        private static string Str(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// A "Group" node with the common element attributes and the group settings, holding the
        /// member nodes in Members order and nothing else.
        /// </summary>
        public override XmlNode GetXml(XmlDocument doc)
        {
            XmlNode element = base.GetXml(doc);
            XmlNode node = doc.CreateElement("Group");
            foreach (XmlAttribute attrib in element.Attributes)
            {
                AddAttribute(node, attrib.Name, attrib.Value);
            }
            _datanode = node;
            UpdateData();
            foreach (Element m in _members)
            {
                node.AppendChild(m.GetXml(doc));
            }
            return node;
        }

        /// <summary>
        /// A Canvas with the group's transforms (the drag offset left out), then the members.
        /// </summary>
        public override string GenXaml(bool bCurrent, bool ResolveAnchor, double offx = 0, double offy = 0, bool independent = false)
        {
            string angle = Str(_angle);
            if (!String.IsNullOrEmpty(_angleconv))
            {
                if (_angleconv.Contains('['))
                {
                    int i0 = _angleconv.IndexOf('[');
                    int i1 = _angleconv.IndexOf(']');
                    angle = "{Binding XPath=" + _angleconv.Substring(0, i0) + ",Converter={StaticResource Calc},ConverterParameter=" +
                        _angleconv.Substring(i0 + 1, i1 - i0 - 1).Replace(' ', '_') + "}";
                }
                else
                {
                    angle = "{Binding XPath=" + _angleconv + "}";
                }
            }
            string str = "<Canvas";
            if (!String.IsNullOrEmpty(_name))
            {
                str += " Name=\"" + _name + "\"";
            }
            str += " " + SaveVisibility() + ">";
            str += "<Canvas.RenderTransform><TransformGroup>";
            str += "<RotateTransform Angle=\"" + angle + "\" CenterX=\"" + Str(_cx) + "\" CenterY=\"" + Str(_cy) + "\" />";
            str += "<ScaleTransform ScaleX=\"" + Str(_scalex) + "\" ScaleY=\"" + Str(_scaley) + "\" CenterX=\"" + Str(_cx) + "\" CenterY=\"" + Str(_cy) + "\" />";
            str += "<TranslateTransform X=\"" + Str(_bx) + "\" Y=\"" + Str(_by) + "\" />";
            str += "</TransformGroup></Canvas.RenderTransform>";
            foreach (Element m in _members)
            {
                str += m.GenXaml(bCurrent, ResolveAnchor, offx, offy, independent);
            }
            str += "</Canvas>";
            return str;
        }

        /// <summary>
        /// An SVG group with the group's transform as a matrix.
        /// </summary>
        public override string GenSvg()
        {
            Matrix m = RenderTransform.Value;
            string str = "<g transform=\"matrix(" + Str(m.M11) + "," + Str(m.M12) + "," + Str(m.M21) + "," + Str(m.M22) + "," + Str(m.OffsetX) + "," + Str(m.OffsetY) + ")\">";
            foreach (Element member in _members)
            {
                str += member.GenSvg();
            }
            return str + "</g>";
        }

        /// <summary>
        /// Folds the offset into the base translate; base.Move then zeroes the drag translate.
        /// </summary>
        public override void Move(double dx, double dy)
        {
            _bx += dx;
            _by += dy;
            ApplyTransform();
            base.Move(dx, dy);
        }

        /// <summary>
        /// Scale and rotate handles, placed as PolyElement places them; AddHandle applies the
        /// group's transform.
        /// </summary>
        public override void AddHandles()
        {
            if (_minx > _maxx)
            {
                return;
            }
            _px = _maxx + ((_maxx - _cx) * 0.2);
            _py = _maxy + ((_maxy - _cy) * 0.2);
            _qx = _maxx + ((_maxx - _cx) * 0.5);
            AddHandle("scale", _px, _py, _anchored[0], 4);
            AddHandle("rotate", _qx, _cy, _anchored[1], 8);
        }

        /// <summary>
        /// Sets the scale or the angle live from the pointer, taken relative to the shown centre;
        /// EndResize keeps them. A scale near 0 is skipped, as RevConvCoord inverts it.
        /// </summary>
        public override void Resize(ref string handle, double x, double y)
        {
            RevConvCoord(ref x, ref y);
            double ux = x - _bx - _cx;
            double uy = y - _by - _cy;
            if (handle == "scale")
            {
                double rad = _angle * Math.PI / 180;
                double hx = (_px - _cx) * Math.Cos(rad) - (_py - _cy) * Math.Sin(rad);
                double hy = (_px - _cx) * Math.Sin(rad) + (_py - _cy) * Math.Cos(rad);
                if (Math.Abs(hx) > 0.01 && Math.Abs(ux / hx) > 0.01)
                {
                    _sform.ScaleX = ux / hx;
                }
                if (Math.Abs(hy) > 0.01 && Math.Abs(uy / hy) > 0.01)
                {
                    _sform.ScaleY = uy / hy;
                }
            }
            else if (handle == "rotate")
            {
                _rform.Angle = Math.Atan2(uy / _scaley, ux / _scalex) * 180 / Math.PI;
            }
        }

        public override void EndResize(string handle)
        {
            _angle = _rform.Angle;
            _scalex = _sform.ScaleX;
            _scaley = _sform.ScaleY;
            ApplyTransform();
            base.EndResize(handle);
        }

        /// <summary>
        /// Widens the bounds by the member bounds as the group draws them.
        /// </summary>
        public override void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
        {
            if (_minx > _maxx)
            {
                return;
            }
            Point[] corners = { new Point(_minx, _miny), new Point(_maxx, _miny), new Point(_minx, _maxy), new Point(_maxx, _maxy) };
            foreach (Point corner in corners)
            {
                Point p = RenderTransform.Transform(corner);
                minx = Math.Min(minx, p.X);
                maxx = Math.Max(maxx, p.X);
                miny = Math.Min(miny, p.Y);
                maxy = Math.Max(maxy, p.Y);
            }
        }

        public override void Enable(bool enable)
        {
            base.Enable(enable);
            foreach (Element m in _members)
            {
                m.Enable(enable);
            }
        }

        public override void RunAnim(bool run, string anim)
        {
            foreach (Element m in _members)
            {
                m.RunAnim(run, anim);
            }
        }

        public override void UpdateAnimation(XmlNode node)
        {
            foreach (Element m in _members)
            {
                m.UpdateAnimation(node);
            }
        }
    }
}

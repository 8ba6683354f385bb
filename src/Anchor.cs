/*
 * Places a small red marker on the icon canvas whose x and y can each follow an attribute, either
 * through an XPath binding under /Attributes (optionally converted) or through a looping
 * DoubleAnimation in a per-axis storyboard. Whenever the bound or animated value changes, the
 * property callbacks call SetHandles, which moves the marker and shifts the element handles and
 * ports tagged to this anchor. Anchors are built from XML, where the constructor tags handles and
 * ports, and are written back by Save, GetXml and GenSvg. Render creates _sform and _tform, which
 * Highlight, Move and SetHandles write to. Dragging runs MouseDown, then Move and Drag, then
 * EndMove.
 */
namespace IconCtrl
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Shapes;
    using System.Xml;

    /// <summary>
    /// Derives from BaseObj, a Canvas, so the ellipse and label added by Render are its children
    /// and RenderTransform positions the whole marker.
    /// </summary>
    public class Anchor : BaseObj
    {
        /// <summary>
        /// Handle mode of a corner that only marks the bounds.
        /// </summary>
        public const int Part1 = 0;

        /// <summary>
        /// Direction 1 moves an anchor only vertically, and its handles follow the y parameter.
        /// </summary>
        public enum AnchorDirection
        {
            Vertical = 1,
        }

        /// <summary>
        /// _x and _y hold the committed position shown through _tform; SetHandles changes them from
        /// bindings or animations, and EndMove copies the drag position into them.
        /// </summary>
        private double _x;
        private double _y;
        private string _name;
        /// <summary>
        /// _xparam and _yparam keep the raw parameter text, either one attribute name or a
        /// comma-separated list; _xconv and _yconv hold the conversion expression passed to Calc or
        /// MCalc.
        /// </summary>
        private string _xparam;
        private string _xconv;
        private string _yparam;
        private string _yconv;
        /// <summary>
        /// The split form of _xparam and _yparam, rebuilt by SetXParam and SetYParam; Run,
        /// UpdateAnimation and Refresh test membership or count here rather than the raw text.
        /// </summary>
        private List<string> _xparams;
        private List<string> _yparams;
        /// <summary>
        /// Loaded from the 'direction' attribute and written back as it is by GetXml, Save and
        /// GenSvg; other code reads and changes it through Direction.
        /// </summary>
        private int _direction;
        private bool _ashandle;

        private IconCtrl _parent;
        private System.Windows.Shapes.Ellipse _ellipse;
        /// <summary>
        /// _sform scales the marker for highlighting and _tform places it at the position; both
        /// exist only once Render has run.
        /// </summary>
        private ScaleTransform _sform;
        private TranslateTransform _tform;

        private List<Handle> _handles;
        private List<Port> _ports;

        /// <summary>
        /// _indrag is set when the parent accepts a drag in Anchor_MouseDown and cleared by
        /// EndMove; _x0 and _y0 hold the in-drag position that Move accumulates.
        /// </summary>
        private bool _indrag;
        private double _x0;
        private double _y0;

        /// <summary>
        /// One storyboard per axis, created on first use by SetupAnimation and dropped by
        /// ResetAnimation.
        /// </summary>
        private Storyboard _xstoryboard;
        private Storyboard _ystoryboard;

        /// <summary>
        /// The element last built by GetXml; UpdateData edits attributes on it, so GetXml has to
        /// run before UpdateData.
        /// </summary>
        private XmlNode _datanode;

        /// <summary>
        /// Reads position, direction, params and the handle flag from the node, then resolves each
        /// y:Handle child to an element handle and each y:Port child to a port and tags them to
        /// this anchor. Bindings or animations for x and y are set up last, after all tagging.
        /// </summary>
        public Anchor(XmlNode node, IconCtrl parent, string name, XmlNamespaceManager nsmgr, int elementoffset)
        {
            _parent = parent;
            _name = name;
            _x = GetDouble(node, "x");
            _y = GetDouble(node, "y");
            // GetInt yields 0 when the attribute is missing or not an integer.
            _direction = GetInt(node, "direction");
            // The lists must exist before SetXParam and SetYParam clear and fill them.
            _xparams = new List<string>();
            _yparams = new List<string>();
            SetXParam(GetString(node, "xparam"));
            _xconv = GetString(node, "xconv");
            SetYParam(GetString(node, "yparam"));
            _yconv = GetString(node, "yconv");
            // A missing or non-boolean 'handle' attribute leaves _ashandle false, because TryParse
            // writes false when it fails.
            Boolean.TryParse(GetString(node, "handle"), out _ashandle);

            _handles = new List<Handle>();
            _ports = new List<Port>();

            // Child elements are matched in the namespace bound to prefix 'y' in nsmgr.
            XmlNodeList list = node.SelectNodes("y:Handle", nsmgr);
            foreach (XmlNode hnode in list)
            {
                string owner = GetString(hnode, "owner");
                string id = GetString(hnode, "id");
                // The owning element is located from the 'owner' attribute together with
                // elementoffset.
                Element ownere = parent.FindElement(owner, elementoffset);
                Handle handle = ownere.FindHandle(id);
                double dx = GetDouble(hnode, "dx");
                double dy = GetDouble(hnode, "dy");
                // dx and dy default to 0 when absent, since GetDouble returns 0 for a missing
                // attribute.
                handle.SetOffset(dx, dy);
                bool reverse = false;
                // reverse stays false without the attribute; when present it must read 'true' or
                // 'false' in any case, or Boolean.Parse throws FormatException.
                if (hnode.Attributes["reverse"] != null)
                {
                    reverse = Boolean.Parse(hnode.Attributes["reverse"].Value);
                }
                ownere.TagAnchor(id, this, reverse);
            }

            XmlNodeList list2 = node.SelectNodes("y:Port", nsmgr);
            foreach (XmlNode hnode in list2)
            {
                string pname = GetString(hnode, "name");
                double dx = GetDouble(hnode, "dx");
                double dy = GetDouble(hnode, "dy");
                bool reverse = false;
                if (hnode.Attributes["reverse"] != null)
                {
                    reverse = Boolean.Parse(hnode.Attributes["reverse"].Value);
                }
                // A port name that FindPort can't resolve returns null and that entry is skipped.
                Port port = parent.FindPort(pname);
                if (port != null)
                {
                    // Tagged as the handles are, so the AnchorSelector can free or move it.
                    port.TagAnchor(null, this, reverse);
                    port.SetOffset(dx, dy);
                }
            }

            // Only non-empty params get a binding or animation; SetValue also re-splits the param
            // and stores the conversion again.
            if (!String.IsNullOrEmpty(_xparam))
            {
                SetValue("xparam", _xparam, _xconv);
            }
            if (!String.IsNullOrEmpty(_yparam))
            {
                SetValue("yparam", _yparam, _yconv);
            }

            MouseEnter +=new MouseEventHandler(Anchor_MouseEnter);
            MouseLeave +=new MouseEventHandler(Anchor_MouseLeave);
            MouseDown +=new MouseButtonEventHandler(Anchor_MouseDown);
        }

        /// <summary>
        /// Creates an anchor at a given point with no params, handles or ports; direction is 0,
        /// AsHandle is false and the param and conversion strings stay null.
        /// </summary>
        public Anchor(double x, double y, IconCtrl parent, string name)
        {
            _parent = parent;
            _x = x;
            _y = y;
            _name = name;
            _direction = 0;
            _handles = new List<Handle>();
            _ports = new List<Port>();
            _xparams = new List<string>();
            _yparams = new List<string>();

            MouseEnter +=new MouseEventHandler(Anchor_MouseEnter);
            MouseLeave +=new MouseEventHandler(Anchor_MouseLeave);
            MouseDown +=new MouseButtonEventHandler(Anchor_MouseDown);
        }

        public string Name
        {
            get { return _name; }
        }

        public double X
        {
            get { return _x; }
        }
        
        public double Y
        {
            get { return _y; }
        }

        public int Direction
        {
            get { return _direction; }
            set { _direction = value; }
        }

        public bool AsHandle
        {
            get { return _ashandle; }
            set { _ashandle = value; }
        }

        /// <summary>
        /// Null until GetXml has run.
        /// </summary>
        public XmlNode DataNode
        {
            get { return _datanode; }
        }

        /// <summary>
        /// Returns the raw text for one of the four keys; an unknown key yields the empty string,
        /// while a param that was never set yields null.
        /// </summary>
        public string GetParam(string name)
        {
            string val = "";
            switch (name)
            {
            case "xparam":
                val = _xparam;
                break;
            case "yparam":
                val = _yparam;
                break;
            case "xconv":
                val = _xconv;
                break;
            case "yconv":
                val = _yconv;
                break;
            }
            return val;
        }

        /// <summary>
        /// Only stores the text; unlike SetValue it creates no binding or animation. Unknown keys
        /// are ignored.
        /// </summary>
        public void SetParam(string name, string value)
        {
            switch (name)
            {
            case "xparam":
                SetXParam(value);
                break;
            case "yparam":
                SetYParam(value);
                break;
            case "xconv":
                _xconv = value;
                break;
            case "yconv":
                _yconv = value;
                break;
            }
        }

        /// <summary>
        /// Stores the raw text and rebuilds _xparams by splitting on commas without trimming: 'a,b'
        /// gives 'a' and 'b', while 'a, b' gives 'a' and ' b'. Null or empty text leaves the list
        /// empty.
        /// </summary>
        private void SetXParam(string param)
        {
            _xparam = param;
            _xparams.Clear();
            if (!String.IsNullOrEmpty(param))
            {
                var strings = param.Split(',');
                foreach (string s in strings)
                {
                    _xparams.Add(s);
                }
            }
        }

        /// <summary>
        /// Same as SetXParam, for the y axis.
        /// </summary>
        private void SetYParam(string param)
        {
            _yparam = param;
            _yparams.Clear();
            if (!String.IsNullOrEmpty(param))
            {
                var strings = param.Split(',');
                foreach (string s in strings)
                {
                    _yparams.Add(s);
                }
            }
        }

        /// <summary>
        /// Resumes or pauses the storyboard of each axis whose param list names anim, so x driven
        /// by 'a,b' reacts to both 'a' and 'b', and one call can affect both axes. _parent is
        /// passed because SetAnimation began the storyboards as controllable on that object.
        /// </summary>
        public void Run(bool run, string anim)
        {
            if (_xparams.Contains(anim))
            {
                if (run)
                {
                    _xstoryboard.Resume(_parent);
                }
                else
                {
                    _xstoryboard.Pause(_parent);
                }
            }
            if (_yparams.Contains(anim))
            {
                if (run)
                {
                    _ystoryboard.Resume(_parent);
                }
                else
                {
                    _ystoryboard.Pause(_parent);
                }
            }
        }

        /// <summary>
        /// The scale sits before _tform in the transform group, so it acts around the local origin
        /// where Render centres the ellipse, and the marker grows in place to 12 by 12.
        /// </summary>
        public void Highlight(bool bOn)
        {
            if (bOn)
            {
                _sform.ScaleX = 1.5;
                _sform.ScaleY = 1.5;
            }
            else
            {
                _sform.ScaleX = 1.0;
                _sform.ScaleY = 1.0;
            }
        }

        /// <summary>
        /// Each tagged handle is highlighted both through its owner element and on itself, then
        /// each tagged port.
        /// </summary>
        private void HighlightTag(bool bOn)
        {
            foreach (Handle h in _handles)
            {
                h.Owner.Highlight(bOn, h);
                h.Highlight(bOn);
            }
            foreach (Port p in _ports)
            {
                p.Highlight(bOn, true);
            }
        }

        /// <summary>
        /// Target of the x binding or animation; its change callback moves the marker, so values
        /// here are already converted to canvas units.
        /// </summary>
        public double AnchorX
        {
            get { return (double)GetValue(AnchorXProperty); }
            set { SetValue(AnchorXProperty, value); }
        }

        public double AnchorY
        {
            get { return (double)GetValue(AnchorYProperty); }
            set { SetValue(AnchorYProperty, value); }
        }

        /// <summary>
        /// Runs for each new AnchorX value from a binding or animation clock and passes manually
        /// false, so nothing is written back to the attributes.
        /// </summary>
        private static void OnAnchorXChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            var eobj = source as Anchor;
            double x = eobj.AnchorX;
            eobj.SetHandles(false, x, false);
        }

        private static void OnAnchorYChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            var eobj = source as Anchor;
            double y = eobj.AnchorY;
            eobj.SetHandles(true, y, false);
        }

        /// <summary>
        /// Ignored while a drag is active; otherwise a drag starts only if the parent accepts it,
        /// and the current position is copied to _x0 and _y0 for Move to add to.
        /// </summary>
        private void Anchor_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_indrag)
            {
                return;
            }
            if (_parent.DragAnchor(this))
            {
                _x0 = _x;
                _y0 = _y;
                _indrag = true;
            }
        }

        /// <summary>
        /// Clears the highlight in every case, including during a drag.
        /// </summary>
        private void Anchor_MouseLeave(object sender, MouseEventArgs e)
        {
            Highlight(false);
            HighlightTag(false);
        }

        /// <summary>
        /// No highlight is shown while a drag is in progress.
        /// </summary>
        private void Anchor_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_indrag)
            {
                return;
            }
            Highlight(true);
            HighlightTag(true);
        }

        /// <summary>
        /// Builds an unattached 'Anchor' element with no namespace and no coordinates, with
        /// directinit fixed to 'false', and keeps it as DataNode for UpdateData.
        /// </summary>
        public XmlNode GetXml(XmlDocument doc)
        {
            XmlElement anode = doc.CreateElement("Anchor");
            AddAttribute(anode, "name", _name);
            AddAttribute(anode, "direction", _direction.ToString());
            AddAttribute(anode, "directinit", "false");
            AddAttribute(anode, "xparam", _xparam);
            AddAttribute(anode, "xconv", _xconv);
            AddAttribute(anode, "yparam", _yparam);
            AddAttribute(anode, "yconv", _yconv);
            AddAttribute(anode, "handle", _ashandle.ToString());
            _datanode = anode;
            return anode;
        }

        /// <summary>
        /// attrib must be one of the attributes GetXml wrote on DataNode.
        /// </summary>
        public void UpdateData(string attrib, string value)
        {
            _datanode.Attributes[attrib].Value = value;
        }

        /// <summary>
        /// Replaces any y:Anchor with the same name under root by a fresh element appended at the
        /// end, so saving twice leaves a single element. Each handle is saved with its owner's
        /// index from the parent, and each port writes its own entry.
        /// </summary>
        public void Save(XmlNode root, XmlNamespaceManager nsmgr)
        {
            XmlNode anode = null;
            foreach (XmlNode candidate in root.SelectNodes("y:Anchor", nsmgr))
            {
                if (GetString(candidate, "name") == _name)
                {
                    anode = candidate;
                    break;
                }
            }
            if (anode != null)
            {
                anode.ParentNode.RemoveChild(anode);
            }
            // Created in the namespace bound to 'y' so a later SelectNodes("y:Anchor") finds it
            // again.
            anode = root.OwnerDocument.CreateElement("Anchor", nsmgr.LookupNamespace("y"));
            AddAttribute(anode, "name", _name);
            root.AppendChild(anode);
            // Invariant culture keeps the decimal point, so 12.5 is written '12.5' under any UI
            // culture and GetDouble reads it back.
            AddAttribute(anode, "x", _x.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(anode, "y", _y.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(anode, "direction", _direction.ToString());
            AddAttribute(anode, "xparam", _xparam);
            AddAttribute(anode, "xconv", _xconv);
            AddAttribute(anode, "yparam", _yparam);
            AddAttribute(anode, "yconv", _yconv);
            AddAttribute(anode, "handle", _ashandle.ToString());
            foreach (Handle h in _handles)
            {
                string index = _parent.GetElementIndex(h.Owner);
                h.Save(anode, index, nsmgr);
            }
            foreach (Port port in _ports)
            {
                port.SaveAnchor(anode, nsmgr);
            }
        }

        /// <summary>
        /// Writes the same fields as Save as one 'anchor' string with handle and port entries
        /// nested inside; a null param concatenates as nothing, giving xparam="".
        /// </summary>
        public string GenSvg()
        {
            string text = "<anchor ";
            text += "name=\"" + _name + "\" ";
            text += "x=\"" + _x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            text += "y=\"" + _y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            text += "direction=\"" + _direction.ToString() + "\" ";
            text += "xparam=\"" + _xparam + "\" ";
            text += "xconv=\"" + _xconv + "\" ";
            text += "yparam=\"" + _yparam + "\" ";
            text += "yconv=\"" + _yconv + "\" ";
            text += "handle=\"" + _ashandle.ToString() + "\">";

            foreach (Handle h in _handles)
            {
                string index = _parent.GetElementIndex(h.Owner);
                text += h.GenSvg(index);
            }
            foreach (Port port in _ports)
            {
                text += port.GenAnchorSvg();
            }
            text += "</anchor>";
            return text;
        }

        /// <summary>
        /// Builds the marker: a transform group of neutral translation, highlight scale and
        /// position, an 8 by 8 red ellipse centred on the local origin, and the name in red above
        /// it. When not visible it is hidden, so it keeps its layout slot; ZIndex 100 draws it
        /// above siblings with lower ZIndex.
        /// </summary>
        public void Render(bool visible)
        {
            TransformGroup tg = new TransformGroup();
            // This first translation stays at index 0, which BaseObj.Move resets to zero.
            tg.Children.Add(new TranslateTransform(0, 0));
            tg.Children.Add(_sform = new ScaleTransform(1, 1));
            tg.Children.Add(_tform = new TranslateTransform(_x, _y));
            RenderTransform = tg;

            _ellipse = new System.Windows.Shapes.Ellipse();
            _ellipse.SetValue(LeftProperty, -4.0);
            _ellipse.SetValue(TopProperty, -4.0);
            _ellipse.Width = 8.0;
            _ellipse.Height = 8.0;
            _ellipse.Fill = Brushes.Red;
            Children.Add(_ellipse);

            TextBlock tb1 = new TextBlock();
            tb1.Text = _name;
            tb1.Foreground = Brushes.Red;
            tb1.SetValue(TopProperty, -20.0);
            tb1.SetValue(LeftProperty, -5.0);
            Children.Add(tb1);

            if (!visible)
            {
                Visibility = Visibility.Hidden;
            }

            SetValue(Panel.ZIndexProperty, 100);
        }

        /// <summary>
        /// Stops and removes both animations and clears their parameters, so Run and
        /// UpdateAnimation ignore this anchor afterwards.
        /// </summary>
        public void ResetAnimation()
        {
            if (_xstoryboard != null)
            {
                _xstoryboard.Pause(_parent);
                // The clocks leave the anchor, so the value set or bound next takes effect.
                _xstoryboard.Remove(_parent);

                _xstoryboard = null;
                SetXParam("");
            }

            if (_ystoryboard != null)
            {
                _ystoryboard.Pause(_parent);
                // The clocks leave the anchor, so the value set or bound next takes effect.
                _ystoryboard.Remove(_parent);

                _ystoryboard = null;
                SetYParam("");
            }
        }

        /// <summary>
        /// A single name is looked up as an XPath relative to the parent's AttribNode; if it finds
        /// a node whose 'type' is DoubleAnimation the axis is animated, otherwise the axis is bound
        /// to /Attributes/value. A comma list skips the lookup and always binds through MCalc. A
        /// param other than 'xparam' or 'yparam' does nothing.
        /// </summary>
        public void SetValue(string param, string value, string conversion)
        {
            XmlNode anode = null;
            if (!value.Contains(','))
            {
                anode = _parent.AttribNode.SelectSingleNode(value);
            }
            
            if (param == "xparam")
            {
                SetXParam(value);
                _xconv = conversion;
                if (anode != null && anode.Attributes["type"].Value == "DoubleAnimation")
                {
                    SetupAnimation("x", anode, conversion, true);
                }
                else
                {
                    SetBinding(AnchorXProperty, value, conversion);
                }
            }
            else if (param == "yparam")
            {
                SetYParam(value);
                _yconv = conversion;
                if (anode != null && anode.Attributes["type"].Value == "DoubleAnimation")
                {
                    SetupAnimation("y", anode, conversion, true);
                }
                else
                {
                    SetBinding(AnchorYProperty, value, conversion);
                }
            }
        }

        /// <summary>
        /// Clears bindings only on axes with a param; running storyboards are left alone, which
        /// ResetAnimation handles.
        /// </summary>
        public void ClearBinding()
        {
            if (!String.IsNullOrEmpty(_xparam))
            {
                BindingOperations.ClearBinding(this, AnchorXProperty);
            }
            if (!String.IsNullOrEmpty(_yparam))
            {
                BindingOperations.ClearBinding(this, AnchorYProperty);
            }
        }

        /// <summary>
        /// Rebuilds the animation of each axis whose params contain the node's name while keeping
        /// its running state: a running storyboard is paused, emptied, refilled by SetupAnimation
        /// without renaming, and resumed. SetAnimation begins it again and pauses it unless 'run'
        /// is true, so the final Resume restores the state it had before.
        /// </summary>
        public void UpdateAnimation(XmlNode node)
        {
            if ((_xstoryboard != null) && _xparams.Contains(node.Name))
            {
                bool run = !_xstoryboard.GetIsPaused(_parent);
                if (run)
                {
                    _xstoryboard.Pause(_parent);
                }
                _xstoryboard.Children.Clear();
                SetupAnimation("x", node, _xconv, false);
                if (run)
                {
                    _xstoryboard.Resume(_parent);
                }
            }
            if ((_ystoryboard != null) && _yparams.Contains(node.Name))
            {
                bool run = !_ystoryboard.GetIsPaused(_parent);
                if (run)
                {
                    _ystoryboard.Pause(_parent);
                }
                _ystoryboard.Children.Clear();
                SetupAnimation("y", node, _yconv, false);
                if (run)
                {
                    _ystoryboard.Resume(_parent);
                }
            }
        }

        /// <summary>
        /// Storyboard targets are resolved by name in the parent's name scope, so on the first
        /// setup the anchor is registered under its name plus 'anchorx' or 'anchory', replacing an
        /// earlier registration: anchor 'A1' animating y becomes 'A1anchory'.
        /// </summary>
        private void SetupAnimation(string side, XmlNode node, string conversion, bool initial)
        {
            string name = _name + "anchor" + side;
            DependencyProperty property = (side == "x") ? AnchorXProperty : AnchorYProperty;
            Storyboard storyboard = null;
            if (side == "x")
            {
                if (_xstoryboard == null)
                {
                    _xstoryboard = new Storyboard();
                }
                storyboard = _xstoryboard;
            }
            else
            {
                if (_ystoryboard == null)
                {
                    _ystoryboard = new Storyboard();
                }
                storyboard = _ystoryboard;
            }

            if (initial)
            {
                if (_parent.FindName(name) != null)
                {
                    _parent.UnregisterName(name);
                }
                _parent.RegisterName(name, this);
            }

            SetAnimation(_parent, name, storyboard, property, node, conversion);
        }

        /// <summary>
        /// The bindings set no Source, so the XPath is evaluated against the inherited DataContext.
        /// A comma list becomes a MultiBinding of one-way bindings fed to MCalc with the conversion
        /// as parameter; a single name becomes one binding that goes through Calc only when a
        /// conversion is given.
        /// </summary>
        private void SetBinding(DependencyProperty property, string value, string conversion)
        {
            if (value.Contains(','))
            {
                var list = value.Split(',');
                MultiBinding mb = new MultiBinding();
                for (int i = 0; i < list.Length; i++)
                {
                    Binding b = new Binding();
                    b.XPath = "/Attributes/" + list[i];
                    b.Mode = BindingMode.OneWay;
                    mb.Bindings.Add(b);
                }
                mb.Converter = new MCalc();
                mb.ConverterParameter = conversion;
                BindingOperations.SetBinding(this, property, mb);
            }
            else
            {
                Binding binding = new Binding();
                binding.XPath = "/Attributes/" + value;
                if (!String.IsNullOrEmpty(conversion))
                {
                    binding.Converter = new Calc();
                    binding.ConverterParameter = conversion;
                }
                BindingOperations.SetBinding(this, property, binding);
            }
        }

        /// <summary>
        /// Reports the committed position, not the position during a drag.
        /// </summary>
        public override void GetBasePoint(out double x, out double y)
        {
            x = _x;
            y = _y;
        }

        /// <summary>
        /// Changes the stored position only; neither _tform nor the tagged handles and ports are
        /// updated here.
        /// </summary>
        public void Shift(double dx, double dy)
        {
            _x += dx;
            _y += dy;
        }

        /// <summary>
        /// Adds the delta to the drag position, shows it through _tform, then lets BaseObj reset
        /// the first translation; _x and _y stay put until EndMove. From (10,20), two calls of
        /// Move(3,-2) put the marker at (16,16).
        /// </summary>
        public override void Move(double dx, double dy)
        {
            _x0 += dx;
            _y0 += dy;
            _tform.X = _x0;
            _tform.Y = _y0;

            base.Move(dx, dy);
        }

        /// <summary>
        /// Re-applies the current bound or animated value of each axis that has params, moving the
        /// marker and its handles to match.
        /// </summary>
        public void Refresh()
        {
            if (_xparams.Count > 0)
            {
                SetHandles(false, AnchorX, false);
            }
            if (_yparams.Count > 0)
            {
                SetHandles(true, AnchorY, false);
            }
        }

        /// <summary>
        /// Moves one axis to value and shifts every tagged handle by the difference, so _x 10
        /// becoming 14 shifts handles by (4,0), while ports receive the absolute value. Automatic
        /// changes mark the parent's size as changed; manual ones write the value back to the
        /// attribute through ReverseSet instead.
        /// </summary>
        public void SetHandles(bool yvalue, double value, bool manually)
        {
            if (!manually)
            {
                _parent.SmartIconSizeChanged = true;
            }
            double dx = 0;
            double dy = 0;
            if (yvalue)
            {
                dy = value - _y;
                _y = value;
                _tform.Y = _y;
            }
            else
            {
                dx = value - _x;
                _x = value;
                _tform.X = _x;
            }
            foreach (Handle handle in _handles)
            {
                handle.SetPositionDelta(dx, dy);
                // Each owner refreshes once per tagged handle, so an owner with several handles
                // here is refreshed several times.
                handle.Owner.UpdateClipping();
                handle.Owner.RefreshHandles();
            }
            foreach (Port p in _ports)
            {
                p.SetPosition(yvalue, value);
            }
            if (manually)
            {
                if (yvalue && !String.IsNullOrEmpty(_yparam))
                {
                    ReverseSet(_yparam, _yconv, value);
                }
                else if (!yvalue && !String.IsNullOrEmpty(_xparam))
                {
                    ReverseSet(_xparam, _xconv, value);
                }
            }
        }

        /// <summary>
        /// Converts the coordinate back to attribute units with Calc.ConvertBack and the
        /// conversion, then writes it as the text of the node param selects under AttribNode. An
        /// 'int' attribute is truncated toward zero, so 7.9 is written '7' and -7.9 '-7'; other
        /// types keep invariant-culture decimals.
        /// </summary>
        private void ReverseSet(string param, string conv, double value)
        {
            Calc c = new Calc();
            double cval = (double)c.ConvertBack(value.ToString(CultureInfo.InvariantCulture.NumberFormat), null, conv, null);
            var attrib = _parent.AttribNode.SelectSingleNode(param);
            if (attrib != null)
            {
                if (attrib.Attributes["type"].Value == "int")
                {
                    int intVal = (int)cval;
                    attrib.InnerText = intVal.ToString();
                }
                else
                {
                    attrib.InnerText = cval.ToString(CultureInfo.InvariantCulture.NumberFormat);
                }
            }
        }

        /// <summary>
        /// Passes the pointer coordinates to every tagged handle and port; the marker itself moves
        /// through Move.
        /// </summary>
        public void Drag(double x, double y)
        {
            foreach (Handle h in _handles)
            {
                h.Move(x, y);
            }
            foreach (Port p in _ports)
            {
                p.Drag(x, y);
            }
        }

        /// <summary>
        /// Commits the drag position, then ends every handle move before any owner updates its
        /// clip, so each clip is computed from final handle positions; ports finish next and the
        /// parent recomputes its size last.
        /// </summary>
        public void EndMove()
        {
            _indrag = false;
            _x = _x0;
            _y = _y0;

            foreach (Handle h in _handles)
            {
                h.EndMove();
            }
            foreach (Handle h in _handles)
            {
                h.Owner.UpdateClip();
            }
            foreach (Port p in _ports)
            {
                p.EndMove();
            }
            _parent.RecalcSize();
        }

        /// <summary>
        /// Iterates backwards because UntagAnchor can remove the handle from _handles; the ports
        /// are untagged from a copy, since each one leaves _ports.
        /// </summary>
        public void Delete()
        {
            int cnt = _handles.Count;
            for (int i = cnt-1; i >= 0; --i)
            {
                _handles[i].UntagAnchor();
            }
            foreach (Port p in _ports.ToArray())
            {
                p.UntagAnchor(this);
            }
        }

        /// <summary>
        /// The handles and ports that this anchor moves.
        /// </summary>
        internal List<Handle> Handles
        {
            get { return _handles; }
        }

        internal List<Port> Ports
        {
            get { return _ports; }
        }
        
        /// <summary>
        /// A handle already in the list is ignored, so tagging twice keeps one entry.
        /// </summary>
        public void TagHandle(Handle handle)
        {
            if (_handles.IndexOf(handle) == -1)
            {
                _handles.Add(handle);
            }
        }

        /// <summary>
        /// Removes the first matching entry; nothing happens when the handle isn't tagged.
        /// </summary>
        public void UntagHandle(Handle handle)
        {
            _handles.Remove(handle);
        }

        /// <summary>
        /// Unlike TagHandle, appends without checking for an existing entry.
        /// </summary>
        public void TagPort(Port port)
        {
            _ports.Add(port);
        }

        public void UntagPort(Port port)
        {
            _ports.Remove(port);
        }

        /// <summary>
        /// Default 0.0 with a change callback; WPF calls it only when the effective value changes,
        /// so a binding that yields the same value again moves nothing.
        /// </summary>
        public static readonly DependencyProperty AnchorXProperty = 
            DependencyProperty.Register("AnchorX", typeof(double), typeof(Anchor), new FrameworkPropertyMetadata(0.0, new PropertyChangedCallback(OnAnchorXChanged)));
        public static readonly DependencyProperty AnchorYProperty =
            DependencyProperty.Register("AnchorY", typeof(double), typeof(Anchor), new FrameworkPropertyMetadata(0.0, new PropertyChangedCallback(OnAnchorYChanged)));
    }
}

/*
 * Wraps one WPF visual, usually a Shape, in an editable icon element and keeps its stroke, fill,
 * dash and thickness as strings. The strings are read lazily from the source XAML node (GetStroke,
 * GetFill) and applied to the visual through ChangeProperty. They are written back as XAML text
 * (SimpleProperty, GradientFill) and as an "Element" data node (GetXml). That node is remembered
 * in _datanode, and later edits, clip links and LoadAnimation write attributes into it, so GetXml
 * has to run first. The class also keeps resize handles in step with anchor names. It keeps
 * two-way clipping links to other elements and rebuilds the clip geometry from them. It runs an
 * optional marching-dash storyboard that it can pause and resume. The host editor, reached through
 * Control, drives dragging, history, colors and gradient lookup. Most virtual members do nothing
 * here and exist to be overridden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using Microsoft.Win32;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Animation;

namespace IconCtrl
{
    /// <summary>
    /// The wrapped visual is added to this container's Children, and a left click anywhere on the
    /// container drives selection and dragging.
    /// </summary>
    public class Element : TagObj
    {
        /// <summary>
        /// Kept in step with the wrapped FrameworkElement's Name by the constructor and ChangeName.
        /// </summary>
        protected string _name;                     // Shape name
        /// <summary>
        /// The XAML node the element was read from; GetStroke and GetFill read it only when their
        /// cached string is still null.
        /// </summary>
        protected XmlNode _xmlnode;
        /// <summary>
        /// Many members cast this to Shape without checking, so they expect a Shape here.
        /// </summary>
        protected UIElement _element;
        protected double _thickness = 4;            // Stroke thickness temporarily needed to be 4
        /// <summary>
        /// Checked on mouse down, so a disabled element cannot start a drag even though it still
        /// receives the click.
        /// </summary>
        private bool _isEnabled = true;             // Element is enabled for edit or not
        /// <summary>
        /// Index-aligned with _anchored: handle i is tagged by the anchor name in _anchored[i].
        /// </summary>
        protected List<Handle> _handles;
        /// <summary>
        /// Must exist before AddHandle runs, because AddHandle grows it to match the handle count.
        /// </summary>
        protected List<string> _anchored;           // Anchored element name placed on handle
        /// <summary>
        /// Despite the comment above, these are the elements whose rendered geometry forms this
        /// element's Clip (see UpdateClip).
        /// </summary>
        protected List<Element> _clipped;           // Clipping of other elements
        /// <summary>
        /// Reverse links: the elements whose clip includes this one, so a change here can make them
        /// rebuild their clip.
        /// </summary>
        protected List<Element> _clipping;
        /// <summary>
        /// Non-null only while a dash motion is set; it is begun as controllable with this as the
        /// containing object, so Pause and Resume must pass this too.
        /// </summary>
        protected Storyboard _storyboard;
        protected string _stroke;
        protected string _strokethickness;
        protected string _strokedash;
        /// <summary>
        /// Name of the motion node under Control.AttribNode; null or empty means no dash animation.
        /// </summary>
        protected string _dashmotion;
        /// <summary>
        /// Same forms as _stroke, plus "%color" for a literal color and a bare gradient name such
        /// as "Sphere" or "Custom".
        /// </summary>
        protected string _fill;
        /// <summary>
        /// Set by GetXml; ChangeProperty, the clip methods, SetSelected and LoadAnimation write
        /// attributes into this node afterwards.
        /// </summary>
        protected XmlNode _datanode;                // Memorize the XmlNode for update
        protected XmlNode _positionnode;            // Position node in the data dictionary
        /// <summary>
        /// Arrow heads at each line end; null when that end has no arrow, which ArrowAttached and
        /// the arrow methods test.
        /// </summary>
        protected ArrowHead _atstart;
        protected ArrowHead _atend;

        /// <summary>
        /// Leaves _element and _anchored null, so a caller has to supply the visual and call
        /// InitializeAnchored before handles are added.
        /// </summary>
        public Element()
        {
            OnPfs = false;
            OnLabel = false;
            OnCloud = null;
            _handles = new List<Handle>();
        }

        /// <summary>
        /// The click handler goes on this container, not on the visual, so clicks on any child
        /// reach _element_MouseDown.
        /// </summary>
        public Element(UIElement element) : base(element)
        {
            _element = element;
            if (element is FrameworkElement)
            {
                _name = ((FrameworkElement)element).Name;
            }
            OnPfs = false;
            OnLabel = false;
            _handles = new List<Handle>();
            MouseLeftButtonDown +=new MouseButtonEventHandler(_element_MouseDown);
            if (element is Shape)
                ((Shape)element).Loaded += new RoutedEventHandler(Element_Loaded);
            Children.Add(element);
        }

        /// <summary>
        /// Does nothing unless clip sources were attached before loading, for example through
        /// LoadClip.
        /// </summary>
        private void Element_Loaded(object sender, RoutedEventArgs e)
        {
            if (_clipped != null && _clipped.Count > 0)
                UpdateClip();
        }
        public Shape Shape
        {
            get
            {
                if (_element is Shape)
                    return (Shape)_element;
                else
                    return null;
            }
        }
        public string Name
        {
            get { return _name; }
        }
        /// <summary>
        /// Bit mask of attached arrows: 1 for the start, 2 for the end, so an element with both
        /// arrows gives 3.
        /// </summary>
        public int ArrowAttached
        {
            get
            {
                int ret = 0;
                if (_atstart != null)
                    ret |= 1;
                if (_atend != null)
                    ret |= 2;
                return ret;
            }
        }
        /// <summary>
        /// Gives the arrow's Scale string, or "" when that end has no arrow; GetArrowSize returns
        /// the same result.
        /// </summary>
        public string ArrowSize(bool start)
        {
            if (start && _atstart != null)
                return _atstart.Scale;
            else if (!start && _atend != null)
                return _atend.Scale;
            return "";
        }
        public string Stroke
        {
            get { return _stroke; }
        }
        public string Fill
        {
            get { return _fill; }
        }
 
        /// <summary>
        /// Does not change _name or hook Loaded, and adds to Children without clearing them, so
        /// callers such as ReplaceElement clear first.
        /// </summary>
        public void SetElement(UIElement element)
        {
            _element = element;
            // Taken off first, so a replaced element does not answer a click twice.
            MouseLeftButtonDown -= new MouseButtonEventHandler(_element_MouseDown);
            MouseLeftButtonDown += new MouseButtonEventHandler(_element_MouseDown);
            Children.Add(element);
        }
        /// <summary>
        /// The order matters: old children are removed, the new visual is added, AddBack lets
        /// derived types restore extra children, and the handles are rebuilt against the new
        /// geometry.
        /// </summary>
        public virtual void ReplaceElement(UIElement element)
        {
            Children.Clear();
            SetElement(element);
            AddBack();
            RefreshHandles();
        }
        /// <summary>
        /// The base version has no center and returns false with both outputs zero.
        /// </summary>
        virtual public bool GetCenterPoint(out double x, out double y)
        {
            x = 0;
            y = 0;
            return false;
        }

        virtual public void Modify(string command, double cx, double cy)
        {
        }

        protected virtual void AddBack()
        {
        }

        /// <summary>
        /// Host editor; it must be set before methods that dereference it without a check, such as
        /// ChangeDashMotion, HandleSelected and ShowHandles in editor mode.
        /// </summary>
        public IconCtrl Control
        {
            set;
            get;
        }

        /// <summary>
        /// When true, clicks and handle picks are only reported through IconEditorEvent, and
        /// handles are placed on the parent canvas instead of the editor layer.
        /// </summary>
        public bool OnPfs
        {
            set;
            get;
        }

        public bool OnLabel
        {
            set;
            get;
        }
        public Cloud OnCloud
        {
            set;
            get;
        }
        public int Index
        {
            set;
            get;
        }
        public XmlNode DataNode
        {
            set
            {
                _datanode = value;
            }
            get
            {
                return _datanode;
            }
        }

        /// <summary>
        /// A disabled element stays visible at 0.3 opacity, but _isEnabled then blocks dragging in
        /// _element_MouseDown.
        /// </summary>
        virtual public void Enable(bool enable)
        {
            _isEnabled = enable;
            if (_element != null)
            {
                _element.IsEnabled = enable;
                if (enable)
                    _element.Opacity = 1.0;
                else
                    _element.Opacity = 0.3;             // Make it dim
            }
        }
        virtual public void SetCoordinate(ref List<double> x, ref List<double> y)
        {
        }
        virtual public void Highlight(bool bOn, Handle handle)
        {
        }

        /// <summary>
        /// Acts only when anim names the motion currently attached; any other name is ignored.
        /// </summary>
        virtual public void RunAnim(bool run, string anim)
        {
            if (_storyboard != null && anim == _dashmotion)
            {
                if (run)
                    _storyboard.Resume(this);
                else
                    _storyboard.Pause(this);
            }
        }

        /// <summary>
        /// Rebuilds the animation for a changed motion node and keeps its previous run state.
        /// SetDashAnimation may pause the new storyboard because of the node's "run" flag, but it
        /// is resumed afterwards if it was running before.
        /// </summary>
        virtual public void UpdateAnimation(XmlNode node)
        {
            bool RunOld;

            if (_storyboard != null && _dashmotion == node.Name)
            {
                RunOld = !_storyboard.GetIsPaused(this);
                if (RunOld)
                    _storyboard.Pause(this);
                _storyboard.Children.Clear();
                SetDashAnimation(node);
                if (RunOld)
                    _storyboard.Resume(this);
            }
        }

        public void SetSelected(bool bOn)
        {
            // Expects the IsSelected attribute that GetXml writes; without it the attribute lookup
            // is null.
            if (_datanode != null)
                _datanode.Attributes["IsSelected"].Value = bOn ? "True" : "False";
        }
        public void ChangeName(string name)
        {
            _name = name;
            if (_element is FrameworkElement)
                ((FrameworkElement)_element).Name = name;
        }

        public event IconEditorEventHandler IconEditorEvent;

        /// <summary>
        /// Checks run in order: in PFS mode the click only raises "Selected"; otherwise a missing
        /// or PFS host, or a disabled element, ends it; handles appear only if the host accepts the
        /// drag.
        /// </summary>
        private void _element_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (OnPfs)
            {
                FireEvent("Selected", "");
                return;
            }
            if (Control == null || Control.OnPfs) 
                return;
            if (!_isEnabled)
                return;             // Not allow drag unreference element
            if (Control.DragElement(this))
                ShowHandles(true);
        }
        /// <summary>
        /// Keeps the source node for the lazy property readers. An unfilled shape whose node
        /// defines neither Stroke nor Fill gets a stroke bound to the mapped "Color".
        /// </summary>
        virtual public void XmlNode(XmlNode node)
        {
            _xmlnode = node;
            string elename = GetType().ToString();
            if (elename.StartsWith("IconCtrl."))
            {
                elename = elename.Replace("IconCtrl.", "");
            }
            if (_element is Shape)
            {
                Shape shape = (Shape)_element;
                if (shape.Fill == null && node.Attributes["Stroke"] == null && node.Attributes["Fill"] == null)
                {
                    _stroke = "@Color";
                    shape.Stroke = MappedBrush("Color");
                }
            }
        }

        public virtual XmlNode GetXml(XmlDocument doc)
        {
            XmlNode ret;
            XmlElement stateElement;

            if (_fill != null && Control != null)
            {
                // An "@"-prefixed fill is looked up without its prefix, and MappedBrush returns
                // the animated brush when one exists.
                if (_fill[0] == '@' && Control.AnimatedBrush(_fill.Substring(1)) != null)
                {
                    Shape shape = (Shape)_element;
                    shape.Fill = MappedBrush(_fill.Substring(1));
                }
                // Set Fill when animation brush is defined
                if (Control.AnimatedBrush(_fill) != null)
                {
                    Shape shape = (Shape)_element;
                    // The cast expects an animated brush registered under a gradient name to hold
                    // a GradientBrush.
                    GradientBrush brush = (GradientBrush)Control.AnimatedBrush(_fill).Brush;
                    shape.Fill = brush;
                }
            }
            stateElement = doc.CreateElement("Element");
            if (!String.IsNullOrEmpty(Name))
                AddAttribute(stateElement, "Name", Name);
            AddAttribute(stateElement, "IsSelected", "false");
            AddAttribute(stateElement, "IsChecked", "false");
            int idx = 0;
            // The visibility index stays 0 unless a visibility map string is set.
            if (!String.IsNullOrEmpty(_visibilitymap))
                idx = MatchItem(doc, "Visibility", _visibilitymap);
            AddAttribute(stateElement, "visibility", idx.ToString());
            AddAttribute(stateElement, "clipped", "");
            if (_strokethickness != null)
            {
                int item = 0;
                // Thickness becomes a list index: below 0.3 gives 0, below 0.6 gives 1, and
                // otherwise (int)(t + 0.1) + 1. For example 0.5 gives 1, 1 gives 2, 1.95 gives 3
                // and 3 gives 4; no thickness at all is written as -1.
                double thickness = double.Parse(_strokethickness, CultureInfo.InvariantCulture.NumberFormat);
                if (thickness < 0.3)
                    item = 0;
                else if (thickness < 0.6)
                    item = 1;
                else
                    item = (int)(thickness + 0.1) + 1;
                AddAttribute(stateElement, "thickness", item.ToString());
            }
            else
                AddAttribute(stateElement, "thickness", "-1");
            if (!String.IsNullOrEmpty(_strokedash))
                AddAttribute(stateElement, "dash", _strokedash);
            else
                AddAttribute(stateElement, "dash", "");
            if (!String.IsNullOrEmpty(_dashmotion))
            {
                // Stored as the position of the motion among the DashMotion nodes, not as its
                // name.
                int item = MatchProperty(doc, "DashMotion", _dashmotion);
                AddAttribute(stateElement, "dashmotion", item.ToString());
            }
            AddAttribute(stateElement, "checkbox1", "");
            AddAttribute(stateElement, "checkbox2", "");
            _datanode = stateElement;
            ret = stateElement;
            return ret;
        }

        /// <summary>
        /// Does nothing until GetXml has created the data node; each call appends another
        /// "position" child.
        /// </summary>
        protected void AddPositionNode()
        {
            if (_datanode == null)
                return;
            _positionnode = _datanode.OwnerDocument.CreateElement("position");
            _datanode.AppendChild(_positionnode);
        }

        public virtual void WcToDvc(ViewCoeff coeff)
        {
        }
        public virtual void DvcToWc(ViewCoeff coeff)
        {
        }

        /// <summary>
        /// Reapplies every simple property from the node before rebuilding handles, so attributes
        /// missing from the node reset the matching property.
        /// </summary>
        virtual public void Update(XmlNode node)
        {
            UpdateSimpleProperty(node);
            RefreshHandles();
        }
        protected void FireEvent(string EventName, string Value)
        {
            IconEditorEventArgs e = new IconEditorEventArgs(EventName, Value);
            if (IconEditorEvent != null)
                IconEditorEvent(this, e);
        }
        /// <summary>
        /// Creates size empty slots; AddHandle later appends more slots when handles outnumber
        /// them.
        /// </summary>
        protected void InitializeAnchored(int size)
        {
            _anchored = new List<string>();
            for (int i = 0; i < size; i++)
                _anchored.Add(null);
        }
        public virtual void AddHandles()
        {
        }
        public virtual void AddArrow(String location, bool bAdd, bool colorset = true)
        {
        }
        /// <summary>
        /// No null check, so the arrow at the chosen end must already exist.
        /// </summary>
        public void SetupArrow(bool start, Brush color, string scale)
        {
            if (start)
            {
                _atstart.ChangeColor(color);
                _atstart.ChangeSize(scale);
            }
            else
            {
                _atend.ChangeColor(color);
                _atend.ChangeSize(scale);
            }
        }
        public virtual void DeletePoint(XmlNode node)
        {
        }
        /// <summary>
        /// Releases anchor tags on every handle; the handles stay in the list and on their layer.
        /// </summary>
        public void Delete()
        {
            foreach (Handle hand in _handles)
                hand.UntagAnchor();
        }
        /// <summary>
        /// After the base move, the clip is rebuilt only if one is currently set, because the clip
        /// geometry uses absolute canvas positions; then the handles are rebuilt.
        /// </summary>
        override public void Move(double dx, double dy)
        {
            base.Move(dx, dy);
            if (Clip != null)
                UpdateClip();
            RefreshHandles();
        }
        /// <summary>
        /// Used after this element's geometry changes: every element it clips rebuilds its clip,
        /// and then its own clip is rebuilt if it has a source list.
        /// </summary>
        public void UpdateClipping()
        {
            if (_clipping != null)
                foreach (Element ele in _clipping)
                    ele.UpdateClip();
            if (_clipped != null)
                UpdateClip();
        }

        virtual public void Resize(ref string handle, double x, double y)
        {
        }
        virtual public void StartResize(string handle)
        {
        }
        /// <summary>
        /// After a resize, the clips that depend on this element are refreshed, and a parent Group
        /// recomputes its size with both flags false.
        /// </summary>
        virtual public void EndResize(string handle)
        {
            if (Clip != null)
                UpdateClip();
            UpdateClipping();
            if (Parent is Group)
                ((Group)Parent).CalcSize(false, false); 
        }
        virtual public void UpdateValues(double dx, double dy)
        {
        }
        virtual public string ChangeValue(string name, string value)
        {
            return "";
        }
        virtual public string GenXaml(bool bCurrent, bool ResolveAnchor, double offx = 0, double offy = 0,
                                              bool independent = false)
        {
            return "";
        }
        virtual public string GenSvg()
        {
            return "";
        }
        virtual public string GenXmlText()
        {
            return "";
        }
        virtual public void LoadXmlText(string xml)
        {
        }

        protected string ConvBinding(string value)
        {
            if (value.StartsWith("{Binding ") || value[0] == '@')
                value = "black";
            return value;
        }

        /// <summary>
        /// Builds XAML text for an MCalc multi-binding with one OneWay XPath binding per
        /// comma-separated path. For example "a,b" with parameter "p" gives two Binding elements,
        /// XPath "a" and XPath "b". Paths are not trimmed, so "a, b" yields XPath " b".
        /// </summary>
        protected string MultiBinding(string paths, string parameter)
        {
            string[] paramList = paths.Split(new char[] { ',' });
            string multiBind = "<MultiBinding Converter=\"{StaticResource MCalc}\" ";

            multiBind += "ConverterParameter=\"" + parameter + "\">\r\n";
            for (int i = 0; i < paramList.Length; i++)
                multiBind += "<Binding XPath=\"" + paramList[i] + "\" Mode=\"OneWay\"/>";
            multiBind += "</MultiBinding>";
            return multiBind;
        }

        /// <summary>
        /// The extremes start inverted, so if GetField leaves them unchanged (the base version)
        /// xmin &gt; xmax and the result is false. Otherwise the whole extent must lie inside rect,
        /// edges included.
        /// </summary>
        public bool Contained(System.Drawing.Rectangle rect)
        {
            double xmin = 1e30, xmax = -1e30, ymin = 1e30, ymax = -1e30;
            GetField(ref xmin, ref xmax, ref ymin, ref ymax);
            if (xmin <= xmax && xmin >= rect.Left && xmax <= rect.Right && ymin >= rect.Top && ymax <= rect.Bottom)
                return true;
            return false;
        }

        public virtual void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
        {
        }

        /// <summary>
        /// An unknown motion name, or a stroke with no dash pattern, leaves the current motion
        /// untouched. A found motion gets a fresh storyboard.
        /// </summary>
        virtual public void ChangeDashMotion(string motion)
        {
            // "----" takes the motion off: the storyboard is stopped and dropped, and no motion is
            // left to save.
            if (motion == "----")
            {
                if (_storyboard != null)
                    _storyboard.Remove(this);
                _storyboard = null;
                _dashmotion = null;
                return;
            }
            XmlNode motionNode = Control.AttribNode.SelectSingleNode(motion);

            if (motionNode != null && !string.IsNullOrEmpty(_strokedash))
            {
                _dashmotion = motion;
                _storyboard = new Storyboard();
                SetDashAnimation(motionNode); 
            }
        }
        /// <summary>
        /// Animates StrokeDashOffset across one full period of the dash pattern so the loop repeats
        /// without a jump. For "4 2" the period is 6. A single value such as "3" is doubled to 6,
        /// because one entry is drawn as equal dash and gap. Direction "0" runs from the period
        /// down to 0, and any other value runs upward. Duration is in milliseconds. The storyboard
        /// starts paused unless the node's "run" attribute parses as true.
        /// </summary>
        private void SetDashAnimation(XmlNode node)
        {
            string direction = node.Attributes["direction"].Value;
            int duration = Int32.Parse(node.Attributes["duration"].Value);
            Shape shape = (Shape)_element;
            DoubleAnimation myDoubleAnimation = new DoubleAnimation();
            // The split is on single spaces, and each part is parsed as a number, so the pattern
            // must be space-separated numbers.
            string[] pattern = _strokedash.Split(new char[] {' '});
            double val_max = 0;
            foreach (string val in pattern)
                val_max += Double.Parse(val, CultureInfo.InvariantCulture.NumberFormat);
            if (pattern.Length == 1)
                val_max *= 2;
            if (direction == "0")
            {
                myDoubleAnimation.From = val_max;
                myDoubleAnimation.To = 0;
            }
            else
            {
                myDoubleAnimation.From = 0;
                myDoubleAnimation.To = val_max;
            }
            myDoubleAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(duration));
            myDoubleAnimation.RepeatBehavior = RepeatBehavior.Forever;
            Storyboard.SetTarget(myDoubleAnimation, shape);
            Storyboard.SetTargetProperty(myDoubleAnimation, new PropertyPath(Shape.StrokeDashOffsetProperty));
            _storyboard.Children.Add(myDoubleAnimation);
            _storyboard.Begin(this, true);
            if (node.Attributes["run"] == null || !Boolean.Parse(node.Attributes["run"].Value))
                _storyboard.Pause(this);
        }
        virtual public void ChangeProperty(string property, string value, XmlNode gradientsnode, XmlNamespaceManager nsmgr)
        {
            if (value == null)
                return;
            Shape shape = (Shape)_element;

            if (property == "Fill")
            {
                // Set early so the returning branches keep the raw value; the plain-color branch
                // overwrites it below.
                _fill = value;
                if (value == "----" || value == "None")
                {
                    shape.Fill = null;
                    return;
                }
                else if (value[0] == '@')               // MappedColor
                {
                    shape.Fill = MappedBrush(value.Substring(1));
                    return;
                }
                else if (value == "Default")            // MappedColor
                {
                    shape.Fill = MappedBrush("Color");
                    return;
                }
                else
                {
                    bool found = false;
                    if (gradientsnode == null)
                        gradientsnode = Control.GradientsNode;
                    if (nsmgr == null)
                        nsmgr = Control.NSMGR;
                    if (gradientsnode != null)
                    {
                        XmlNode gradientnode;
                        if (nsmgr == null)
                            gradientnode = gradientsnode.SelectSingleNode("Gradient[@name='" + value + "']");
                        else
                            gradientnode = gradientsnode.SelectSingleNode("y:Gradient[@name='" + value + "']", nsmgr);
                        if (gradientnode != null)
                        {
                            // The gradient definition is stored as XML text in the node's first
                            // child. It is parsed into its own document with XmlResolver null, so
                            // no external resources are fetched.
                            XmlDocument doc = new XmlDocument();
                            doc.XmlResolver = null;
                            doc.LoadXml(gradientnode.FirstChild.InnerText);
                            shape.Fill = Control.CreateGradientBrush(value, doc.DocumentElement);
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        // A plain color is kept with a "%" prefix, so "Red" and "%Red" both store
                        // "%Red" and parse the color from "Red".
                        if (value[0] == '%')
                        {
                            _fill = value;			// Custom to _fill, keep % for color changing
                            value = value.Substring(1);
                        }
                        else
                            _fill = "%" + value;
                        SolidColorBrush brush = new SolidColorBrush();
                        Color color = ColorFromString(value);
                        brush.Color = color;
                        shape.Fill = brush;
                    }
                }
            }
            else if (property == "Stroke")
            {
                _stroke = value;
                if (value == "----" || value == "None")
                    shape.Stroke = null;
                else if (value[0] == '@')               // MappedColor
                    shape.Stroke = MappedBrush(value.Substring(1));
                else if (value == "Default")            // MappedColor
                    shape.Stroke = MappedBrush("Color");
                else
                {
                    SolidColorBrush brush = new SolidColorBrush();
                    Color color = ColorFromString(value);
                    brush.Color = color;
                    shape.Stroke = brush;
                }
                // Arrow heads take the stroke's string form, so they follow mapped and plain
                // colors alike.
                if (_atstart != null)                   // Arrow properies follow stroke
                    _atstart.ChangeColor(_stroke);
                if (_atend != null)
                    _atend.ChangeColor(_stroke);
            }
            else if (property == "StrokeThickness")
            {
                _strokethickness = value;
                // Invariant culture, so "1.5" parses the same under any locale.
                shape.StrokeThickness = Double.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
            }
            else if (property == "StrokeDash")
            {
                if (value == "0")
                    value = "";
                _strokedash = value;
                if (String.IsNullOrEmpty(value))
                {
                    shape.StrokeDashArray = null;
                }
                else
                {
                    string[] pattern = value.Split(new char[] { ' ' });
                    DoubleCollection dc = new DoubleCollection();
                    double val;
                    for (int i = 0; i < pattern.Length; i++)
                    {
                        // Empty or non-numeric parts are skipped, so "4  x 2" gives the dash array
                        // {4, 2}.
                        if (pattern[i] != "" && double.TryParse(pattern[i], NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                            dc.Add(val);
                    }
                    shape.StrokeDashArray = dc;
                }
                // The data node's dash attribute is kept equal to the stored pattern, and "" is
                // stored when there is no dash.
                if (_datanode != null && _datanode.Attributes["dash"] != null)
                    _datanode.Attributes["dash"].Value = _strokedash;
            }
        }

        /// <summary>
        /// Rebuilds the property strings from the live visual instead of from XML. Brushes are kept
        /// as their ToString text, such as "#FF000000" for a solid black brush. A TextBox only sets
        /// the stroke from its Foreground, and other non-shape visuals change nothing.
        /// </summary>
        virtual public void ExtractProperty()
        {
            if (_element == null)
                return;
            if (_element is TextBox)
            {
                TextBox txt = (TextBox)_element;
                _stroke = txt.Foreground.ToString();
                return;
            }
            else if (!(_element is Shape))
                return;
            Shape shape = (Shape)_element;
            // With no stroke, thickness and dash are cleared too, so SimpleProperty omits them.
            if (shape.Stroke == null)
            {
                _stroke = "None";
                _strokethickness = null;
                _strokedash = null;
            }
            else
            {
                _stroke = shape.Stroke.ToString();
                _strokethickness = shape.StrokeThickness.ToString(CultureInfo.InvariantCulture.NumberFormat);
                _strokedash = shape.StrokeDashArray.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
            if (shape.Fill == null)
                _fill = "None";
            else
                _fill = shape.Fill.ToString();
        }
        /// <summary>
        /// Gives defaults for missing values: thickness "1" and dash "". Stroke and Fill may come
        /// back null, and an unknown property gives "".
        /// </summary>
        public string GetProperty(string property)
        {
            string ret = "";

            switch (property)
            {
                case "Stroke":
                    ret = _stroke;
                    break;
                case "StrokeThickness":
                    ret = _strokethickness;
                    if (ret == null)
                        ret = "1";
                    break;
                case "StrokeDash":
                    ret = _strokedash;
                    if (ret == null)
                        ret = "";
                    break;
                case "Fill":
                    ret = _fill;
                    break;
            }
            return ret;
        }
        public string GetArrowSize(bool bStart)
        {
            string ret = "";

            if (bStart && _atstart != null)
                ret = _atstart.Scale;
            else if (!bStart && _atend != null)
                ret = _atend.Scale;
            return ret;
        }
        /// <summary>
        /// History is recorded only when the size really changes and bNoHistory is false, and it is
        /// recorded before ChangeSize runs. Nothing happens when that end has no arrow.
        /// </summary>
        public void ChangeArrowSize(bool bStart, string value, bool bNoHistory)
        {
            if (bStart && _atstart != null)
            {
                if (!bNoHistory && _atstart.Scale != value)
                    Control.AddToHistory(HistoryCode.Change, HistorySubcode.ArrowSize, this, "Start", false);
                _atstart.ChangeSize(value);
            }
            else if (!bStart && _atend != null)
            {
                if (!bNoHistory && _atend.Scale != value)
                    Control.AddToHistory(HistoryCode.Change, HistorySubcode.ArrowSize, this, "End", false);
                _atend.ChangeSize(value);
            }
        }
        /// <summary>
        /// The canvas Tag names the arrow end, and the scale is read from the second transform of
        /// its TransformGroup, which must be a ScaleTransform.
        /// </summary>
        public void SetArrow(Canvas cv)
        {
            string category = (string)cv.Tag;
            TransformGroup tg = (TransformGroup)cv.RenderTransform;
            double scale = ((ScaleTransform)tg.Children[1]).ScaleX;
            if (category == "ArrowAtStart" && _atstart != null)
                _atstart.ChangeSize(scale.ToString(CultureInfo.InvariantCulture.NumberFormat));
            else if (category == "ArrowAtEnd" && _atend != null)
                _atend.ChangeSize(scale.ToString(CultureInfo.InvariantCulture.NumberFormat));
        }
        /// <summary>
        /// Rebuilds the fill only when this element uses exactly the named gradient; the lookup
        /// uses the "y" prefix, so nsmgr must define it.
        /// </summary>
        public void UpdateGradientBrush(string fillname, XmlNode gradientsnode, XmlNamespaceManager nsmgr)
        {
            if (_fill == fillname)
            {
                Shape shape = (Shape)_element;
                XmlNode gradientnode = gradientsnode.SelectSingleNode("y:Gradient[@name='" + fillname + "']", nsmgr);
                if (gradientnode != null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(gradientnode.FirstChild.InnerText);
                    shape.Fill = Control.CreateGradientBrush(fillname, doc.DocumentElement);
                }
            }
        }

        /// <summary>
        /// Adds this shape's rendered outline, shifted to its canvas position, to the clip union. A
        /// shape not yet rendered has empty geometry and adds nothing.
        /// </summary>
        virtual public void GenGeometry(GeometryGroup gg)
        {
            if (Shape != null)
            {
                if (Shape.RenderedGeometry.IsEmpty())
                    return;
                double top = Canvas.GetTop(Shape);
                double left = Canvas.GetLeft(Shape);
                Geometry geo = Shape.RenderedGeometry;
                // The offset is applied only when Top is set; the geometry's Transform is
                // replaced, not combined.
                if (!Double.IsNaN(top))
                    geo.Transform = new TranslateTransform(left, top);
                gg.Children.Add(geo);
            }
        }

        /// <summary>
        /// In PFS mode the pick is only reported as "HandleSelected"; otherwise the host starts
        /// resizing through that handle.
        /// </summary>
        virtual public void HandleSelected(string id)
        {
            if (OnPfs)
            {
                FireEvent("HandleSelected", id);
                return;
            }
            Control.ResizeElement(this, id);
        }
        public void HandleQuery(string id)
        {
            if (Control != null)
                Control.HandleQuery(this, id);
        }

        virtual public void HandleMove(string handle, double x, double y)
        {
        }
        virtual public void HandleMoveEnd(string handle)
        {
        }
        /// <summary>
        /// Except on Line and Polygon elements, an anchor may tag only one handle, so every handle
        /// already tagged with this anchor's name is released first. The handle matching id is then
        /// tagged, or released when anchor is null, and the handles are rebuilt.
        /// </summary>
        override public void TagAnchor(string id, Anchor anchor, bool reversedirection)
        {
            bool line = (this is Line || this is Polygon);
            if (anchor != null && !line)        // Detag if anchored
            {
                for (int i = 0; i < _anchored.Count; i++)
                {
                    if (_anchored[i] != null && _anchored[i] == anchor.Name)
                    {
                        _anchored[i] = null;
                        _handles[i].UntagAnchor();
                    }
                }
            }
            for (int i = 0; i < _handles.Count; i++)
                if (_handles[i].ID == id)
                {
                    if (anchor == null)             // Detag anchor
                    {
                        _anchored[i] = null;
                        _handles[i].UntagAnchor();
                        break;
                    }
                    _anchored[i] = anchor.Name;
                    _handles[i].TagAnchor(anchor, reversedirection);
                    break;
                }
            RefreshHandles();
        }
        /// <summary>
        /// Handles are built on demand when none exist yet; an unknown id gives null.
        /// </summary>
        public Handle FindHandle(string id)
        {
            if (_handles.Count == 0)
                AddHandles();
            for (int i = 0; i < _handles.Count; i++)
                if (_handles[i].ID == id)
                    return _handles[i];
            return null;
        }

        /// <summary>
        /// Hidden handles are skipped. In PFS mode handles go on the parent canvas. Otherwise they
        /// go on the host's current layer, and a handle is added only when it has no parent and is
        /// not already there, since WPF refuses a second parent.
        /// </summary>
        virtual public void ShowHandles(bool bShow)
        {
            if (OnPfs)
            {
                foreach (Handle hdl in _handles)
                {
                    if (!hdl.Hidden)
                    {
                        if (bShow)
                            ((Canvas)Parent).Children.Add(hdl);
                        else
                            ((Canvas)Parent).Children.Remove(hdl);
                    }
                }
                return;
            }
            if (Control != null && Control.OnPfs)
                return;
            foreach (Handle hdl in _handles)
            {
                if (!hdl.Hidden)
                {
                    if (bShow)
                    {
                        if (hdl.Parent == null && Control.CurLayer.Children.IndexOf(hdl) < 0)
                            Control.CurLayer.Children.Add(hdl);
                    }
                    else
                        Control.CurLayer.Children.Remove(hdl);
                }
            }
        }
        /// <summary>
        /// Removes the shown handles and recomputes them, but does not show them again; a later
        /// ShowHandles(true) does that.
        /// </summary>
        public void RefreshHandles()
        {
            ShowHandles(false);
            AddHandles();
        }
        /// <summary>
        /// Converts the point through the enclosing group transforms. A handle with the same ID is
        /// moved in place, and only a new ID creates a handle. _anchored grows with the list so the
        /// indexes stay aligned.
        /// </summary>
        protected void AddHandle(string ID, double x, double y, string anchored, int mode = 0)
        {
            ConvCoord(ref x, ref y);
            foreach (Handle hand in _handles)
                if (hand.ID == ID)
                {
                    hand.Update(x, y, anchored != null);
                    return;
                }
            Handle handle = new Handle(this, ID, x, y, (anchored != null), mode);
            _handles.Add(handle);
            if (_handles.Count > _anchored.Count)
                _anchored.Add(null);
        }
        /// <summary>
        /// Returns right after removing the handle, so the list is not changed again while the
        /// foreach loop is running.
        /// </summary>
        protected void RemoveHandle(string ID)
        {
            foreach (Handle hand in _handles)
                if (hand.ID == ID)
                {
                    _handles.Remove(hand);
                    Canvas layer = (Canvas)Parent;
                    layer.Children.Remove(hand);
                    return;
                }
        }
        protected void ClearHandles()
        {
            foreach (Handle hand in _handles)
                ((Canvas)Parent).Children.Remove(hand);
            _handles.Clear();
        }
        /// <summary>
        /// Returns the zero-based position of the first node whose text equals value. When nothing
        /// matches it returns the node count, for example "Dot" among "Solid", "Dash", "Dot" gives
        /// 2 and "X" gives 3. DashMotion nodes sit directly under the root, and other properties
        /// sit under "Attributes".
        /// </summary>
        protected int MatchProperty(XmlDocument doc, string property, string value)
        {
            if (property == "Fill" && value[0] == '%')
                value = value.Substring(1);
            string nodename = "";
            if (property != "DashMotion")
                nodename = "Attributes/";
            XmlNodeList nodelist = doc.DocumentElement.SelectNodes(nodename + property);
            int prop = 0;
            foreach (XmlNode node in nodelist)
            {
                if (node.InnerText == value)
                    break;
                prop++;
            }
            return prop;
        }

        /// <summary>
        /// Uses the host's animated brush for this name when there is one. Otherwise it returns a
        /// new brush whose Color is bound by XPath to the name, so it follows the XML data in
        /// context.
        /// </summary>
        public SolidColorBrush MappedBrush(string colorname)
        {
            AnimatedBrush animated = null;
            if (Control != null)
                animated = Control.AnimatedBrush(colorname);
            if (animated != null)
                return (SolidColorBrush)animated.Brush;
            SolidColorBrush scbrush = new SolidColorBrush();
            BindingOperations.SetBinding(scbrush, SolidColorBrush.ColorProperty, GetBinding(colorname));
            return scbrush;
        }

        protected Binding GetBinding(string path)
        {
            Binding binding = new Binding();
            binding.XPath = path;
            return binding;
        }

        /// <summary>
        /// Undoes the group transforms from the outermost group inward: the parent's own reverse
        /// conversion first, then the parent's inverse RenderTransform.
        /// </summary>
        public void RevConvCoord(ref double x, ref double y)
        {
            if (Parent is Group)
            {
                ((Group)Parent).RevConvCoord(ref x, ref y);
                Group parent = (Group)Parent;
                Point pt = new Point(x, y);
	            Point point = parent.RenderTransform.Inverse.Transform(pt);
                x = point.X;
            	y = point.Y;
            }
        }
        /// <summary>
        /// Maps a point outward through every enclosing group. A group applies its own
        /// RenderTransform, and then the next group up does the same. For example, an element in a
        /// group translated by (10, 5) maps (1, 1) to (11, 6).
        /// </summary>
        protected void ConvCoord(ref double x, ref double y)
        {
            if (this is Group)
            {
                Group parent = (Group)this;
                Point pt = new Point(x, y);
	            Point point = parent.RenderTransform.Transform(pt);
                x = point.X;
            	y = point.Y;
            }
            if (Parent is Group)
            {
                Group parent = (Group)Parent;
                parent.ConvCoord(ref x, ref y);
            }
        }

        protected string GetStroke()
        {
            if (_stroke != null)
                return _stroke;
            if (_xmlnode == null)
                _stroke = Control != null && Control.KBase ? "Default" : "@Color";
            else
            {
                XmlAttribute attrib = _xmlnode.Attributes["Stroke"];
                if (attrib == null)
                    attrib = _xmlnode.Attributes["Foreground"];                 // For TextBox
                if (attrib == null)
                    _stroke = "None";
                else
                {
                    _stroke = attrib.Value;
                    // A binding with XPath becomes "@" plus the text Control.ExtractSubstring
                    // returns between '=' and '}'; "{Binding XPath=Color}" gives "@Color", or
                    // "Default" in KBase mode.
                    if (attrib.Value.Contains("{Binding "))                     // Stroke bound
                    {
                        int posn = attrib.Value.IndexOf("XPath=");
                        if (posn >= 0)
                        {
                            _stroke = "@" + Control.ExtractSubstring(attrib.Value, '=', '}');
                            if (Control.KBase && _stroke == "@Color")
                                _stroke = "Default";
                        }
                    }
                    else
                        Control.AddLocalColor(_stroke);
                }
                attrib = _xmlnode.Attributes["StrokeThickness"];
                if (attrib == null)
                    _strokethickness = null;
                else
                    _strokethickness = attrib.Value;
                attrib = _xmlnode.Attributes["StrokeDashArray"];
                if (attrib == null)
                    _strokedash = null;
                else
                    _strokedash = attrib.Value;
            }
            return _stroke;
        }

        /// <summary>
        /// type is the element tag, so a Rectangle looks for a "Rectangle.Fill" child before the
        /// plain Fill attribute. Only the child's first node is inspected, and an unrecognized kind
        /// leaves the fill null, so the next call tries again.
        /// </summary>
        protected string GetFill(string type)
        {
            XmlAttribute attrib;
            XmlNode node;

            if (_fill != null)
                return _fill;
            if (_xmlnode == null)
                _fill = "None";
            else
            {
                node = _xmlnode.SelectSingleNode(type + ".Fill");
                if (node != null)
                {
                    if (node.FirstChild.Name == "#comment")
                    {
                        string comment = node.FirstChild.Value;
                        // Reads back the placeholder GradientFill writes: " Gradient (Sunset) "
                        // gives "Sunset".
                        if (comment.StartsWith(" Gradient "))
                        {
                            int start = comment.IndexOf('(');
                            int end = comment.IndexOf(')');
                            _fill = comment.Substring(start + 1, end - start - 1);
                        }
                    }
                    else if (node.FirstChild.Name == "LinearGradientBrush" && node.FirstChild.Attributes["StartPoint"] != null)
                    {
                        // MappingMode marks a hand-made brush that is kept as "Custom"; otherwise
                        // a StartPoint of "0,0.5" is named "Vertical" and any other StartPoint
                        // "Horizontal".
                        if (node.FirstChild.Attributes["MappingMode"] != null)
                            _fill = "Custom";
                        else if (node.FirstChild.Attributes["StartPoint"].Value == "0,0.5")
                            _fill = "Vertical";
                        else
                            _fill = "Horizontal";
                    }
                    else if (node.FirstChild.Name == "RadialGradientBrush")
                    {
                        // With no MappingMode, the GradientOrigin picks the named sphere variant,
                        // and an unknown origin gives "Radial".
                        XmlAttribute attrib2 = node.FirstChild.Attributes["GradientOrigin"];
                        if (node.FirstChild.Attributes["MappingMode"] != null)
                            _fill = "Custom";
                        else if (attrib2 == null)
                            _fill = "Sphere";
                        else if (attrib2.Value == "0.5,0")
                            _fill = "Bottom Half Sphere";
                        else if (attrib2.Value == "0.5,1")
                            _fill = "Top Half Sphere";
                        else if (attrib2.Value == "0,0.5")
                            _fill = "Right Half Sphere";
                        else if (attrib2.Value == "1,0.5")
                            _fill = "Left Half Sphere";
                        else
                            _fill = "Radial";
                    }
                }
                else
                {
                    attrib = _xmlnode.Attributes["Fill"];
                    if (attrib == null)
                        _fill = "None";
                    else
                    {
                        _fill = attrib.Value;
                        if (attrib.Value.Contains("{Binding "))                     // Fill bound
                        {
                            int posn = attrib.Value.IndexOf("XPath=");
                            if (posn >= 0)
                            {
                                _fill = "@" + Control.ExtractSubstring(attrib.Value, '=', '}');
                                if (Control.KBase && _fill == "@Color")
                                    _fill = "Default";
                            }
                        }
                        else
                        {
                            Control.AddLocalColor(_fill);
                            // A literal fill gets the "%" prefix so ChangeProperty and
                            // SimpleProperty treat it as a plain color.
                            _fill = "%" + _fill;
                        }
                    }
                }
            }
            return _fill;
        }
        /// <summary>
        /// Builds space-led XAML attribute text. Only "@", "%" and "#" fills become a Fill
        /// attribute, with "%" removed; gradient fills come from GradientFill as a child element.
        /// </summary>
        protected string SimpleProperty()
        {
            string xaml = "";
            if (!String.IsNullOrEmpty(_name))
                xaml += " Name=\"" + _name + "\"";
            if (_stroke != null && _stroke != "----" && _stroke != "None")
                xaml += " Stroke=\"" + PropertyXaml(_stroke) + "\"";
            if (_strokethickness != null)
                xaml += " StrokeThickness=\"" + _strokethickness + "\"";
            if (!String.IsNullOrEmpty(_strokedash))
                xaml += " StrokeDashArray=\"" + _strokedash + "\"";
            if (_fill != null)
            {
                if (_fill[0] == '@' || _fill[0] == '%' || _fill[0] == '#')
                {
                    string parse = _fill;
                    if (_fill[0] == '%')
                        parse = _fill.Substring(1);
                    xaml += " Fill=\"" + PropertyXaml(parse) + "\"";
                }
            }
            return xaml;
        }
        /// <summary>
        /// Each missing attribute resets its property: stroke and fill to "None" and dash to "".
        /// Thickness only clears its string and leaves the shape's value as it was.
        /// </summary>
        private void UpdateSimpleProperty(XmlNode node)
        {
            if (node.Attributes["Stroke"] != null)
            {
                string value = node.Attributes["Stroke"].Value;
                ChangeProperty("Stroke", value, null, null);
            }
            else
                ChangeProperty("Stroke", "None", null, null);
            if (node.Attributes["StrokeThickness"] != null)
            {
                string value = node.Attributes["StrokeThickness"].Value;
                ChangeProperty("StrokeThickness", value, null, null);
            }
            else
                _strokethickness = null;
            if (node.Attributes["StrokeDashArray"] != null)
            {
                string value = node.Attributes["StrokeDashArray"].Value;
                ChangeProperty("StrokeDash", value, null, null);
            }
            else
                ChangeProperty("StrokeDash", "", null, null);
            if (node.Attributes["Fill"] != null)
            {
                string value = node.Attributes["Fill"].Value;
                ChangeProperty("Fill", value, null, null);
            }
            else
                ChangeProperty("Fill", "None", null, null);
        }
        /// <summary>
        /// "Custom" copies the source node's whole inner XML. A named gradient becomes a
        /// placeholder comment that GetFill reads back, so "Sphere" on an Ellipse gives
        /// "&lt;Ellipse.Fill&gt;&lt;!-- Gradient (Sphere) --&gt;&lt;/Ellipse.Fill&gt;".
        /// </summary>
        protected string GradientFill(string shape)
        {
            string xaml = "";
            if (_fill == "Custom")
                xaml += _xmlnode.InnerXml;
            else if (_fill != null && _fill != "----" && _fill != "None" && _fill[0] != '@' && _fill[0] != '%' && _fill[0] != '#')
            {
                xaml += "<" + shape + ".Fill>";
                xaml += "<!-- Gradient (" + _fill + ") -->";
                xaml += "</" + shape + ".Fill>";
            }
            return xaml;
        }

        /// <summary>
        /// Removes the back-links from every source and empties the list; the current Clip stays
        /// until UpdateClip runs.
        /// </summary>
        public void ClearClipElements()
        {
            if (_clipped != null)
            {
                foreach (Element ele in _clipped)
                    ele.RemoveClipping(this);
                _clipped.Clear();
                if (_datanode != null && _datanode.Attributes["clipped"] != null)
                    _datanode.Attributes["clipped"].Value = "";
            }
        }
        /// <summary>
        /// Links both directions and marks the data node "yes". Nothing checks for repeats, so
        /// adding the same element twice lists it twice.
        /// </summary>
        public void AddClipElement(Element elem)
        {
            if (_clipped == null)
                _clipped = new List<Element>();
            _clipped.Add(elem);
            elem.AddClipping(this);
            if (_datanode != null && _datanode.Attributes["clipped"] != null)
                _datanode.Attributes["clipped"].Value = "yes";
        }
        public void AddClipping(Element elem)
        {
            if (_clipping == null)
                _clipping = new List<Element>();
            _clipping.Add(elem);
        }
        public void RemoveClipping(Element elem)
        {
            if (_clipping == null)
                return;
            _clipping.Remove(elem);
        }
        /// <summary>
        /// The host's grouping is cleared even when there are no clip sources, and then each source
        /// is added to it.
        /// </summary>
        public void ShowClipElements()
        {
            Control.ClearGrouping();
            if (_clipped == null)
                return;
            foreach (Element elem in _clipped)
                Control.AddGrouping(elem);
        }
        /// <summary>
        /// With no sources the clip is removed; otherwise it becomes the union of the sources'
        /// current outlines.
        /// </summary>
        public void UpdateClip()
        {
            if (_clipped == null || _clipped.Count == 0)
                Clip = null;
            else
                Clip = GenPathGeometry();
        }

        /// <summary>
        /// Merges every source outline with Nonzero fill and converts the result to a single
        /// outlined path geometry. The Path object only carries the group as its Data; its stroke
        /// is not part of the result.
        /// </summary>
        private PathGeometry GenPathGeometry()
	    {
            GeometryGroup gg = new GeometryGroup();
            gg.FillRule = FillRule.Nonzero;
            GenCanvasGeometry(gg);
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
            path.Stroke = Brushes.Red;
            path.StrokeThickness = 0.1;
            path.Data = gg;
            PathGeometry geo = path.Data.GetOutlinedPathGeometry();
            return geo;
        }
        private void GenCanvasGeometry(GeometryGroup gg)
        {
            foreach (Element elem in _clipped)
                elem.GenGeometry(gg);
	    }
     
        /// <summary>
        /// Writes a "Clip" node in the "y" namespace, with this element's index and a comma list of
        /// source indexes, for example index "3" and elements "1,2".
        /// </summary>
        public void SaveClip(XmlNode root, XmlNamespaceManager nsmgr)
        {
            if (_clipped == null || _clipped.Count == 0)
                return; 
            XmlNode cliparea = root.OwnerDocument.CreateElement("Clip", nsmgr.LookupNamespace("y"));
            string target = Control.GetElementIndex(this);
            AddAttribute(cliparea, "index", target);
            root.AppendChild(cliparea);
            string elements = "";
            foreach (Element elem in _clipped)
            {
                if (elements != "")
                    elements += ",";
                elements += Control.GetElementIndex(elem);
            }
            AddAttribute(cliparea, "elements", elements);
        }
        /// <summary>
        /// Resolves each saved index through the host and skips indexes it cannot find, so the host
        /// must already hold all elements.
        /// </summary>
        public void LoadClip(string elements)
        {
            string[] list = elements.Split(new char[] { ',' });
            foreach (string index in list)
            {
                Element elem = Control.FindElement(index, 0);
                if (elem != null)
                    AddClipElement(elem);
            }
        }

        /// <summary>
        /// Saves only the motion name with this element's index; the run state is not saved.
        /// </summary>
        public void SaveAnimation(XmlNode root, XmlNamespaceManager nsmgr)
        {
            if (String.IsNullOrEmpty(_dashmotion))
                return;
            XmlNode animation = root.OwnerDocument.CreateElement("Animation", nsmgr.LookupNamespace("y"));
            string target = Control.GetElementIndex(this);
            AddAttribute(animation, "index", target);
            AddAttribute(animation, "dashmotion", _dashmotion);
            root.AppendChild(animation);
        }
        /// <summary>
        /// Restores a saved motion when its node still exists and records the motion's index among
        /// the host's DashMotion list. GetXml must have created _datanode before this runs.
        /// </summary>
        public void LoadAnimation(XmlNode root)
        {
            if (root.Attributes["dashmotion"] != null)
            {
                string dashmotion = root.Attributes["dashmotion"].Value;
                XmlNode motionNode = Control.AttribNode.SelectSingleNode(dashmotion);
                if (motionNode != null)
                {
                    _dashmotion = dashmotion;
                    _storyboard = new Storyboard();
                    SetDashAnimation(motionNode);
                    int motionIndex = MatchProperty(Control.WholeList, "DashMotion", _dashmotion);
                    AddAttribute(_datanode, "dashmotion", motionIndex.ToString());
                }
            }
        }
    }
}

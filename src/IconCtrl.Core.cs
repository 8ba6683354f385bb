/*
 * Keeps an icon's drawing elements, ports, anchors, commands and animated brushes in lists that
 * mirror XML nodes, and offers lookups that map between those nodes, list indices, dotted ids and
 * objects. The parameterless constructor sets the control up as an editor with mouse handling and
 * undo/redo lists. The bool constructor builds a lighter control whose placement on a host is
 * driven through SetPosition, DragMove and EndDrag. All of these act on RootPanel's
 * TransformGroup, whose first child scales, second places and third holds a pending drag offset.
 * FireEvent keeps the host-supplied undo and redo combo boxes in step and forwards other events to
 * IconEditorEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml;

namespace IconCtrl
{
    public partial class IconCtrl : UserControl
    {
        private bool _snap = true;
        private double _grid = 1;
        private double _scale = 1.0;
        private double _cosval = 0.86602;
        private double _sinval = 0.5;
        private double _tanval = 0.57735;
        private XmlNamespaceManager _nsmgr;
        /// <summary>
        /// IsChanged reports history only while this node is non-null.
        /// </summary>
        private XmlNode _iconnode = null;
        /// <summary>
        /// Its root element holds the attribute values read by GetAttribValue and AnimatedParameter
        /// and written by Highlight.
        /// </summary>
        private XmlDocument _attrib;
        private XmlDocument _adsmap;
        private XmlDocument _wholelist;
        private XmlNode _attributelist;
        private XmlNode _elementlist;
        private XmlNode _portlist;
        private XmlNode _porttypelist;
        private XmlNode _inportnamelist;
        private XmlNode _outportnamelist;
        private XmlNode _biportnamelist;
        private XmlNode _anchorlist;
        private XmlNode _commandlist;
        private XmlNode _namelist;
        private XmlNode _gradientsnode;
        private XmlNodeList _localgradients;
        private Dictionary<string, string> _porttypenames;
        /// <summary>
        /// Maps a port name to its type string; PortType returns an empty string for names not in
        /// it.
        /// </summary>
        private Dictionary<string, string> _porttypes;
        private List<Layer> _layers;
        /// <summary>
        /// The layer whose element list backs _elements, so every element lookup below searches
        /// only this layer.
        /// </summary>
        private Layer _curLayer;
        private List<IconReference> _iconrefs;
        private List<Port> _ports;
        private List<Anchor> _anchors;
        private List<Command> _commands;
        private List<AnimatedBrush> _animatedbrushes;
        /// <summary>
        /// Elements whose data node has IsChecked set to "true"; ClearGrouping resets them and
        /// empties the list.
        /// </summary>
        private List<Element> _grouping;
        private Dictionary<string, bool> _animparams;
        private LabelAt _label;
        private int _portcounter = 0;
        private int _anchorcounter = 0;
        private BaseObj _current = null;
        private Port _curport = null;
        private Port _dragport = null;
        private bool _inDrag = false;
        private bool _inResize = false;
        /// <summary>
        /// Non-null while an insert is pending; Escape cancels it only when no element is being
        /// dragged.
        /// </summary>
        private string _inInsert = null;
        private string _handle;
        private double _curX;
        private double _curY;
        private double _startX;
        private double _startY;
        private double _baseX;
        private double _baseY;
        private Point _insertPos;
        private bool _gridon = false;
        private bool _scaleon = false;
        private bool _isometric = false;
        private bool _hysysicon = false;
        private UIElement _dragElement = null;
        private XmlNode _insertIcon = null;
        private TreeView _elementtreeview;
        private ListView _portlistview;
        private ListView _anchorlistview;
        private Grid _parameterfield;
        private ComboBox _adsmodelmap;
        private ParameterEditor _parametereditor;
        private PortLocator _portlocator;
        private Popup _popup;
        private AnchorSelector _anchorselector;
        private bool _onPfs;
        private int _groupcount;
        private Path _tempPath;
        private ColorSelector _colorselector;
        private Popup m_menupopup;
        private double m_savedScale;
        private double m_savedOffsetX;
        private double m_savedOffsetY;
        private double m_savedWidth;
        private double m_savedHeight;
        private double m_savedX;
        private double m_savedY;
        private bool _bLoaded = false;
        /// <summary>
        /// Host-space offset that, with _scale, maps icon coordinates to host coordinates in
        /// GetPortPosition.
        /// </summary>
        private double _bx;
        private double _by;
        /// <summary>
        /// Bounds returned by GetSize, either stored by SetSize or recomputed from geometry for a
        /// smart icon.
        /// </summary>
        private double _minx;
        private double _miny;
        private double _maxx;
        private double _maxy;
        private bool _smartIconSizeChanged = false;
        /// <summary>
        /// Undo entries; IsChanged treats any entry as an unsaved change.
        /// </summary>
        private List<History> m_history;
        private List<History> m_redoList;
        private HistoryGroup m_historyGroup;
        private int m_historyGroupDepth;
        private ComboBox m_undolist;
        private ComboBox m_redolist;
        private TagObj _toselectanchor;
        private string _anchorselecthandle;
        public event EventHandler LayerReset;
        internal Canvas RootPanel;
        internal Canvas GridPanel;
        internal Canvas ScalePanel;
        internal Canvas IconPanel;


        /// <summary>
        /// Sets up the editing control with mouse, wheel and load handlers and empty object and
        /// history lists.
        /// </summary>
        public IconCtrl()
        {
            InitializeComponent();
            // A background makes the empty canvas hit-testable, so the editor's mouse handlers and
            // background menu work there; the flowsheet constructor keeps none.
            Background = Brushes.Transparent;

            _layers = new List<Layer>();
            _curLayer = new Layer(IconPanel);
            _layers.Add(_curLayer);
            _iconrefs = new List<IconReference>();
            _ports = new List<Port>();
            _anchors = new List<Anchor>();
            _commands = new List<Command>();
            _animatedbrushes = new List<AnimatedBrush>();
            _grouping = new List<Element>();
            _animparams = new Dictionary<string, bool>();

            Loaded += new RoutedEventHandler(IconCtrl_Loaded);
            PreviewMouseWheel += new MouseWheelEventHandler(IconCtrl_PreviewMouseWheel);

            MouseLeftButtonDown += new MouseButtonEventHandler(IconCtrl_MouseLeftButtonDown);
            MouseLeftButtonUp += new MouseButtonEventHandler(IconCtrl_MouseLeftButtonUp);
            MouseRightButtonUp += new MouseButtonEventHandler(IconCtrl_MouseRightButtonUp);
            MouseMove += new MouseEventHandler(IconCtrl_MouseMove);

            _current = null;
            _curport = null;
            _dragport = null;
            _hysysicon = false;

            // Runs after the lists exist, so its setup can use them.
            SetupWholeList();
            m_history = new List<History>();
            m_redoList = new List<History>();
            m_historyGroup = null;
            m_historyGroupDepth = 0;
        }

        /// <summary>
        /// Sets up the host-placed variant, which uses separate button handlers and attaches no
        /// wheel, move or right-button handling.
        /// </summary>
        public IconCtrl(bool onPfs)
        {
            _onPfs = onPfs;
            InitializeComponent();

            _layers = new List<Layer>();
            _curLayer = new Layer(IconPanel);
            _layers.Add(_curLayer);
            _iconrefs = new List<IconReference>();
            _ports = new List<Port>();
            _anchors = new List<Anchor>();
            _commands = new List<Command>();
            _animatedbrushes = new List<AnimatedBrush>();
            _animparams = new Dictionary<string, bool>();

            this.Loaded += new RoutedEventHandler(IconCtrl_Loaded);
            this.MouseLeftButtonDown += new MouseButtonEventHandler(IconCtrl_MouseLeftButtonDown2);
            this.MouseLeftButtonUp += new MouseButtonEventHandler(IconCtrl_MouseLeftButtonUp2);
            SetupWholeList();
            // With onPfs true the history lists stay null; the undo and redo bookkeeping is for
            // editing only.
            if (onPfs)
            {
                return;
            }
            m_history = new List<History>();
            m_redoList = new List<History>();
        }

        /// <summary>
        /// Resolves through _curLayer each time, so switching layers changes what every index-based
        /// lookup sees.
        /// </summary>
        private List<Element> _elements
        {
            get { return _curLayer.Elements; }
        }

        public XmlNamespaceManager NSMGR
        {
            get { return _nsmgr; }
            set { _nsmgr = value; }
        }

        public Window OwnerWindow
        {
            get;
            set;
        }

        public bool OnPfs
        {
            get { return _onPfs; }
        }

        public bool KBase
        {
            set;
            get;
        }

        public bool ABE
        {
            set;
            get;
        }

        /// <summary>
        /// An icon counts as smart once it has at least one anchor.
        /// </summary>
        public bool SmartIcon
        {
            get { return _anchors.Count > 0; }
        }

        public bool ReferenceIcon
        {
            get { return _iconrefs.Count > 0; }
        }

        public int NumberOfLayers
        {
            get { return _layers.Count; }
        }

        public List<Anchor> Anchors
        {
            get { return _anchors; }
        }

        public List<Port> Ports
        {
            get { return _ports; }
        }

        public Layer CurLayer
        {
            get { return _curLayer; }
        }

        public Dictionary<string, bool> AnimParams
        {
            get { return _animparams; }
        }

        /// <summary>
        /// Setter only; the Undo and Redo branches of FireEvent use these boxes without a null
        /// check, so they must be assigned before those events fire.
        /// </summary>
        public ComboBox UndoList
        {
            set { m_undolist = value; }
        }

        public ComboBox RedoList
        {
            set { m_redolist = value; }
        }

        /// <summary>
        /// Marks each reference whose ID matches as current and clears the flag on the rest. A
        /// reference is rebuilt through UpdateIconReference only when it becomes current, so
        /// repeated calls with the same name cost nothing. A name that matches nothing leaves no
        /// reference current.
        /// </summary>
        public void SelectIcon(string iconname)
        {
            foreach (IconReference iconref in _iconrefs)
            {
                if (iconref.ID == iconname)
                {
                    if (!iconref.IsCurrent)
                    {
                        UpdateIconReference(iconref.IconNode, _nsmgr);
                        iconref.IsCurrent = true;
                    }
                }
                else
                {
                    if (iconref.IsCurrent)
                    {
                        iconref.IsCurrent = false;
                    }
                }
            }
        }

        /// <summary>
        /// Once loaded, the scale and offset are written straight into RootPanel's transforms, and
        /// the Y scale is negated when _hysysicon is set, which flips the icon vertically. The
        /// values are stored whether or not the control is loaded, and GetPosition and
        /// GetPortPosition read these stored values.
        /// </summary>
        public void SetPosition(double bx, double by, double scale)
        {
            if (_bLoaded)
            {
                TransformGroup tg = (TransformGroup)RootPanel.RenderTransform;
                ScaleTransform st = (ScaleTransform)tg.Children[0];
                st.ScaleX = scale;
                st.ScaleY = _hysysicon ? -scale : scale;
                TranslateTransform tt = (TranslateTransform)tg.Children[1];
                tt.X = bx;
                tt.Y = by;
            }
            _bx = bx;
            _by = by;
            _scale = scale;
        }

        public bool SmartIconSizeChanged
        {
            get
            {
                return _smartIconSizeChanged;
            }
            set
            {
                _smartIconSizeChanged = value;
            }
        }

        /// <summary>
        /// Returns the stored placement, not values read back from the transforms.
        /// </summary>
        public void GetPosition(out double x, out double y, out double scale)
        {
            x = _bx;
            y = _by;
            scale = _scale;
        }

        /// <summary>
        /// Maps a port from icon space to host space with the stored offset and scale: with
        /// _bx=100, _by=50, _scale=2 and a port at (3,4), the result is (106,58). The direction
        /// comes unchanged from the port.
        /// </summary>
        public void GetPortPosition(Port port, out double x, out double y, out System.Drawing.Point direction)
        {
            double xx = 0, yy = 0;
            port.GetPosition(out xx, out yy);
            x = _bx + _scale * xx;
            y = _by + _scale * yy;
            direction = port.GetDirection();
        }

        public void SetSize(double minx, double miny, double maxx, double maxy)
        {
            _minx = minx;
            _miny = miny;
            _maxx = maxx;
            _maxy = maxy;
        }

        /// <summary>
        /// The out parameters come in the order minx, maxx, miny, maxy, which differs from
        /// SetSize's minx, miny, maxx, maxy, so callers must match each signature. For a smart icon
        /// whose size flag is set, the bounds are recomputed once from geometry and the flag is
        /// cleared first.
        /// </summary>
        public void GetSize(out double minx, out double maxx, out double miny, out double maxy)
        {
            if (SmartIcon && SmartIconSizeChanged)
            {
                _smartIconSizeChanged = false;
                Rect r = GenPathGeometry();
                _minx = r.Left;
                _maxx = r.Right;
                _miny = r.Top;
                _maxy = r.Bottom;
            }
            minx = _minx;
            maxx = _maxx;
            miny = _miny;
            maxy = _maxy;
        }

        /// <summary>
        /// Gathers the current layer's element geometry into one group under this control's
        /// RenderTransform and returns the bounds of its outlined form, which GetSize uses as the
        /// smart icon's extent.
        /// </summary>
        private Rect GenPathGeometry()
        {
            GeometryGroup gg = new GeometryGroup();
            gg.Transform = RenderTransform;
            GenCanvasGeometry(gg);
            System.Windows.Shapes.Path p = new System.Windows.Shapes.Path();
            p.Stroke = Brushes.Red;
            p.StrokeThickness = 0.1;
            p.Data = gg;
            PathGeometry pg = p.Data.GetOutlinedPathGeometry();
            return pg.Bounds;
        }

        /// <summary>
        /// Ports are excluded even where they are also Elements, so only drawn shapes count towards
        /// the size.
        /// </summary>
        private void GenCanvasGeometry(GeometryGroup gg)
        {
            foreach (UIElement uie in _curLayer.Children)
            {
                if (!(uie is Port) && uie is Element)
                {
                    Element elem = (Element)uie;
                    elem.GenGeometry(gg);
                }
            }
        }

        /// <summary>
        /// Stores the color string as it is in the CColor child of the attribute root.
        /// </summary>
        public void Highlight(string color)
        {
            XmlNode node = _attrib.DocumentElement.SelectSingleNode("CColor");
            node.InnerText = color;
        }

        public void RefreshAnchors()
        {
            foreach (Anchor anchor in _anchors)
            {
                anchor.Refresh();
            }
        }

        public event IconEditorEventHandler IconEditorEvent;

        /// <summary>
        /// Undo moves an entry from the undo box to the top of the redo box, and Redo does the
        /// reverse. Each branch raises History events when a box turns empty or stops being empty.
        /// Other names except History are only forwarded to IconEditorEvent.
        /// </summary>
        internal void FireEvent(string EventName, string Value)
        {
            switch (EventName)
            {
                case "Undo":
                    {
                        m_undolist.Items.Remove(Value);
                        if (m_undolist.Items.Count == 0)
                        {
                            FireEvent("History", "UndoClear");
                        }
                        // Checked before the insert below, so RedoSet fires only when the redo box
                        // goes from empty to non-empty.
                        if (m_redolist.Items.Count == 0)
                        {
                            FireEvent("History", "RedoSet");
                        }
                        m_redolist.Items.Insert(0, Value);
                    }
                    break;
                case "Redo":
                    {
                        m_redolist.Items.Remove(Value);
                        if (m_redolist.Items.Count == 0)
                        {
                            FireEvent("History", "RedoClear");
                        }
                        // Checked before AddToUndoList, so UndoSet fires only on the transition
                        // from an empty undo box.
                        if (m_undolist.Items.Count == 0)
                        {
                            FireEvent("History", "UndoSet");
                        }
                        AddToUndoList(Value);
                    }
                    break;
                case "AddHistory":
                    AddToUndoList(Value);
                    break;
                // Listeners see the event before the boxes are cleared for UndoClear or RedoClear;
                // this branch checks each box for null before clearing it.
                case "History":
                    {
                        IconEditorEventArgs ie = new IconEditorEventArgs(EventName, Value);
                        if (IconEditorEvent != null)
                        {
                            IconEditorEvent(this, ie);
                        }
                        if (ie.Value == "UndoClear")
                        {
                            if (m_undolist != null)
                            {
                                m_undolist.Items.Clear();
                            }
                        }
                        else if (ie.Value == "RedoClear")
                        {
                            if (m_redolist != null)
                            {
                                m_redolist.Items.Clear();
                            }
                        }
                    }
                    break;
                default:
                    {
                        IconEditorEventArgs e = new IconEditorEventArgs(EventName, Value);
                        if (IconEditorEvent != null)
                        {
                            IconEditorEvent(this, e);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Escape cancels a pending insert unless an element is being dragged. Delete removes the
        /// selected object if there is one, otherwise the selected port.
        /// </summary>
        public void KeyEvent(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (_inInsert != null && _dragElement == null)
                {
                    CancelInsert();
                }
            }
            else if (e.Key == Key.Delete)
            {
                if (_current != null)
                {
                    // DeleteObject may change _current itself, so the selection is cleared only if
                    // it still refers to the deleted object.
                    BaseObj tmp = _current;
                    DeleteObject(_current);
                    if (tmp == _current)
                    {
                        _current = null;
                    }
                }
                else if (_curport != null)
                {
                    DeletePort(_curport.DataNode, _curport);
                    _curport = null;
                }
            }
        }

        /// <summary>
        /// True only when an icon node is loaded and at least one history entry exists.
        /// </summary>
        public bool IsChanged()
        {
            if (_iconnode != null)
            {
                if (m_history.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// New entries go to index 0, so the box lists the most recent action first.
        /// </summary>
        private void AddToUndoList(string value)
        {
            m_undolist.Items.Insert(0, value);
        }

        /// <summary>
        /// Returns the first brush with that name, or null if none has it.
        /// </summary>
        public AnimatedBrush AnimatedBrush(string name)
        {
            foreach (AnimatedBrush ab in _animatedbrushes)
            {
                if (ab.Name == name)
                {
                    return ab;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the attribute node only when its type attribute ends with "Animation", such as
        /// "DoubleAnimation"; a node without a type attribute is not handled. The lookup uses no
        /// namespace manager, unlike GetAttribValue.
        /// </summary>
        private XmlNode AnimatedParameter(string param)
        {
            XmlNode pnode = _attrib.DocumentElement.SelectSingleNode(param);
            if(pnode != null)
            {
                string type = pnode.Attributes["type"].Value;
                if (type.EndsWith("Animation"))
                {
                    return pnode;
                }
            }
            return null;
        }

        public XmlNode AttribNode
        {
            get { return _attrib.DocumentElement; }
        }

        /// <summary>
        /// Assigning a node reloads the gradient list straight away.
        /// </summary>
        public XmlNode GradientsNode
        {
            get { return _gradientsnode; }
            set 
            {
                _gradientsnode = value;
                LoadGradientsList(); 
            }
        }

        /// <summary>
        /// History is recorded before the port locator is told of the selection, so the entry is
        /// logged as the drag starts.
        /// </summary>
        public Port DragPort
        {
            set
            {
                _dragport = value;
                AddToHistory(HistoryCode.Port, HistorySubcode.Move, _dragport, null, false);
                _portlocator.Selected(_dragport);
            }
        }

        public XmlDocument WholeList
        {
            get { return _wholelist; }
        }

        public XmlNode ElementList
        {
            get { return _elementlist; }
        }

        /// <summary>
        /// Each assignment subscribes the selection handler to the view it is given.
        /// </summary>
        public TreeView ElementTreeView
        {
            set
            {
                _elementtreeview = value;
                _elementtreeview.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(_elementtreeview_SelectedItemChanged);
            }
        }

        public XmlNode PortList
        {
            get { return _portlist; }
        }

        public ListView PortListView
        {
            set
            {
                _portlistview = value;
                _portlistview.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(_portlistview_SelectionChanged);
            }
        }

        public XmlNode AnchorList
        {
            get { return _anchorlist; }
        }

        public ListView AnchorListView
        {
            set
            {
                _anchorlistview = value;
                _anchorlistview.SelectionChanged += new SelectionChangedEventHandler(_anchorlistview_SelectionChanged);
            }
        }

        public Grid ParameterField
        {
            set
            {
                _parameterfield = value;
            }
        }

        public ComboBox ADSModelMap
        {
            set { _adsmodelmap = value; }
        }

        public List<Element> Elements
        {
            get { return _elements; }
        }

        /// <summary>
        /// As for ports, the selected index is an index into _anchors; the selected anchor is
        /// highlighted and the others are shown plain.
        /// </summary>
        void _anchorlistview_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (Anchor anchor in _anchors)
            {
                anchor.Highlight(false);
            }
            // The list view's selected index is used directly as an index into _anchors, so both
            // must keep the same order.
            int index = _anchorlistview.SelectedIndex;
            if (index >= 0)
            {
                _anchors[index].Highlight(true);
            }
        }

        /// <summary>
        /// Removes the highlight from the previously selected port and highlights the new one. The
        /// list view index is used directly as an index into _ports.
        /// </summary>
        void _portlistview_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_curport != null)
            {
                _curport.Highlight(false, false);
                _curport = null;
            }
            int index = _portlistview.SelectedIndex;
            if (index >= 0)
            {
                Port port = _ports[index];
                port.Highlight(true, false);
                _curport = port;
            }
        }

        /// <summary>
        /// Tree items are XmlNodes, which are mapped to elements and made current when they differ
        /// from the current selection.
        /// </summary>
        void _elementtreeview_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeView tview = (TreeView)sender;
            XmlNode node = (XmlNode)tview.SelectedItem;
            if (node == null)
            {
                return;
            }
            Element elem = FindElement(node);
            if (elem != _current && elem != null)
            {
                // If the previously selected node maps to no element, the newly selected tree item
                // is deselected and nothing is made current.
                if (e.OldValue != null)
                {
                    XmlNode node2 = (XmlNode)e.OldValue;
                    Element tmp = FindElement(node2);
                    if (tmp == null)
                    {
                        TreeViewItem tvi = tview.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
                        tvi.IsSelected = false;
                        return;
                    }
                }
                elem.ShowHandles(true);
                SetCurrent(elem);
            }
        }

        /// <summary>
        /// Returns an empty string when the node is missing. Otherwise the inner text is returned,
        /// passed first through Calc.Convert when a conversion name is supplied.
        /// </summary>
        public string GetAttribValue(string param, string conversion)
        {
            XmlNode node = _attrib.DocumentElement.SelectSingleNode(param, _nsmgr);
            if (node == null)
            {
                return "";
            }
            string value = node.InnerText;
            if (!String.IsNullOrEmpty(conversion))
            {
                Calc calc = new Calc();
                value = (string)calc.Convert(value, null, conversion, null);
            }
            return value;
        }

        /// <summary>
        /// Only in host mode: the offset goes into the third transform, leaving the stored
        /// placement alone until EndDrag.
        /// </summary>
        public void DragMove(double dx, double dy)
        {
            if (!_onPfs)
            {
                return;
            }
            TransformGroup tg = (TransformGroup)RootPanel.RenderTransform;
            TranslateTransform tt0 = (TranslateTransform)tg.Children[2];
            tt0.X = dx;
            tt0.Y = dy;
        }

        /// <summary>
        /// Folds the drag offset into the placement transform and resets it. With placement
        /// (100,50) and drag (10,-5), the placement becomes (110,45) and _bx, _by follow it.
        /// </summary>
        public void EndDrag()
        {
            if (!_onPfs)
            {
                return;
            }
            TransformGroup tg = (TransformGroup)RootPanel.RenderTransform;
            TranslateTransform tt1 = (TranslateTransform)tg.Children[1];
            TranslateTransform tt0 = (TranslateTransform)tg.Children[2];
            tt1.X += tt0.X;
            tt1.Y += tt0.Y;
            tt0.X = tt0.Y = 0;
            _bx = tt1.X;
            _by = tt1.Y;
        }

        public string PortType(string name)
        {
            if(_porttypes.ContainsKey(name))
            {
                return _porttypes[name];
            }
            return "";
        }

        /// <summary>
        /// Does nothing when no port is selected.
        /// </summary>
        public void ModifyPort(int modifycode)
        {
            if (_curport == null)
            {
                return;
            }
            _curport.ChangeAttrib(modifycode);
        }

        /// <summary>
        /// Returns the first port with that name, or null.
        /// </summary>
        public Port FindPort(string name)
        {
            foreach (Port port in _ports)
            {
                if (port.Name == name)
                {
                    return port;
                }
            }
            return null;
        }

        /// <summary>
        /// The node's position among its parent's children is taken as its index in _ports. This
        /// requires the parent to hold only port nodes in _ports order; a node not found yields the
        /// child count as the index.
        /// </summary>
        private Port FindPort(XmlNode node)
        {
            XmlNode parent = node.ParentNode;
            int ix = 0;
            foreach (XmlNode cnode in parent.ChildNodes)
            {
                if (cnode.Equals(node))
                {
                    break;
                }
                ix++;
            }
            Port p = _ports[ix];
            return p;
        }

        /// <summary>
        /// Same positional mapping as FindPort, against _anchors.
        /// </summary>
        private Anchor FindAnchor(XmlNode node)
        {
            XmlNode parent = node.ParentNode;
            int ix = 0;
            foreach (XmlNode cnode in parent.ChildNodes)
            {
                if (cnode.Equals(node))
                {
                    break;
                }
                ix++;
            }
            Anchor a = _anchors[ix];
            return a;
        }

        /// <summary>
        /// Ids are dotted. For example, "3" with offset 1 returns element 4, while "3.1" looks up
        /// member "1" of the group at index 3 plus the offset. A dotted id whose top element is not
        /// a Group returns null.
        /// </summary>
        public Element FindElement(string ids, int elementoffset)
        {
            string[] split = ids.Split(new char[] {'.'});
            int index = int.Parse(split[0]) + elementoffset;
            if(split.Length == 1)
            {
                return _elements[index];
            }
            else
            {
                Element elem = _elements[index];
                if (elem is Group)
                {
                    string name = ids.Substring(split[0].Length + 1);
                    return ((Group)elem).FindMember(name);
                }
            }
            return null;
        }

        /// <summary>
        /// Searches top-level elements of the current layer only; group members are not checked.
        /// </summary>
        public Element FindElement(string name)
        {
            foreach (Element elem in _elements)
            {
                if (elem.Name == name)
                {
                    return elem;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the dotted id that FindElement and GetElementNode accept. For a member whose id
        /// within the group at index 1 is "2", it returns "1.2". It returns an empty string when
        /// the element is not found.
        /// </summary>
        public string GetElementIndex(Element elem)
        {
            string id = "";
            int ix = 0;
            foreach (Element e in _elements)
            {
                if (e == elem)
                {
                    id = ix.ToString();
                    break;
                }
                if (e is Group)
                {
                    string siblingid = ((Group)e).GetMemberIndex(elem);
                    if (!String.IsNullOrEmpty(siblingid))
                    {
                        id = ix.ToString() + "." + siblingid;
                        break;
                    }
                }
                ix++;
            }
            return id;
        }

        public XmlNode GetElementNode(int index)
        {
            Element elem = _elements[index];
            return elem.DataNode;
        }

        /// <summary>
        /// Splits only at the first dot and hands the rest to the group, so "4.0.3" asks group 4
        /// for member "0.3". No offset is applied here, unlike FindElement.
        /// </summary>
        public XmlNode GetElementNode(string id)
        {
            string[] split;
            int index = id.IndexOf('.');
            if (index < 0)
            {
                split = new string[] { id };
            }
            else
            {
                split = new string[] { id.Substring(0, index) };
            }
            int ix = int.Parse(split[0]);
            Element elem = _elements[ix];
            if (index < 0)
            {
                return elem.DataNode;
            }
            else if (!(elem is Group))
            {
                return null;
            }
            id = id.Substring(index + 1);
            return ((Group)elem).GetMemberNode(id);
        }

        public XmlNode GetPortNode(int index)
        {
            Port port = _ports[index];
            return port.DataNode;
        }

        /// <summary>
        /// Matches by reference to the command's data node.
        /// </summary>
        public Command FindCommand(XmlNode node)
        {
            foreach (Command cmd in _commands)
            {
                if (cmd.DataNode == node)
                {
                    return cmd;
                }
            }
            return null;
        }

        /// <summary>
        /// Climbs through enclosing Group nodes to the top-level node, matches that among the
        /// current layer's elements, then asks the group to resolve the original node. Returns null
        /// when no top-level element owns it.
        /// </summary>
        public Element FindElement(XmlNode node)
        {
            XmlNode n = node;
            bool isgrouped = false;
            while ((n.ParentNode != null) && (n.ParentNode.Name == "Group"))
            {
                n = n.ParentNode;
                isgrouped = true;
            }
            foreach (Element elem in _elements)
            {
                if ((elem.DataNode != null) && (elem.DataNode.Equals(n)))
                {
                    if (isgrouped)
                    {
                        return ((Group)elem).FindElement(node);
                    }
                    else
                    {
                        return elem;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the count of elements when nothing matches.
        /// </summary>
        private int FindElementIndex(XmlNode node)
        {
            int ix = 0;
            foreach (Element elem in _elements)
            {
                if (elem.DataNode.Equals(node))
                {
                    break;
                }
                ix++;
            }
            return ix;
        }

        /// <summary>
        /// Each grouped element's data node must carry an IsChecked attribute.
        /// </summary>
        public void ClearGrouping()
        {
            foreach (Element e in _grouping)
            {
                e.DataNode.Attributes["IsChecked"].Value = "false";
            }
            _grouping.Clear();
        }

        /// <summary>
        /// There is no duplicate check, so adding the same element twice lists it twice.
        /// </summary>
        public void AddGrouping(Element elem)
        {
            elem.DataNode.Attributes["IsChecked"].Value = "true";
            _grouping.Add(elem);
        }
    }
}

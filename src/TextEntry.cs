/*
 * Wraps a WPF TextBox as a movable diagram element that can be written as XML, exported as XAML
 * and drawn as SVG. A box is either taken over from loaded XAML, adopting its Canvas position and
 * Text binding, or created empty at a point. Both paths run Setup, which adds a placement
 * translation and a transparent hit area behind the box. The text can be mapped to an XPath that
 * the live editor binds under "/Attributes/" while GenXaml writes it bare.
 */
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Xml;

namespace IconCtrl
{
    public class TextEntry : Element
    {
        /// <summary>
        /// Position in canvas units, applied through _tform rather than through the box's
        /// Canvas.Left/Top.
        /// </summary>
        double _x;
        double _y;

        /// <summary>
        /// Set to 20 by both constructors and used for the new box's size and for the exported XAML
        /// and SVG.
        /// </summary>
        double _width;
        double _height;

        System.Windows.Shapes.Rectangle _back;
        TranslateTransform _tform;

        bool _readonly;

        /// <summary>
        /// Text XPath without the "/Attributes/" prefix; an empty string means the text is
        /// unmapped.
        /// </summary>
        string _textmap = "";

        public TextEntry(TextBox tb)
        {
            //binding
            Binding b = BindingOperations.GetBinding(tb, TextBox.TextProperty);
            // A Text binding with an XPath is replaced by a two-way one under "/Attributes/" that
            // updates the source on every text change. The bare path is kept in _textmap, the same
            // form GenXaml writes out.
            if (b != null)
            {
                _textmap = b.XPath;
                if (!String.IsNullOrEmpty(_textmap))
                {
                    Binding newb = new Binding();
                    newb.XPath = "/Attributes/" + _textmap;
                    newb.Mode = BindingMode.TwoWay;
                    newb.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                    BindingOperations.SetBinding(tb, TextBox.TextProperty, newb);
                }
            }

            //readonly
            _readonly = tb.IsReadOnly;

            //position
            _x = Canvas.GetLeft(tb);
            // The loaded Canvas position moves into _x/_y and the box is reset to 0,0, so only the
            // transform from Setup places it and the offset is not applied twice.
            _y = Canvas.GetTop(tb);
            Canvas.SetLeft(tb, 0);
            Canvas.SetTop(tb, 0);

            //size (as set in GenXaml)
            _width = 20;
            _height = 20;


            InitializeAnchored((int)Anchor.AnchorDirection.Vertical);
            // Setup adds _back to Children before the box is added below, so the box is drawn on
            // top of it.
            Setup();

            tb.Background = Brushes.LightGray;
            Children.Add(tb);
            _element = tb;
        }

        public TextEntry(double x, double y)
        {
            _x = x;
            _y = y;
            _width = 20;
            _height = 20;
            InitializeAnchored((int)Anchor.AnchorDirection.Vertical);
            Setup();

            TextBox tb = new TextBox();
            tb.Width = _width;
            tb.Height = _height;
            tb.Background = Brushes.LightGray;

            Children.Add(tb);
            _element = tb;
        }

        /// <summary>
        /// RenderTransform must already be a TransformGroup, since it is cast to one here. The 30
        /// by 30 rectangle at -5,-5 frames the 20 by 20 box with a 5-unit margin, and its
        /// Transparent fill, unlike no fill, is hit-tested by WPF.
        /// </summary>
        private void Setup()
        {
            _tform = new TranslateTransform(_x, _y);
            TransformGroup group = (TransformGroup)RenderTransform;
            group.Children.Add(_tform);

            _back = new System.Windows.Shapes.Rectangle();
            Canvas.SetTop(_back, -5);
            Canvas.SetLeft(_back, -5);
            _back.Width = 30;
            _back.Height = 30;
            _back.Fill = Brushes.Transparent;

            Children.Add(_back);
        }

        private void SetTextMap()
        {
            // Set binding
            Binding b = new Binding();
            b.XPath = "/Attributes/" + _textmap;
            b.Mode = BindingMode.TwoWay;
            b.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            BindingOperations.SetBinding(_element, TextBox.TextProperty, b);
        }

        /// <summary>
        /// Write-only, and keeps the flag used by GetXml and GenXaml in step with the live box.
        /// </summary>
        public bool ReadOnly
        {
            set
            {
                _readonly = value;
                TextBox ctxt = (TextBox)_element;
                ctxt.IsReadOnly = _readonly;
            }
        }

        public override XmlNode GetXml(XmlDocument doc)
        {
            XmlNode node = base.GetXml(doc);

            AddAttribute(node, "type", "TextBox");

            AddAttribute(node, "readonly", _readonly.ToString());

            // 0 is written when no path is mapped; otherwise the value MatchItem returns for the
            // mapped path is written.
            int parmindex = 0;
            if (!string.IsNullOrEmpty(_textmap))
            {
                parmindex = MatchItem(doc, "Parameter", _textmap);
            }
            AddAttribute(node, "parameterindex", parmindex.ToString());

            return node;
        }

        public override String GenXaml(bool bCurrent, bool ResolveAnchor, double offx = 0, double offy = 0, bool independent = false)
        {
            if (ResolveAnchor)
            {
                foreach (Handle h in _handles)
                {
                    if (h.Anchor != null)
                    {
                        Anchor a = h.Anchor;
                        string hid = h.ID;
                        if (hid == "Base" && a.Direction == (int)Anchor.AnchorDirection.Vertical)
                        {
                            string yparam = a.GetParam("yparam");
                            string yconv = a.GetParam("yconv").Replace(' ', '_');
                        }
                    }
                }
            }

            // Writes the position as Canvas.Top/Left rather than as a transform, with invariant
            // numbers so the decimal separator is ".". The Text binding uses the bare XPath, the
            // form the TextBox constructor reads back.
            string strXaml = "<TextBox";

            //specify position and size
            strXaml += " Width=\"" + _width.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            strXaml += " Height=\"" + _height.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            strXaml += " Canvas.Top=\"" + _y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            strXaml += " Canvas.Left=\"" + _x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";

            if (_readonly)
            {
                strXaml += " IsReadOnly=\"True\"";
            }
            //specify input binding
            if (!string.IsNullOrEmpty(_textmap))
            {
                strXaml += " Text=\"{Binding XPath=" + _textmap + "}\"";
            }

            strXaml += ">";
            strXaml += "</TextBox>";

            return strXaml;
        }

        public override String GenSvg()
        {
            string strXaml = "";
            strXaml += "<rect ";

            strXaml += "x=\"" + _x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            strXaml += "y=\"" + _y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            strXaml += "width=\"" + _width.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            strXaml += "height=\"" + _height.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";

            strXaml += "stroke=\"black\" ";
            strXaml += "fill=\"#CCCCCC\" ";
            strXaml += "/>";

            return strXaml;
        }

        /// <summary>
        /// Only "TextMap" is handled, and other properties and a null value are ignored. A new path
        /// replaces the live binding through SetTextMap.
        /// </summary>
        public override void ChangeProperty(string property, string value, XmlNode gradientsnode, XmlNamespaceManager nsmgr)
        {
            if (value == null)
            {
                return;
            }
            // update the textbox text binding
            if (property == "TextMap")
            {
                // "----" and "None" clear the mapping and the binding on the box.
                if (value == "----" || value == "None")
                {
                    _textmap = "";
                    BindingOperations.ClearBinding(_element, TextBox.TextProperty);
                    return;
                }
                _textmap = value;
                SetTextMap();
            }
        }

        public override void AddHandles()
        {
            //Base Handle
            AddHandle("Base", _x, _y, _anchored[0], 0);
        }

        // Move element
        public override void Move(double dx, double dy)
        {
            // Keeps _x/_y and the placement translation in step before passing the delta to the
            // base Move.
            _x += dx;
            _y += dy;

            _tform.X = _x;
            _tform.Y = _y;

            base.Move(dx, dy);
        }

        /// <summary>
        /// Previews a drag without touching _x/_y by setting the group's first transform to the
        /// offset from the stored position. For example, x = 50 with _x = 30 gives 20.
        /// </summary>
        public override void HandleMove(string handle, double x, double y)
        {
            if (handle == "Base")
            {
                TransformGroup group = (TransformGroup)RenderTransform;
                TranslateTransform trans = (TranslateTransform)group.Children[0];

                double dx = x - _x;
                double dy = y - _y;

                trans.X = dx;
                trans.Y = dy;
            }
        }

        /// <summary>
        /// Commits the previewed offset through Move, which updates _x/_y and _tform, then zeroes
        /// the preview so the offset is not counted twice.
        /// </summary>
        public override void HandleMoveEnd(string handle)
        {
            if (handle == "Base")
            {
                TransformGroup group = (TransformGroup)RenderTransform;
                TranslateTransform trans = (TranslateTransform)group.Children[0];

                Move(trans.X, trans.Y);
                trans.X = 0;
                trans.Y = 0;
            }
        }
    }
}

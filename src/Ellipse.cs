/*
 * Wraps a WPF ellipse shape as an editable element that keeps its geometry as a center and two
 * radii, in two sets. The device set (_cx, _cy, _rx, _ry) drives display, handles and XAML/SVG
 * output. The world set (_wcx, _wcy, _wrx, _wry) is used for XmlText, and WcToDvc/DvcToWc convert
 * between the two sets. Edits such as Resize, ChangeValue, Modify and Move change the device
 * fields first. Refresh or UpdateBack then push the fields to the shape, to a wider transparent
 * back ellipse used for highlighting, and to the position node values.
 */
using System;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.Windows.Media.Effects;

namespace IconCtrl
{
    public class Ellipse : Element
    {
        /// <summary>
        /// Device-space center and radii; every bounding box in this class is computed as center
        /// minus or plus radius.
        /// </summary>
        internal double _cx, _cy, _rx, _ry;
        /// <summary>
        /// World-space copies, set by SetCoordinate, LoadXmlText or DvcToWc; Move, Resize and
        /// ChangeValue do not touch them until DvcToWc runs.
        /// </summary>
        internal double _wcx, _wcy, _wrx, _wry;
        /// <summary>
        /// When true, radius edits through ChangeValue and edge-handle resizing copy one radius
        /// onto the other.
        /// </summary>
        bool _circle;
        /// <summary>
        /// Transparent ellipse drawn behind the shape; Highlight only changes its stroke color.
        /// </summary>
        System.Windows.Shapes.Ellipse _back;

        // constructor
        public Ellipse(System.Windows.Shapes.Ellipse ellipse) : base(ellipse)
        {
            // Canvas left/top is the shape's corner, so the center is offset by a radius: Left 10
            // and Width 40 give _rx 20 and _cx 30.
            double x = Canvas.GetLeft(ellipse);
            double y = Canvas.GetTop(ellipse);
            double xs = ellipse.Width;
            double ys = ellipse.Height;

            _rx = xs / 2;
            _ry = ys / 2;
            // Exact equality, so only a shape with identical width and height starts in circle
            // mode.
            _circle = (_rx == _ry);
            _cx = x + _rx;
            _cy = y + _ry;
            // AddBack reads the center and radii, so they must be set before this call.
            AddBack();
            InitializeAnchored(6);
            // Center is loc 4 depending on order defined in Element.cs and Handle.cs
        }

        // used when creating ellipse with LineIndicator
        public Ellipse(System.Windows.Shapes.Polyline poly, bool nomap = false)
        {
            // Point 0 is one corner, point 1 supplies the other X and point 2 the other Y; any
            // further points are ignored.
            System.Windows.Shapes.Ellipse e = new System.Windows.Shapes.Ellipse();

            double x, y, xs, ys;
            x = poly.Points[0].X;
            y = poly.Points[0].Y;
            xs = poly.Points[1].X - x;
            ys = poly.Points[2].Y - y;
            // A negative span means the drag went left or up: X0 50 and X1 20 give xs -30, so x
            // becomes 20 and xs 30.
            if (xs < 0)
            {
                x = poly.Points[1].X;
                xs = -xs;
            }
            if (ys < 0)
            {
                y = poly.Points[2].Y;
                ys = -ys;
            }
            _rx = xs / 2;
            _ry = ys / 2;
            _circle = (_rx == _ry);
            _cx = x + _rx;
            _cy = y + _ry;
            Canvas.SetLeft(e, x);
            Canvas.SetTop(e, y);
            e.Width = xs;
            e.Height = ys;
            if (nomap)
            {
                e.Stroke = Brushes.Black;
            }
            else
            {
                e.Stroke = MappedBrush("Color");
            }
            // The new shape is handed to SetElement only after its position, size and stroke are
            // set, and before the back ellipse and anchors are created.
            SetElement(e);
            AddBack();
            InitializeAnchored(6);
        }

        // properties
        public bool Circle
        {
            get { return _circle; }
            set
            {
                // Only turning the mode on reshapes, using the larger radius for both: rx 30 and
                // ry 20 become 30 and 30; turning it off leaves the radii unchanged.
                if (value != _circle)
                {
                    _circle = value;
                    if (_circle)
                    {
                        double r = (_rx < _ry) ? _ry : _rx;
                        _rx = r;
                        _ry = r;
                        Refresh();
                        RefreshHandles();
                        UpdateValues(0, 0);
                    }
                }
            }
        }        
        /// <summary>
        /// The back ellipse is half a thickness larger on every side, so its stroke covers a band
        /// just outside the outline; index 0 puts it beneath the other children.
        /// </summary>
        protected override void AddBack()
        {
            _back = new System.Windows.Shapes.Ellipse();
            Canvas.SetLeft(_back, _cx - _rx - _thickness / 2);
            Canvas.SetTop(_back, _cy - _ry - _thickness / 2);
            _back.Width = _rx * 2 + _thickness;
            _back.Height = _ry * 2 + _thickness;
            _back.StrokeThickness = _thickness;
            _back.Stroke = Brushes.Transparent;
            Children.Insert(0, _back);
        }
        
        /// <summary>
        /// Only indices 0 and 1 of each list are read, as two opposite world corners: x {10,50} and
        /// y {80,20} give radii 20 and 30 and center (30,50); device fields stay unchanged.
        /// </summary>
        public override void SetCoordinate(ref List<double> x, ref List<double> y)
        {
            double minx = (x[0] < x[1]) ? x[0] : x[1];
            double maxy = (y[0] > y[1]) ? y[0] : y[1];
            
            double dx = Math.Abs(x[0] - x[1]);
            double dy = Math.Abs(y[0] - y[1]);
            _wrx = dx / 2;
            _wry = dy / 2;
            _wcx = minx + _wrx;
            _wcy = maxy - _wry;
        }

        // methods

        // create the highlight area at handle h
        public override void Highlight(bool bOn, Handle handle)
        {
            // The handle argument is not used; the whole back ring is lit or cleared.
            if (bOn)
            {
                _back.Stroke = Brushes.Gold;
            }
            else
            {
                _back.Stroke = Brushes.Transparent;
            }
        }

        // return the center point of the Ellipse keeping its original angle
        public override bool GetCenterPoint(out double x, out double y)
        {
            x = _cx;
            y = _cy;
            return true;
        }

        // Modify : Flip or 90 RotateController
        // modify the Ellipse attribute by Flip or 90 degree rotation
        public override void Modify(string command, double cx, double cy)
        {
            // The center and the corner (center + radii) are rotated together, and the new radii
            // are read back from their difference, which swaps rx and ry.
            double sx = _cx;
            double sy = _cy;
            double ex = _cx + _rx;
            double ey = _cy + _ry;

            switch (command)
            {
                case "RotLeft":     // rotate 90 left
                    {
                        // Left turn maps offset (dx,dy) to (dy,-dx): center (10,0), rx 4, ry 2
                        // around the origin gives center (0,-10) and corner (2,-14), so rx 2 and
                        // ry 4.
                        double dxs = sx - cx;
                        double dys = sy - cy;
                        double dxe = ex - cx;
                        double dye = ey - cy;
                        sx = cx + dys;
                        sy = cy - dxs;
                        ex = cx + dye;
                        ey = cy - dxe;
                        break;
                    }
                case "RotRight":     // rotate 90 right    
                    {
                        double dxs = sx - cx;
                        double dys = sy - cy;
                        double dxe = ex - cx;
                        double dye = ey - cy;
                        sx = cx - dys;
                        sy = cy + dxs;
                        ex = cx - dye;
                        ey = cy + dxe;
                        break;
                    }
                case "FlipX":        // flip the Ellipse horizontally
                    // A flip only mirrors the center; an ellipse is symmetric, so its radii stay
                    // as they are.
                    _cx = cx - (sx - cx);
                    break;

                case "FlipY":        // flip the Ellipse vertically
                    _cy = cy - (sy - cy);
                    break;
            }
            // Rotation results are applied only after the switch; any other command just
            // refreshes.
            if (command == "RotLeft" || command == "RotRight")
            {
                _cx = sx;
                _cy = sy;
                _rx = Math.Abs(ex - sx);
                _ry = Math.Abs(ey - sy);
            }
            Refresh();
            RefreshHandles();
            UpdateValues(0, 0);
        }
        
        // add handles at the edges and the center of the Ellipse
        public override void AddHandles()
        {
            // Each handle index into _anchored matches the six slots created by
            // InitializeAnchored(6); NE sits on the bounding-box corner, not on the curve.
            AddHandle("Top", _cx, _cy - _ry, _anchored[0]);
            AddHandle("Bottom", _cx, _cy + _ry, _anchored[1]);
            AddHandle("Left", _cx - _rx, _cy, _anchored[2]);
            AddHandle("Right", _cx + _rx, _cy, _anchored[3]);
            AddHandle("Center", _cx, _cy, _anchored[4]);
            AddHandle("NE", _cx + _rx, _cy - _ry, _anchored[5]);
        }

        // return Xml representation of the Ellipse
        public override XmlNode GetXml(XmlDocument doc)
        {
            // Stroke and fill strings are stored as indices returned by MatchProperty, not as
            // text.
            string strk = GetStroke();
            string fill = GetFill("Ellipse");

            XmlNode node = base.GetXml(doc);
            AddAttribute(node, "type", "Ellipse");
            int si = MatchProperty(doc, "Stroke", strk);
            int fi = MatchProperty(doc, "Fill", fill);
            AddAttribute(node, "stroke", si.ToString());
            AddAttribute(node, "fill", fi.ToString());
            // add extra attributes for Element : attr8 - attr10
            AddAttribute(node, "arrowactive", "Collapsed");
            AddAttribute(node, "angleactive", "Collapsed");
            AddAttribute(node, "pointactive", "Collapsed");

            // UpdateValues later rewrites only the value1 to value4 attributes set here.
            AddPositionNode();
            AddAttribute(_positionnode, "var1", "CX");
            AddAttribute(_positionnode, "value1", _cx.ToString());
            AddAttribute(_positionnode, "var2", "CY");
            AddAttribute(_positionnode, "value2", _cy.ToString());
            AddAttribute(_positionnode, "var3", "RX");
            AddAttribute(_positionnode, "value3", _rx.ToString());
            AddAttribute(_positionnode, "var4", "RY");
            AddAttribute(_positionnode, "value4", _ry.ToString());
            // The base node must already carry a checkbox2 attribute, because the indexer returns
            // null for a missing attribute and the assignment would then throw.
            node.Attributes["checkbox2"].Value = "Circle";
            AddAttribute(node, "check2", _circle.ToString());
            return node;
        }

        // update the Ellipse element and internal representation per node
        public override void Update(XmlNode node)
        {
            // The node holds a bounding box, converted to center and radii as in the constructor;
            // _circle is not re-derived from it.
            double w = GetDouble(node, "Width");
            double h = GetDouble(node, "Height");
            double x = GetDouble(node, "Canvas.Left");
            double y = GetDouble(node, "Canvas.Top");

            _rx = w / 2;
            _ry = h / 2;
            _cx = x + _rx;
            _cy = y + _ry;
            Refresh();
            base.Update(node);
        }

        // refresh the display to internal values
        void Refresh()
        {
            // The cast requires _element to be a WPF Ellipse, as both constructors ensure.
            System.Windows.Shapes.Ellipse e = (System.Windows.Shapes.Ellipse)_element;
            Canvas.SetLeft(e, _cx - _rx);
            Canvas.SetTop(e, _cy - _ry);
            e.Width = _rx * 2;
            e.Height = _ry * 2;
            UpdateBack();
            UpdateValues(0, 0);
        }
        // update position variable values
        public override void UpdateValues(double dx, double dy)
        {
            if (_positionnode == null) return;  // not for Attached
            // dx and dy shift only the reported center, not the fields; every call in this class
            // passes zeros.
            _positionnode.Attributes["value1"].Value = (_cx + dx).ToString();
            _positionnode.Attributes["value2"].Value = (_cy + dy).ToString();
            _positionnode.Attributes["value3"].Value = _rx.ToString();
            _positionnode.Attributes["value4"].Value = _ry.ToString();
        }

        // change values of RX/RY(Value3 and Value4) using value parameter and refresh
        // return an error string
        public override string ChangeValue(string name, string value)
        {
            double v = 0;
            // A failed parse leaves v at 0, so a non-numeric RX or RY is rejected as not positive,
            // while a non-numeric CX or CY moves the center to 0.
            double.TryParse(value,out v);
            if (name == "Value3" || name == "Value4")
            {
                if (v <= 0)
                {
                    string s = (name == "Value3") ? "RX" : "RY";
                    UpdateValues(0,0);      // to restore the old value
                    return s + " must be positive.";
                }
            }
            if (name == "Value1")
            {
                _cx = v;
            }
            else if (name == "Value2")
            {
                _cy = v;
            }
            else if (name == "Value3")
            {
                _rx = v;
                // In circle mode both radii are kept equal whichever one is edited.
                if (_circle)
                {
                    _ry = _rx;
                }
            }
            else if (name == "Value4")
            {
                _ry = v;
                if (_circle)
                {
                    _rx = _ry;
                }
            }
            // An unrecognized name still refreshes the shape and returns an empty string, meaning
            // no error.
            Refresh();
            RefreshHandles();
            return "";
        }

        // generate Xaml code for Ellipse
        public override string GenXaml(bool bCurrent, bool ResolveAnchor, double offx = 0, double offy = 0, bool independent = false)
        {
            string xaml = "<Ellipse ";

            xaml += SaveVisibility();
            // Invariant formatting keeps a point as the decimal separator whatever the current
            // culture.
            xaml += " Width=\"" + (_rx * 2).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            xaml += " Height=\"" + (_ry * 2).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            xaml += " Canvas.Top=\"" + (_cy - _ry).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            xaml += " Canvas.Left=\"" + (_cx - _rx).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            xaml += SimpleProperty();
            xaml += ">";
            xaml += GradientFill("Ellipse");
            xaml += "</Ellipse>";
            return xaml;
        }

        // generate Svg node
        public override string GenSvg()
        {
            string svg = "";
            // A fill containing "Sphere" is written as a radial gradient reference with no stroke;
            // other fills produce no fill attribute.
            bool sphere = _fill.Contains("Sphere");
            svg += "<ellipse ";
            svg += "cx=\"" + _cx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            svg += "cy=\"" + _cy.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            svg += "rx=\"" + _rx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            svg += "ry=\"" + _ry.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            if (sphere)
            {
                svg += "stroke=\"none\" ";
                svg += "fill=\"url(#radial)\" ";
            }
            // A style stroke is still added after stroke none when a stroke value is set, unless
            // it is "----" or "None".
            if (_stroke != null && _stroke != "----" && _stroke != "None")
            {
                svg += "style=\"stroke:" + ConvBinding(_stroke) + ";\" ";
            }
            svg += "/>";
            return svg;
        }

        // generate XmlText -- wcx, etc. and Wc size
        public override string GenXmlText()
        {
            string xaml = "<Ellipse";
            xaml += " Width=\"" + (_wrx * 2).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            xaml += " Height=\"" + (_wry * 2).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            // In world space the Y attribute is the larger y edge (center plus wry); LoadXmlText
            // subtracts wry to get back the same center.
            xaml += " X=\"" + (_wcx - _wrx).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            xaml += " Y=\"" + (_wcy + _wry).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            xaml += SimpleProperty();
            xaml += ">";
            xaml += "</Ellipse>";
            return xaml;
        }

        // process XmlText to read Wc
        public override void LoadXmlText(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode node = doc.DocumentElement;

            // Reverses GenXmlText: Y 80 and Height 60 give wry 30 and wcy 50; only the world
            // fields change, and malformed text makes LoadXml throw.
            double x = GetDouble(node, "X");
            double y = GetDouble(node, "Y");
            double xs = GetDouble(node, "Width");
            double ys = GetDouble(node, "Height");

            _wrx = xs / 2;
            _wry = ys / 2;
            _wcx = x + _wrx;
            _wcy = y - _wry;
        }

        // query Base point of the element, the center point
        public override void GetBasePoint(out double x, out double y)
        {
            x = _cx;
            y = _cy;
        }

        // query field value using LTRB convention
        public override void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
        {
            // The ref extents are only ever widened, so the caller seeds them and can gather
            // several elements in one pass.
            if ((_cx - _rx) < minx)
            {
                minx = _cx - _rx;
            }
            if ((_cx + _rx) > maxx)
            {
                maxx = _cx + _rx;
            }
            if ((_cy - _ry) < miny)
            {
                miny = _cy - _ry;
            }
            if ((_cy + _ry) > maxy)
            {
                maxy = _cy + _ry;
            }
        }

        // Move the Ellispse by (dx, dy)
        public override void Move(double dx, double dy)
        {
            // The radii are kept; only the center shifts before the display is refreshed.
            _cx += dx;
            _cy += dy;
            base.Move(dx, dy);
            Refresh();
        }

        // Resize by handle, mouw position (x,y) is already rotated so don't need to considered here
        public override void Resize(ref string handle, double x, double y)
        {
            if (handle == "Center")
            {
                // Dragging the center is done through HandleMove's translate transform, not
                // through Resize.
                return;
            }
            // The mouse point passes through RevConvCoord before it is compared with the center.
            RevConvCoord(ref x, ref y);

            System.Windows.Shapes.Ellipse e = (System.Windows.Shapes.Ellipse)_element;
            if (handle == "Top" || handle == "Bottom")
            {
                // The radius is the distance from the fixed center, so the shape grows
                // symmetrically and stays positive even when dragged past the center.
                _ry = Math.Abs(y - _cy);
                if (_circle)
                {
                    _rx = _ry;
                }
            }
            else if (handle == "Left" || handle == "Right")
            {
                _rx = Math.Abs(x - _cx);
                if (_circle)
                {
                    _ry = _rx;
                }
            }
            else if (handle == "NE")
            {
                // The larger radius follows the mouse along its own axis and the other scales to
                // keep the ratio: rx 40, ry 20 and dx 60 give rx 60 and ry 30.
                double dx = Math.Abs(x - _cx);
                double dy = Math.Abs(y - _cy);
                if (_rx > _ry)
                {
                    _ry *= (dx / _rx);
                    _rx = dx;
                }
                else
                {
                    _rx *= (dy / _ry);
                    _ry = dy;
                }
            }

            // This repeats most of Refresh but does not call RefreshHandles.
            Canvas.SetLeft(e, _cx - _rx);
            Canvas.SetTop(e, _cy - _ry);
            e.Width = _rx * 2;
            e.Height = _ry * 2;
            UpdateBack();
            UpdateValues(0, 0);
        }
        /// <summary>
        /// This uses the same geometry as AddBack, but the stroke thickness is set only there.
        /// </summary>
        void UpdateBack()
        {
            Canvas.SetLeft(_back, _cx - _rx - _thickness / 2);
            Canvas.SetTop(_back, _cy - _ry - _thickness / 2);
            _back.Width = _rx * 2 + _thickness;
            _back.Height = _ry * 2 + _thickness;
        }

        // temporarily move an handle by mouse draag for responsiveness
        // handle = "Center" -- temporarily move the Ellipse element itself
        public override void HandleMove(string handle, double x, double y)
        {
            if (handle == "Center")
            {
                // The render transform must be a group whose first child is a translation; the
                // drag only offsets the drawing, and the fields change at HandleMoveEnd.
                TransformGroup g = (TransformGroup)RenderTransform;
                TranslateTransform t = (TranslateTransform)g.Children[0];
                t.X = x - _cx;
                t.Y = y - _cy;
            }
            else
            {
                Resize(ref handle, x, y);
            }
        }

        // finish the handle move return the status value to be stored
        public override void HandleMoveEnd(string handle)
        {
            // The pending offset is committed through Move, then reset so it is not applied twice;
            // other handles were already resized during the drag.
            if (handle == "Center")
            {
                TransformGroup g = (TransformGroup)RenderTransform;
                TranslateTransform t = (TranslateTransform)g.Children[0];
                Move(t.X, t.Y);
                t.X = 0;
                t.Y = 0;
            }
        }

        // generate a geometry of this element
        public override void GenGeometry(GeometryGroup gg)
        {
            System.Windows.Shapes.Ellipse e = (System.Windows.Shapes.Ellipse)_element;
            // Nothing is added before the shape has rendered geometry; the bounds keep their
            // origin, but the size is taken from the radii.
            if (e.RenderedGeometry.IsEmpty()) return;

            double top = Canvas.GetTop(e);
            double left = Canvas.GetLeft(e);
            Rect r = ((EllipseGeometry)e.RenderedGeometry).Bounds;
            if (r.IsEmpty) return;
            r.Width = _rx * 2;
            r.Height = _ry * 2;
            EllipseGeometry t = new EllipseGeometry(r);
            // Canvas.GetTop returns NaN when no top has been set, and in that case no translation
            // is applied.
            if (!double.IsNaN(top))
            {
                t.Transform = new TranslateTransform(left, top);
            }

            gg.Children.Add(t);
        }

        // translate from world coordinates to device for editor use
        public override void WcToDvc(ViewCoeff coeff)
        {
            // The center uses full point conversion, while the radii use delta conversion because
            // they are lengths without an origin.
            coeff.WcToDvc(_wcx, _wcy, out _cx, out _cy);
            coeff.WcToDvcDelta(_wrx, out _rx);
            coeff.WcToDvcDelta(_wry, out _ry);
            Refresh();
            RefreshHandles();
        }
        public override void DvcToWc(ViewCoeff coeff)
        {
            // This is the inverse of WcToDvc; it stores world values only and does not refresh the
            // display.
            coeff.DvcToWc(_cx, _cy, out _wcx, out _wcy);
            coeff.DvcToWcDelta(_rx, out _wrx);
            coeff.DvcToWcDelta(_ry, out _wry);
        }
    }
}

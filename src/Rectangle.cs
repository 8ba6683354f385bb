/*
 * Wraps a WPF rectangle shape as an editable drawing element. It keeps the canvas position and
 * size in _x, _y, _width and _height and mirrors them onto the shape and onto a wider transparent
 * backing rectangle used for highlighting. Once GetXml has created the XML position node, it also
 * pushes these values into that node. Up to seven handles, placed by AddHandles in the order of
 * the seven anchor slots, drive Resize, HandleMove and HandleMoveEnd; when Proportional is set,
 * only the SE handle is added. A separate world box is filled by SetCoordinate, LoadXmlText or
 * DvcToWc and turned back into canvas values by WcToDvc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Shapes = System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;
using System.Xml;

namespace IconCtrl
{
    public class Rectangle : Element
    {
        /// <summary>
        /// Canvas left, top, width and height of the shape; Refresh copies them onto the WPF
        /// rectangle and the backing rectangle.
        /// </summary>
        internal double _x;
        internal double _y;
        internal double _width;
        internal double _height;
        /// <summary>
        /// Base offset added to the local position in GetField and subtracted from pointer
        /// coordinates in Resize; it is set only by the second constructor or SetBase.
        /// </summary>
        internal double _bx;
        internal double _by;
        /// <summary>
        /// World corner and size, read by GenXmlText and WcToDvc; Move, Resize and Modify do not
        /// change them, so they lag behind edits until DvcToWc runs.
        /// </summary>
        double _wx;
        double _wy;
        double _widthw;
        double _heightw;
        /// <summary>
        /// Transparent rectangle behind the shape, larger by _thickness, that turns gold while
        /// highlighted.
        /// </summary>
        Shapes.Rectangle _back;
        /// <summary>
        /// When true, Resize keeps _ratio, which is height divided by width, and AddHandles adds
        /// only the SE handle.
        /// </summary>
        bool _proportional;
        double _ratio;

        /// <summary>
        /// Takes the position from the shape's Canvas.Left/Top values and the size from its
        /// Width/Height.
        /// </summary>
        public Rectangle(Shapes.Rectangle rect, bool textboundary = false)
            : base(rect)
        {
            _x = Canvas.GetLeft(rect);
            _y = Canvas.GetTop(rect);
            _width = rect.Width;
            _height = rect.Height;
            // The seven anchor slots match the seven handles AddHandles can create.
            InitializeAnchored(7);
            if (textboundary)
            {
                // Must follow the size reads, because the setter computes the ratio from _width
                // and _height.
                Proportional = true;
                _thickness = 4.0;
            }
            AddBack();
        }
        /// <summary>
        /// Same as the first constructor, but it also records the base offset; a text boundary here
        /// leaves _thickness unchanged.
        /// </summary>
        public Rectangle(Shapes.Rectangle rect, double x, double y, bool textboundary = false)
            : base(rect)
        {
            _bx = x;
            _by = y;
            _x = Canvas.GetLeft(rect);
            _y = Canvas.GetTop(rect);
            _width = rect.Width;
            _height = rect.Height;
            InitializeAnchored(7);
            if (textboundary)
            {
                Proportional = true;
            }
            AddBack();
        }
        /// <summary>
        /// Builds a new WPF rectangle from a polyline. Its first point is one corner, the second
        /// point gives the opposite X and the third gives the opposite Y, so at least three points
        /// are needed.
        /// </summary>
        public Rectangle(Shapes.Polyline poly, bool nomap = false)
            : base()
        {
            Shapes.Rectangle rect = new Shapes.Rectangle();
            _x = poly.Points[0].X;
            _y = poly.Points[0].Y;
            _width = poly.Points[1].X - _x;
            _height = poly.Points[2].Y - _y;
            // Normalizes negative extents. Points (10,20), (4,20), (4,5) give width -6 and height
            // -15, which become _x 4, width 6, _y 5, height 15.
            if (_width < 0)
            {
                _x = poly.Points[1].X;
                _width = -_width;
            }
            if (_height < 0)
            {
                _y = poly.Points[2].Y;
                _height = -_height;
            }
            Canvas.SetLeft(rect, _x);
            Canvas.SetTop(rect, _y);
            rect.Width = _width;
            rect.Height = _height;
            if (nomap)
            {
                rect.Stroke = Brushes.Black;
            }
            else
            {
                rect.Stroke = MappedBrush("Color");
            }
            SetElement(rect);
            InitializeAnchored(7);
            // AddBack inserts the backing at child index 0, ahead of the shape in child order.
            AddBack();
        }
        /// <summary>
        /// Write-only switch. Turning it on captures the current ratio, e.g. height 40 and width 80
        /// give 0.5, which Resize then enforces.
        /// </summary>
        public bool Proportional
        {
            set
            {
                _proportional = value;
                if (_proportional)
                {
                    _ratio = _height / _width;
                }
            }
        }

        /// <summary>
        /// Centres the backing on the outline. With thickness 4, left 10 and width 50 it spans left
        /// 8 and width 54. Index 0 makes it render beneath the shape.
        /// </summary>
        protected override void AddBack()
        {
            _back = new Shapes.Rectangle();
            Canvas.SetLeft(_back, _x - _thickness / 2);
            Canvas.SetTop(_back, _y - _thickness / 2);
            _back.Width = _width + _thickness;
            _back.Height = _height + _thickness;
            _back.StrokeThickness = _thickness;
            _back.Stroke = Brushes.Transparent;
            Children.Insert(0, _back);
        }

        /// <summary>
        /// Reads only the first two entries of each list, so each must hold at least two. It keeps
        /// the smaller X and the larger Y as the world corner; for example, x {5,2} and y {1,7}
        /// give corner (2,7), width 3 and height 6.
        /// </summary>
        public override void SetCoordinate(ref List<double> x, ref List<double> y)
        {
            _wx = x[0] < x[1] ? x[0] : x[1];
            _wy = y[0] > y[1] ? y[0] : y[1];
            _widthw = Math.Abs(x[0] - x[1]);
            _heightw = Math.Abs(y[0] - y[1]);
        }

        /// <summary>
        /// The handle argument is ignored; the whole backing outline changes colour.
        /// </summary>
        public override void Highlight(bool bOn, Handle handle)
        {
            if (bOn)
            {
                _back.Stroke = Brushes.Gold;
            }
            else
            {
                _back.Stroke = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Changes only the offset fields and redraws nothing.
        /// </summary>
        public void SetBase(double bx, double by)
        {
            _bx = bx;
            _by = by;
        }

        /// <summary>
        /// Always succeeds and returns the middle of the current canvas box.
        /// </summary>
        public override bool GetCenterPoint(out double x, out double y)
        {
            x = _x + _width / 2;
            y = _y + _height / 2;
            return true;
        }
        /// <summary>
        /// Rotates or mirrors the box about (cx, cy) by transforming two opposite corners and
        /// taking the smaller coordinates as the new top-left.
        /// </summary>
        public override void Modify(string command, double cx, double cy)
        {
            double x1 = _x;
            double y1 = _y;
            double x2 = _x + _width;
            double y2 = _y + _height;
            double rtx1, rty1, rtx2, rty2;
            switch (command)
            {
                case "RotLeft":
                case "RotRight":
                    rtx1 = x1 - cx;
                    rty1 = y1 - cy;
                    rtx2 = x2 - cx;
                    rty2 = y2 - cy;
                    // RotLeft maps a corner offset (dx, dy) to (dy, -dx). A box at 0,0 of size 4
                    // by 2, rotated about the origin, gives corners (0,0) and (2,-4), so _x is 0,
                    // _y is -4, width is 2 and height is 4.
                    if (command == "RotLeft")
                    {
                        x1 = cx + rty1;
                        y1 = cy - rtx1;
                        x2 = cx + rty2;
                        y2 = cy - rtx2;
                    }
                    else
                    {
                        x1 = cx - rty1;
                        y1 = cy + rtx1;
                        x2 = cx - rty2;
                        y2 = cy + rtx2;
                    }
                    _x = x1 < x2 ? x1 : x2;
                    _y = y1 < y2 ? y1 : y2;
                    // A quarter turn swaps width and height.
                    double sw = _width;
                    _width = _height;
                    _height = sw;
                    break;
                // A flip mirrors one axis only, so the size stays the same and only that axis's
                // top-left coordinate moves.
                case "FlipX":
                    x1 = cx - (x1 - cx);
                    x2 = cx - (x2 - cx);
                    _x = x1 < x2 ? x1 : x2;
                    break;
                case "FlipY":
                    y1 = cy - (y1 - cy);
                    y2 = cy - (y2 - cy);
                    _y = y1 < y2 ? y1 : y2;
                    break;
                // Any other command leaves the geometry as is but still refreshes the handles and
                // values.
                default:
                    break;
            }
            Refresh();
            RefreshHandles();
            UpdateValues(0, 0);
        }
        /// <summary>
        /// The handle order fixes which _anchored slot each ID uses; Resize, HandleMove and GenXaml
        /// recognise these IDs. A proportional box returns after the SE corner, leaving one resize
        /// handle.
        /// </summary>
        public override void AddHandles()
        {
            AddHandle("SE", _x + _width, _y + _height, _anchored[0], 0);
            if (_proportional)
            {
                return;
            }
            AddHandle("NW", _x, _y, _anchored[1], 0);
            AddHandle("NE", _x + _width, _y, _anchored[2], 0);
            AddHandle("SW", _x, _y + _height, _anchored[3], 0);
            AddHandle("Center", _x + _width / 2, _y + _height / 2, _anchored[4], 0);
            AddHandle("Top", _x + _width / 2, _y, _anchored[5], 0);
            AddHandle("Side", _x + _width, _y + _height / 2, _anchored[6], 0);
        }

        /// <summary>
        /// Extends the base node with the type and with stroke and fill stored as indices from
        /// MatchProperty. It sets arrowactive, angleactive and pointactive to Collapsed, then
        /// creates the position node whose values UpdateValues later overwrites.
        /// </summary>
        public override XmlNode GetXml(XmlDocument doc)
        {
            string str1 = GetStroke();
            string str2 = GetFill("Rectangle");
            XmlNode node = base.GetXml(doc);
            AddAttribute(node, "type", "Rectangle");
            int n1 = MatchProperty(doc, "Stroke", str1);
            int n2 = MatchProperty(doc, "Fill", str2);
            AddAttribute(node, "stroke", n1.ToString());
            AddAttribute(node, "fill", n2.ToString());
            AddAttribute(node, "arrowactive", "Collapsed");
            AddAttribute(node, "angleactive", "Collapsed");
            AddAttribute(node, "pointactive", "Collapsed");
            // The position entries are name/value pairs in the order Left, Top, Width, Height,
            // matching Value1 to Value4 in ChangeValue.
            AddPositionNode();
            AddAttribute(_positionnode, "var1", "Left");
            AddAttribute(_positionnode, "value1", _x.ToString());
            AddAttribute(_positionnode, "var2", "Top");
            AddAttribute(_positionnode, "value2", _y.ToString());
            AddAttribute(_positionnode, "var3", "Width");
            AddAttribute(_positionnode, "value3", _width.ToString());
            AddAttribute(_positionnode, "var4", "Height");
            AddAttribute(_positionnode, "value4", _height.ToString());
            return node;
        }
        /// <summary>
        /// Reads the size and Canvas.Left/Top from the node and applies them to the shapes before
        /// the base class processes the node.
        /// </summary>
        public override void Update(XmlNode node)
        {
            _width = GetDouble(node, "Width");
            _height = GetDouble(node, "Height");
            _x = GetDouble(node, "Canvas.Left");
            _y = GetDouble(node, "Canvas.Top");
            Refresh();
            base.Update(node);
        }

        /// <summary>
        /// Copies the stored box to the WPF rectangle and the centred backing, then syncs the
        /// position node. Handles are not moved here; Modify, ChangeValue and WcToDvc call
        /// RefreshHandles afterwards.
        /// </summary>
        private void Refresh()
        {
            Shapes.Rectangle rect = (Shapes.Rectangle)_element;
            rect.Width = _width;
            rect.Height = _height;
            Canvas.SetLeft(rect, _x);
            Canvas.SetTop(rect, _y);
            Canvas.SetLeft(_back, _x - _thickness / 2);
            Canvas.SetTop(_back, _y - _thickness / 2);
            _back.Width = _width + _thickness;
            _back.Height = _height + _thickness;
            UpdateValues(0, 0);
        }

        /// <summary>
        /// Does nothing until GetXml has created the position node. dx and dy shift only the
        /// reported Left and Top, not the stored box.
        /// </summary>
        public override void UpdateValues(double dx, double dy)
        {
            if (_positionnode == null)
            {
                return;
            }
            _positionnode.Attributes["value1"].Value = (_x + dx).ToString();
            _positionnode.Attributes["value2"].Value = (_y + dy).ToString();
            _positionnode.Attributes["value3"].Value = _width.ToString();
            _positionnode.Attributes["value4"].Value = _height.ToString();
        }

        /// <summary>
        /// Maps Value1 to Value4 onto left, top, width and height. It returns an empty string on
        /// success or an error message for a non-positive size.
        /// </summary>
        public override string ChangeValue(string name, string value)
        {
            double val = 0;
            // Unparsable text leaves val at 0, which rejects a width or height and sets a left or
            // top to 0.
            double.TryParse(value, out val);
            if (name == "Value3" || name == "Value4")
            {
                if (val <= 0)
                {
                    string nm = name == "Value3" ? "Width" : "Height";
                    // Rewrites the position node from the unchanged fields, so the node drops the
                    // rejected value.
                    UpdateValues(0, 0);
                    return nm + " must be positive.";
                }
            }
            // An unrecognised name changes nothing but still refreshes and reports success.
            if (name == "Value1")
            {
                _x = val;
            }
            else if (name == "Value2")
            {
                _y = val;
            }
            else if (name == "Value3")
            {
                _width = val;
            }
            else if (name == "Value4")
            {
                _height = val;
            }
            Refresh();
            RefreshHandles();
            return "";
        }

        /// <summary>
        /// Emits a XAML Rectangle element whose literal numbers use the invariant culture. With
        /// ResolveAnchor, anchored handles turn Top, Height, Width and Canvas.Left into bindings
        /// through the Calc converter; any value left empty falls back to the current number.
        /// </summary>
        public override string GenXaml(bool bCurrent, bool ResolveAnchor, double offx = 0.0, double offy = 0.0, bool independent = false)
        {
            string str = "<Rectangle";
            string width = "";
            string height = "";
            string topstr = "";
            string leftstr = "";
            string xparam = "";
            string xconv = "";
            bool widthmulti = false;
            bool leftmulti = false;

            if (ResolveAnchor)
            {
                string yparam = "";
                string yconv = "";
                string yparam2 = "";
                string yconv2 = "";
                string xparam2 = "";
                string xconv2 = "";
                // Only three anchored handles matter. NE with direction 1 binds the top, SE with
                // direction 1 supplies a second vertical expression for the height, and Side with
                // direction 2 binds the width and left. Spaces in the expressions become
                // underscores.
                foreach (Handle h in _handles)
                {
                    if (h.Anchor == null)
                    {
                        continue;
                    }
                    Anchor a = h.Anchor;
                    string id = h.ID;
                    if (id == "NE" && a.Direction == 1)
                    {
                        yparam = a.GetParam("yparam");
                        yconv = a.GetParam("yconv").Replace(' ', '_');
                        if (!string.IsNullOrEmpty(yconv))
                        {
                            topstr = "{Binding XPath=" + yparam + ",Converter={StaticResource Calc},ConverterParameter=" + yconv + "}";
                        }
                        else
                        {
                            topstr = "{Binding XPath=" + yparam + "}";
                        }
                    }
                    else if (id == "SE" && a.Direction == 1)
                    {
                        yparam2 = a.GetParam("yparam");
                        yconv2 = a.GetParam("yconv").Replace(' ', '_');
                    }
                    else if (id == "Side" && a.Direction == 2)
                    {
                        xparam = a.GetParam("xparam");
                        xconv = a.GetParam("xconv").Replace(' ', '_');
                        double offset, dummy;
                        // A nonzero horizontal handle offset is prefixed to the expression; for
                        // example, offset 3 and expression w give 3+w.
                        h.GetOffset(out offset, out dummy);
                        if (offset != 0)
                        {
                            xconv = offset.ToString(CultureInfo.InvariantCulture.NumberFormat) + "+" + xconv;
                        }
                        // A comma-separated parameter is written later as MultiBinding property
                        // elements instead of Width and Canvas.Left attributes.
                        if (xparam.Contains(','))   //multi binding case
                        {
                            widthmulti = true;
                            leftmulti = true;
                            xparam2 = xparam;
                            xconv2 = xconv;
                        }
                        else
                        {
                            // Width is twice the expression and left is its negation, so the box
                            // stays symmetric about x 0: an expression worth 10 gives left -10 and
                            // width 20.
                            width = "{Binding XPath=" + xparam + ",Converter={StaticResource Calc},ConverterParameter=(" + xconv + ")*2}";
                            leftstr = "{Binding XPath=" + xparam + ",Converter={StaticResource Calc},ConverterParameter=(" + xconv + ")*-1}";
                        }
                    }
                }
                // Height is bound only when the top has an expression. If SE uses the same
                // parameter, the height is the SE expression minus the NE one. If SE has no
                // expression, the current bottom stays fixed; for example, _y 10 and height 30
                // give 40-(expr). If SE binds a different parameter, the height stays literal.
                if (yconv != "")
                {
                    if (yconv2 != "")
                    {
                        if (yparam == yparam2)
                        {
                            height = "{Binding XPath=" + yparam + ",Converter={StaticResource Calc},ConverterParameter=(" + yconv2 + ")-(" + yconv + ")}";
                        }
                    }
                    else
                    {
                        height = "{Binding XPath=" + yparam + ",Converter={StaticResource Calc},ConverterParameter=" +
                            (_y + _height).ToString(CultureInfo.InvariantCulture.NumberFormat) + "-(" + yconv + ")}";
                    }
                }
            }
            if (width == "")
            {
                width = _width.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
            if (height == "")
            {
                height = _height.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
            if (topstr == "")
            {
                topstr = _y.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
            if (leftstr == "")
            {
                leftstr = _x.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }

            str = "<Rectangle ";
            str += SaveVisibility();
            // In the multi-binding case these attributes are left out so that the property
            // elements below are the only setters.
            if (!widthmulti)
            {
                str = str + " Width=\"" + width + "\"";
            }
            str = str + " Height=\"" + height + "\"";
            str = str + " Canvas.Top=\"" + topstr + "\"";
            if (!leftmulti)
            {
                str = str + " Canvas.Left=\"" + leftstr + "\"";
            }
            str += SimpleProperty();
            str += ">";

            if (widthmulti)
            {
                str += "<Rectangle.Width>";
                str += MultiBinding(xparam, "(" + xconv + ")*2");
                str += "</Rectangle.Width>";
            }
            if (leftmulti)
            {
                str += "<Canvas.Left>";
                str += MultiBinding(xparam, "(" + xconv + ")*-1");
                str += "</Canvas.Left>";
            }

            str += GradientFill("Rectangle");
            str += "</Rectangle>";
            return str;
        }
        /// <summary>
        /// Writes an SVG rect from the canvas box and maps a gradient fill name to a linear
        /// gradient reference.
        /// </summary>
        public override string GenSvg()
        {
            string str;

            str = "";
            str = str + "<rect ";

            str = str + "x=\"" + _x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            str = str + "y=\"" + _y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            str = str + "width=\"" + _width.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            str = str + "height=\"" + _height.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            int sw = 0;
            // sw records the gradient direction. Fills containing Vertical use url(#linearx) and
            // fills containing Horizontal use url(#lineary). The values '----' and 'None', and
            // fills beginning with '@' or '#', are not treated as gradients.
            if (_fill != "----" && _fill != "None" && _fill[0] != '@' && _fill[0] != '#')
            {
                if (_fill.Contains("Vertical"))
                {
                    sw = 2;
                }
                else if (_fill.Contains("Horizontal"))
                {
                    sw = 1;
                }
            }
            if (_stroke != null && _stroke != "----" && _stroke != "None")
            {
                str = str + "stroke=\"" + ConvBinding(_stroke) + "\" ";
            }
            else if (sw > 0)
            {
                str += "stroke=\"none\" ";
            }
            if (sw == 1)
            {
                str += "fill=\"url(#lineary)\" ";
            }
            else if (sw == 2)
            {
                str += "fill=\"url(#linearx)\" ";
            }
            else
            {
                // Fills beginning with '@' or '#' are written as black; any other non-gradient
                // fill produces no fill attribute.
                if (_fill != null && (_fill[0] == '@' || _fill[0] == '#'))
                {
                    str += "fill=\"black\" ";
                }
            }
            str += "/>";
            return str;
        }
        /// <summary>
        /// Serialises the world box, not the canvas box; X and Y are the corner chosen by
        /// SetCoordinate.
        /// </summary>
        public override string GenXmlText()
        {
            string str;
            str = "<Rectangle";
            str = str + " Width=\"" + _widthw.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            str = str + " Height=\"" + _heightw.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            str = str + " X=\"" + _wx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            str = str + " Y=\"" + _wy.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            str += SimpleProperty();
            str += ">";
            str += "</Rectangle>";
            return str;
        }
        /// <summary>
        /// Parses text in the GenXmlText format back into the world fields only; the shape does not
        /// change until WcToDvc runs.
        /// </summary>
        public override void LoadXmlText(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode node = doc.DocumentElement;
            _wx = GetDouble(node, "X");
            _wy = GetDouble(node, "Y");
            _widthw = GetDouble(node, "Width");
            _heightw = GetDouble(node, "Height");
        }
        /// <summary>
        /// Returns the top-left corner without the base offset.
        /// </summary>
        public override void GetBasePoint(out double x, out double y)
        {
            x = _x;
            y = _y;
        }

        /// <summary>
        /// Sets the size and keeps the top-left. A proportional box adopts the new ratio rather
        /// than enforcing the old one. The position node is not updated here.
        /// </summary>
        public void SetDimension(double width, double height)
        {
            _width = width;
            _height = height;
            if (_proportional)
            {
                _ratio = _height / _width;
            }
            Shapes.Rectangle rect = (Shapes.Rectangle)_element;
            rect.Width = width;
            rect.Height = height;
            _back.Width = width + _thickness;
            _back.Height = height + _thickness;
            RefreshHandles();
        }
        public void GetDimension(out double width, out double height)
        {
            width = _width;
            height = _height;
        }

        /// <summary>
        /// Moves the shape and backing without refreshing the handles or the position node.
        /// </summary>
        public void SetPosition(double x, double y)
        {
            _x = x;
            _y = y;
            Shapes.Rectangle rect = (Shapes.Rectangle)_element;
            Canvas.SetLeft(rect, _x);
            Canvas.SetTop(rect, _y);
            Canvas.SetLeft(_back, _x - _thickness / 2);
            Canvas.SetTop(_back, _y - _thickness / 2);
        }
        /// <summary>
        /// Widens the given extents to include the box shifted by the base offset and never shrinks
        /// them. With _bx 100, _x 5 and width 20, maxx becomes at least 125.
        /// </summary>
        public override void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
        {
            if (_bx + _x < minx)
            {
                minx = _bx + _x;
            }
            if (_bx + _x + _width > maxx)
            {
                maxx = _bx + _x + _width;
            }
            if (_by + _y < miny)
            {
                miny = _by + _y;
            }
            if (_by + _y + _height > maxy)
            {
                maxy = _by + _y + _height;
            }
        }

        /// <summary>
        /// Shifts the stored box, lets the base class move its own state, then redraws.
        /// </summary>
        public override void Move(double dx, double dy)
        {
            _x += dx;
            _y += dy;
            base.Move(dx, dy);
            Refresh();
        }

        /// <summary>
        /// The Center handle is handled by HandleMove and ignored here. The pointer is passed
        /// through RevConvCoord and then compared with the box plus the base offset.
        /// </summary>
        public override void Resize(ref string handle, double x, double y)
        {
            if (handle == "Center")
            {
                return;
            }
            RevConvCoord(ref x, ref y);
            double height = 0;
            double width = 0;
            Shapes.Rectangle rect = (Shapes.Rectangle)_element;
            if (handle == "Top")
            {
                double bottom = _y + _height;
                double space = y - _by - _y;
                _y = y - _by;
                height = bottom - _y - space;
                width = _width;
            }
            else if (handle == "Side")
            {
                double right = _x + _width;
                double space = x - _bx - right;
                width = _width + space * 2;
                _x = x - _bx - width;
                height = _height;
            }
            else if (handle[0] == 'N')
            {
                double bottom = _y + _height;
                _y = y - _by;
                height = bottom - _y;
            }
            else if (handle[0] == 'S')
            {
                height = _height + y - (_by + _y + _height);
            }
            // Corner IDs carry W or E as their second letter; Top and Side do not, so the width
            // set above stands for them.
            if (handle[1] == 'W')
            {
                double right = _x + _width;
                _x = x - _bx;
                width = right - _x;
            }
            else if (handle[1] == 'E')
            {
                width = _width + x - (_bx + _x + _width);
            }
            // Proportional sizing keeps the larger demand. With ratio 0.5, width 100 and height
            // 40, 50 exceeds 40, so the height becomes 50; otherwise the width follows the height.
            if (_proportional)
            {
                if (width * _ratio > height)
                {
                    height = width * _ratio;
                }
                else
                {
                    width = height / _ratio;
                }
            }
            // A non-positive width or a negative height is not stored, so the old value remains; a
            // zero height is accepted.
            if (width > 0)
            {
                _width = width;
            }
            if (height >= 0)
            {
                _height = height;
            }
            Canvas.SetLeft(rect, _x);
            Canvas.SetTop(rect, _y);
            rect.Width = _width;
            rect.Height = _height;
            Canvas.SetLeft(_back, _x - _thickness / 2);
            Canvas.SetTop(_back, _y - _thickness / 2);
            _back.Width = _width + _thickness;
            _back.Height = _height + _thickness;
            UpdateValues(0, 0);
        }

        /// <summary>
        /// A Center drag moves the first child of the TransformGroup render transform so the box
        /// centre follows the pointer without changing the stored coordinates. The render transform
        /// must be shaped that way for the casts to succeed.
        /// </summary>
        public override void HandleMove(string handle, double x, double y)
        {
            if (handle == "Center")
            {
                TransformGroup myg = (TransformGroup)RenderTransform;
                TranslateTransform rt = (TranslateTransform)myg.Children[0];
                rt.X = x - (_x + _width * 0.5);
                rt.Y = y - (_y + _height * 0.5);
            }
            else
            {
                Resize(ref handle, x, y);
            }
        }
        /// <summary>
        /// Commits a centre drag by moving the box by the accumulated translation and then zeroing
        /// it, so the offset is not applied twice. For example, a centre at 30,30 dragged to 40,35
        /// moves the box by 10 and 5.
        /// </summary>
        public override void HandleMoveEnd(string handle)
        {
            if (handle == "Center")
            {
                TransformGroup myg = (TransformGroup)RenderTransform;
                TranslateTransform rt = (TranslateTransform)myg.Children[0];
                Move(rt.X, rt.Y);
                rt.X = 0;
                rt.Y = 0;
            }
        }
        /// <summary>
        /// Adds a rectangle geometry of the stored size at its Canvas.Left/Top. An empty rendered
        /// bound adds nothing, and a NaN top leaves the geometry untranslated.
        /// </summary>
        public override void GenGeometry(GeometryGroup gg)
        {
            Shapes.Rectangle rect = (Shapes.Rectangle)_element;
            double top = Canvas.GetTop(rect);
            double left = Canvas.GetLeft(rect);
            Rect r1 = ((RectangleGeometry)rect.RenderedGeometry).Bounds;
            if (r1.IsEmpty)
            {
                return;
            }
            r1.Width = _width;
            r1.Height = _height;
            RectangleGeometry rg = new RectangleGeometry(r1);
            if (!double.IsNaN(top))
            {
                rg.Transform = new TranslateTransform(left, top);
            }
            gg.Children.Add(rg);
        }

        /// <summary>
        /// Converts the world corner and size into canvas values, then redraws the shape and
        /// handles.
        /// </summary>
        public override void WcToDvc(ViewCoeff coeff)
        {
            coeff.WcToDvc(_wx, _wy, out _x, out _y);
            coeff.WcToDvcDelta(_widthw, out _width);
            coeff.WcToDvcDelta(_heightw, out _height);
            Refresh();
            RefreshHandles();
        }
        /// <summary>
        /// Converts canvas values into the world fields and redraws nothing.
        /// </summary>
        public override void DvcToWc(ViewCoeff coeff)
        {
            coeff.DvcToWc(_x, _y, out _wx, out _wy);
            coeff.DvcToWcDelta(_width, out _widthw);
            coeff.DvcToWcDelta(_height, out _heightw);
        }
    }
}

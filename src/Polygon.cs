/*
 * Wraps a WPF Polygon or Polyline shape as an editable icon element. The constructors copy the
 * shape's vertices into _points, and _points then drives the handles, the bounding box, the
 * arrowheads and every export. Update parses a point string into _points, and Refresh pushes
 * _points back into the shape's Points. GetXml builds an XML description node, while GenXaml and
 * GenSvg emit markup from _points. GenXmlText and LoadXmlText work on the separate _wpoints list
 * instead, which SetCoordinate also fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using Shapes = System.Windows.Shapes;

namespace IconCtrl
{
    /// <summary>
    /// Polyline derives from this class, and many branches test `this is Polyline`. The runtime
    /// type, not the constructor used, decides whether arrows are supported and whether a closing
    /// edge handle is added.
    /// </summary>
    public class Polygon : PolyElement
    {
        /// <summary>
        /// Transparent copy drawn behind the shape; Highlight turns its stroke gold to show
        /// selection.
        /// </summary>
        Shapes.Polygon _back;
        /// <summary>
        /// Set when the constructor made an arrowhead from the Tag with the "Default" colour.
        /// GetXml clears the flag after recolouring that arrow to the real stroke, so the
        /// recolouring happens once.
        /// </summary>
        bool _arrowAtStart;
        bool _arrowAtEnd;

        /// <summary>
        /// When created is true the shape is new rather than loaded, and it gets the mapped "Color"
        /// brush as its stroke.
        /// </summary>
        public Polygon(Shapes.Polygon elem, bool created = false)
            : base(elem)
        {
            Shapes.Polygon p = elem as Shapes.Polygon;
            int count = p.Points.Count;
            _points = new List<Point>();
            for (int i = 0; i < count; i++)
            {
                // Copies are taken so _points is a separate list from the shape's own collection;
                // Refresh writes it back after edits.
                _points.Add(new Point(p.Points[i].X, p.Points[i].Y));
            }
            if (created)
            {
                p.Stroke = MappedBrush("Color");
            }
            // One anchored entry per vertex; AddHandles reads it as _anchored[i] for each vertex
            // handle.
            InitializeAnchored(_points.Count);
            AddBack();
        }

        public Polygon(Shapes.Polyline elem, bool created = false)
            : base(elem)
        {
            Shapes.Polyline p = elem as Shapes.Polyline;
            int count = p.Points.Count;
            // An empty polyline is rejected; a single point marks a parametric line whose points
            // come from plot data.
            if (count == 0)         // empty polyline
            {
                throw new ArgumentException("Empty polyline", "elem");
            }
            else if (count == 1)    // parametric polyline
            {
                // One point gives no direction, so arrowheads requested by the Tag are not made.
                _parametric = true;
            }
            _points = new List<Point>();
            for (int i = 0; i < count; i++)
            {
                _points.Add(new Point(p.Points[i].X, p.Points[i].Y));
            }
            if (created)
            {
                p.Stroke = MappedBrush("Color");
            }
            // Parse arrow config from tag
            if (!_parametric && ((string)p.Tag == "BothArrows" || (string)p.Tag == "StartArrow"))
            {
                // colorset is false, so the arrowhead starts with "Default" as its colour until
                // GetXml recolours it. A Tag of "BothArrows" passes both checks and makes both
                // arrows.
                _arrowAtStart = true;
                AddArrow("ArrowAtStart", true, false);
            }
            if (!_parametric && ((string)p.Tag == "BothArrows" || (string)p.Tag == "EndArrow"))
            {
                _arrowAtEnd = true;
                AddArrow("ArrowAtEnd", true, false);
            }

            // No backdrop is added on this path; Polyline adds its own.
            InitializeAnchored(_points.Count);
        }

        protected override void AddBack()
        {
            Shapes.Polygon p = _element as Shapes.Polygon;
            _back = new Shapes.Polygon();
            // The backdrop shares the shape's Points collection rather than a copy, so it follows
            // every vertex edit without extra work.
            _back.Points = p.Points;
            _back.StrokeThickness = _thickness;
            _back.Stroke = System.Windows.Media.Brushes.Transparent;
            // Inserted at index 0 so it draws beneath the shape and its arrowheads.
            Children.Insert(0, _back);
        }

        // Set coordinate in strements, independ of Canvas
        public override void SetCoordinate(ref List<double> x, ref List<double> y)
        {
            // Rebuilds _wpoints from paired entries of x and y. The count comes from x, so y must
            // have at least as many entries. _points and the drawn shape are not changed.
            _wpoints = new List<Point>();
            for (int i = 0; i < x.Count; i++)
            {
                _wpoints.Add(new Point(x[i], y[i]));
            }
        }

        public override void Highlight(bool bOn, Handle handle)
        {
            if (bOn)
                _back.Stroke = System.Windows.Media.Brushes.Gold;
            else
                _back.Stroke = System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// An arrowhead takes its tip and the neighbouring point for direction, so it needs at
        /// least two points. An existing arrow is only shown or collapsed, never rebuilt here; its
        /// position changes through EndResize.
        /// </summary>
        public override void AddArrow(string location, bool bAdd, bool colorset = true)
        {
            if (!(this is Polyline))
                return;

            if (location == "ArrowAtStart")
            {
                if (bAdd)
                {
                    if (_atstart == null)
                    {
                        _atstart = new ArrowHead(_points[0].X, _points[0].Y,
                                                 _points[1].X, _points[1].Y,
                                                 colorset ? GetStroke() : "Default", true);
                        Children.Add(_atstart);
                    }
                    _atstart.Visibility = Visibility.Visible;
                }
                else if (_atstart != null)
                    _atstart.Visibility = Visibility.Collapsed;
            }
            else if (location == "ArrowAtEnd")
            {
                if (bAdd)
                {
                    if (_atend == null)
                    {
                        // The end arrow uses the last point as its tip and the point before it for
                        // direction.
                        int cnt = _points.Count - 1;
                        _atend = new ArrowHead(_points[cnt].X, _points[cnt].Y,
                                               _points[cnt - 1].X, _points[cnt - 1].Y,
                                               colorset ? GetStroke() : "Default", false);
                        Children.Add(_atend);
                    }
                    _atend.Visibility = Visibility.Visible;
                }
                else if (_atend != null)
                    _atend.Visibility = Visibility.Collapsed;
            }
        }

        public override XmlNode GetXml(XmlDocument doc)
        {
            // Codes are read before the arrows are recoloured, and those colours are reused below
            // as the stroke and fill values.
            string strokecode = GetStroke();
            string fillcode = GetFill(this is Polyline ? "Polyline" : "Polygon");
            if (_arrowAtStart)
            {
                _arrowAtStart = false;
                _atstart.ChangeColor(strokecode);
            }
            if (_arrowAtEnd)
            {
                _arrowAtEnd = false;
                _atend.ChangeColor(strokecode);
            }

            XmlNode _node = base.GetXml(doc);
            // Set control item type
            AddAttribute(_node, "type", (this is Polyline) ? "Polyline" : "Polygon");
            // Stroke and fill go into the node as the integer codes MatchProperty returns, not as
            // the raw strings.
            int code = MatchProperty(doc, "Stroke", strokecode);
            int Fcode = MatchProperty(doc, "Fill", fillcode);
            AddAttribute(_node, "stroke", code.ToString());
            AddAttribute(_node, "fill", Fcode.ToString());
            if (this is Polyline)
            {
                if (_atstart != null && _atstart.IsVisible)
                {
                    AddAttribute(_node, "atstart", "True");
                    // The size is stored minus one, and -1 stands for no visible arrow at that
                    // end.
                    AddAttribute(_node, "startarrowsize", (this._atstart.GetSize() - 1).ToString());
                }
                else
                {
                    AddAttribute(_node, "atstart", "False");
                    AddAttribute(_node, "startarrowsize", "-1");
                }
                if (_atend != null && _atend.IsVisible)
                {
                    AddAttribute(_node, "atend", "True");
                    AddAttribute(_node, "endarrowsize", (this._atend.GetSize() - 1).ToString());
                }
                else
                {
                    AddAttribute(_node, "atend", "False");
                    AddAttribute(_node, "endarrowsize", "-1");
                }
            }
            else
                AddAttribute(_node, "arrowactive", "Collapsed");

            AddAttribute(_node, "angleactive", "Collapsed");
            AddAttribute(_node, "valueactive", "Collapsed");
            // Parametric lines get a shorter list height of 25; other lines hide the xy section
            // and use 80.
            if (_parametric == false)
            {
                AddAttribute(_node, "xyactive", "Collapsed");
                AddAttribute(_node, "listheight", "80");
            }
            else
                AddAttribute(_node, "listheight", "25");

            // construct points list content
            _pointnodes = new List<XmlNode>();
            for (int i = 0; i < _points.Count; i++)
            {
                XmlElement subnode = doc.CreateElement("point");
                AddAttribute(subnode, "name", "P" + i.ToString());
                AddAttribute(subnode, "x", this._points[i].X.ToString());
                AddAttribute(subnode, "y", this._points[i].Y.ToString());
                string Delete = "Visible";
                // On a non-parametric shape with two or fewer points, every point node gets delete
                // "Collapsed". A triangle, with three points, keeps delete "Visible".
                if (_points.Count <= 2 && !_parametric)
                    Delete = "Collapsed";
                AddAttribute(subnode, "delete", Delete);
                _node.AppendChild(subnode);
                _pointnodes.Add(subnode);
            }
            return _node;
        }

        public override void Update(XmlNode node)
        {
            // The "Points" string overwrites the existing points in place. Refresh then pushes
            // them to the shape before the base class applies the node's other values.
            string points = this.GetString(node, "Points");
            DataToPoints(points);
            Refresh();
            base.Update(node);
        }

        protected override void Refresh()
        {
            if (this is Polyline)
            {
                Shapes.Polyline elem = (Shapes.Polyline)_element;
                // The shape's collection is cleared and refilled rather than replaced, so the
                // backdrop, which shares that collection, stays in step.
                elem.Points.Clear();

                for (int i = 0; i < _points.Count; i++)
                {
                    elem.Points.Add(_points[i]);
                }
            }
            else
            {
                Shapes.Polygon elem = (Shapes.Polygon)_element;
                elem.Points.Clear();

                for (int i = 0; i < _points.Count; i++)
                {
                    elem.Points.Add(_points[i]);
                }
            }
            // UpdateValues runs after every refresh.
            UpdateValues(0, 0);
        }

        void DataToPoints(string data)
        {
            char[] separators = { ',', ' ' };
            // Splitting on commas and spaces turns "1,2 3,4" into four tokens read as x,y pairs.
            // Exactly two tokens are read per existing point, so the point count never changes
            // here. Extra tokens are ignored, too few throw, and an empty token from doubled
            // separators fails to parse. Point is a struct, so the changed copy must be stored
            // back.
            string[] p = data.Split(separators);
            int n = 0;
            for (int i = 0; i < _points.Count; i++)
            {
                Point point = _points[i];
                point.X = double.Parse(p[n++], CultureInfo.InvariantCulture.NumberFormat);
                point.Y = double.Parse(p[n++], CultureInfo.InvariantCulture.NumberFormat);
                _points[i] = point;
            }
        }

        void DataToWPoints(string data)
        {
            char[] separators = { ',', ' ' };
            string[] p = data.Split(separators);
            // The number of pairs is half the token count, so a trailing odd token is ignored.
            // Points are appended to whatever _wpoints already holds.
            int n = p.Length / 2;
            if(_wpoints == null)
                _wpoints = new List<Point>();
            int k = 0;
            for (int i = 0; i < n; i++)
            {
                Point point = new Point();
                point.X = double.Parse(p[k++], CultureInfo.InvariantCulture.NumberFormat);
                point.Y = double.Parse(p[k++], CultureInfo.InvariantCulture.NumberFormat);
                _wpoints.Add(point);
            }
        }

        public override string GenXaml(bool bCurrent, bool ResolveAnchor, double offx = 0, double offy = 0, bool independent = false)
        {
            // Writes a Polygon element whose Points come from _points, followed by simple
            // properties and any gradient fill content.
            string str = "<Polygon ";
            str += SaveVisibility();
            str += " Points=" + "\"" + GetPoints() + "\"";
            str += SimpleProperty();
            str += ">";
            str += GradientFill("Polygon");
            str += "</Polygon>";
            return str;
        }

        public override string GenSvg()
        {
            string str = "";
            string gradient = "";
            // "----" and "None" mean no fill. Fills starting with '@' or '#' are written directly
            // below, and any other fill name is mapped to a named gradient.
            if (this._fill != "----" && this._fill != "None" && this._fill[0] != '@' && this._fill[0] != '#')
            {
                if (_fill.Contains("Vertical"))
                    gradient = "lineary";
                else if (_fill.Contains("Horizontal"))
                    gradient = "linearx";
                // These checks run after the linear ones, so a name containing a side keyword
                // picks a radial gradient instead.
                if (_fill.Contains("Bottom"))
                    gradient = "bottomradial";
                else if (_fill.Contains("Top"))
                    gradient = "topradial";
                else if (_fill.Contains("Left"))
                    gradient = "leftradial";
                else if (_fill.Contains("Right"))
                    gradient = "rightradial";
            }
            str += "<polygon ";
            str += "points=\"" + GetPoints() + "\" ";
            // Any stroke that is set is written as black. With a gradient fill and no stroke, the
            // stroke is explicitly "none".
            if (_stroke != null && _stroke != "----" && _stroke != "None")
                str += "stroke=\"black\" ";
            else if (gradient != "")
                str += "stroke=\"none\" ";
            if (gradient != "")
                str += "fill=\"url(#" + gradient + ")\" ";
            else if (_fill != null)
            {
                if (_fill[0] == '@' || _fill[0] == '#')
                    str += "fill=\"" + ConvBinding(_fill) + "\" ";
            }
            str += "/>";
            return str;
        }

        public override string GenXmlText()
        {
            // The runtime type name is used, so a Polyline writes a <Polyline> element with its
            // _wpoints.
            string str = "<" + this.GetType().Name;
            str += " Points=\"" + GetWPoints() + "\"";
            str += SimpleProperty();
            str += ">";
            str += "</" + this.GetType().Name + ">";
            return str;
        }

        public override void LoadXmlText(string xml)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);
            System.Xml.XmlNode root = doc.DocumentElement;
            // Read attribute
            string p = root.Attributes["Points"].Value.TrimEnd();
            DataToWPoints(p);
        }

        protected string GetPoints()
        {
            string str = "";
            for (int i = 0; i < _points.Count; i++)
            {
                // Each point is written as "x,y " in invariant culture, so (1.5,2),(3,4) gives
                // "1.5,2 3,4 ". This is the format DataToPoints reads back.
                str += _points[i].X.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "," + _points[i].Y.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + " ";
            }
            return str;
        }

        protected string GetWPoints()
        {
            string str = "";
            for (int i = 0; i < _wpoints.Count; i++)
            {
                str += _wpoints[i].X.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "," + _wpoints[i].Y.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + " ";
            }
            return str;
        }
        public override void GetBasePoint(out double x, out double y)
        {
            // The first vertex serves as the base point.
            x = _points[0].X; y = _points[0].Y;
        }

        /// <summary>
        /// Arrowheads are moved to match the resized points (first two for the start, last two for
        /// the end) before the base class finishes the resize.
        /// </summary>
        public override void EndResize(string handle)
        {
            if (this is Polyline)
            {
                if (this._atstart != null)
                {
                    this._atstart.Move(_points[0].X, _points[0].Y, _points[1].X, _points[1].Y);
                }
                if (this._atend != null)
                {
                    int cnt = _points.Count - 1;
                    _atend.Move(_points[cnt].X, _points[cnt].Y, _points[cnt - 1].X, _points[cnt - 1].Y);
                }
            }
            base.EndResize(handle);
        }

        public override void HandleMove(string handle, double x, double y)
        {
            // Dragging the centre only previews the move through the first TranslateTransform.
            // With _cx = 10 and a pointer at 25, the shift is 15. The points do not change until
            // HandleMoveEnd.
            if (handle == "center")
            {
                TransformGroup tg = this.RenderTransform as TransformGroup;
                TranslateTransform tt = (TranslateTransform)tg.Children[0];
                tt.X = x - _cx;
                tt.Y = y - _cy;
            }
            else
            {
                Resize(ref handle, x, y);
            }
        }

        public override void HandleMoveEnd(string handle)
        {
            if (handle == "center")
            {
                TransformGroup tg = this.RenderTransform as TransformGroup;
                TranslateTransform tt = (TranslateTransform)tg.Children[0];
                // The accumulated translation is committed through Move and then reset to zero, so
                // the offset is not applied twice.
                Move(tt.X, tt.Y);
                tt.X = 0; tt.Y = 0;
            }
        }

        protected override void GetDimension()
        {
            // Sentinel extremes; with no points they stay as set, leaving min greater than max.
            _minx = 1e30;
            _miny = 1e30;
            _maxx = -1e30;
            _maxy = -1e30;
            for (int i = 0; i < _points.Count; i++)
            {
                if (_points[i].X < _minx)
                    _minx = _points[i].X;
                if (_points[i].Y < _miny)
                    _miny = _points[i].Y;
                if (_points[i].X > _maxx)
                    _maxx = _points[i].X;
                if (_points[i].Y > _maxy)
                    _maxy = _points[i].Y;
            }
        }

        public override void AddHandles()
        {
            double x = 0; double y = 0;
            // For the points (0,0),(4,0),(4,4), this adds vertex handles "0","1","2" and edge
            // handles "i1" at (2,0) and "i2" at (4,2). A polygon also gets "i3" at (2,2), the
            // midpoint back to the first point. x and y are updated inside each vertex AddHandle
            // call, so they always hold the previous vertex.
            for (int i = 0; i < _points.Count; i++)
            {
                if (i > 0)
                {
                    // A point within 1e-5 of the previous one gets neither a midpoint handle nor
                    // its own vertex handle.
                    if (Math.Abs(_points[i].X - x) < 1e-5 && Math.Abs(_points[i].Y - y) < 1e-5)   // same point
                        continue;
                    AddHandle("i" + i.ToString(), (x + _points[i].X) / 2, (y + _points[i].Y) / 2, null, 2);
                }
                AddHandle(i.ToString(), x = _points[i].X, y = _points[i].Y, _anchored[i], 1);
            }
            if (!(this is Polyline))
            {
                AddHandle("i" + _points.Count.ToString(), (x + _points[0].X) / 2, (y + _points[0].Y) / 2, null, 2);
            }
            base.AddHandles();
        }
    }
}

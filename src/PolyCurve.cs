/*
 * Represents a shape made of chained quadratic Bezier segments, with _points holding a start point
 * followed by (control, end) pairs, so a well-formed list has 1 + 2k points. A curve is built
 * either by parsing an existing Path's geometry text or by copying a Polyline's points. Both
 * routes finish by creating anchor slots and a transparent back copy used for highlighting.
 * PointsToPath turns _points into geometry, GetData writes the same layout as M/Q text, and
 * GetXml, AddHandles and DeletePoint keep the control/end pairing intact during editing.
 */
using System.Collections.Generic; // List
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace IconCtrl
{
  public class PolyCurve : PolyElement
  {
    /// <summary>
    /// Invariant-culture geometry text last read from the source Path by ExtractAnchors.
    /// </summary>
    string _data;
    /// <summary>
    /// _path is the visible curve; _back is a copy drawn beneath it whose stroke is switched on to
    /// highlight.
    /// </summary>
    System.Windows.Shapes.Path _back, _path;

    // By inheriting classes: Cloud
    public PolyCurve() { }

    // By ReadXml.FromElement, ScanContainer, ReadXml.GetNamedProperty
    public PolyCurve(System.Windows.Shapes.Path path) : base(path)
    {
      // ExtractAnchors reads the geometry back through _element, and the anchor slots must be
      // created only after the point list is final.
      _path = path;
      ExtractAnchors();
      InitializeAnchored(_points.Count);
      AddBack();
    }

    // By Loader.ToPath
    public PolyCurve(System.Windows.Shapes.Polyline elem)
    {
      Initialize(elem);
    }

    // By Loader.ToPath: Call this from a constructor of itself or its son class
    protected void Initialize(System.Windows.Shapes.Polyline elem)
    {
      _path = new System.Windows.Shapes.Path();
      int N = elem.Points.Count;
      // Only an odd count fits the start-plus-pairs layout, so an even count drops the last point:
      // 6 polyline points give 5 curve points, a start and two segments.
      if ((N & 1) == 0) N--;
      _points = new List<Point>();
      for (int i = 0; i < N; i++)
      {
        Point p = new Point(); // Struct point is value type
        p.X = elem.Points[i].X;
        p.Y = elem.Points[i].Y;
        _points.Add(p);
      }
      // _back is still null here, so only _path receives geometry; AddBack copies it afterwards.
      PointsToPath(_path);
      _path.Stroke = elem.Stroke;
      _path.Fill = elem.Fill;
      _path.StrokeThickness = elem.StrokeThickness;
      _path.StrokeDashArray = elem.StrokeDashArray; 
      SetElement(_path);
      // _anchored is indexed in step with _points elsewhere, so it is set up with the final point
      // count.
      InitializeAnchored(_points.Count);
      AddBack();
    }

    /// <summary>
    /// The back path is inserted at child index 0 so it renders under the curve, and it reuses the
    /// same geometry with _thickness as its stroke width.
    /// </summary>
    protected override void AddBack()
    {
      System.Windows.Shapes.Path element = (System.Windows.Shapes.Path)_element;
      _back = new System.Windows.Shapes.Path();
      _back.Data = element.Data;
      _back.StrokeThickness = _thickness;
      _back.Stroke = Brushes.Transparent;
      Children.Insert(0, _back);
    }

    /// <summary>
    /// Highlighting only swaps the back path's stroke between gold and transparent, so the curve
    /// itself is untouched.
    /// </summary>
    public override void Highlight(bool bOn, Handle handle)
    {
      if (bOn) _back.Stroke = Brushes.Gold;
      else _back.Stroke = Brushes.Transparent;
    }


    /// <summary>
    /// _points[0] opens the figure and every later point feeds PolyQuadraticBezierTo, which
    /// consumes them two at a time as control and end. The figure is filled, and it is closed only
    /// for a Cloud.
    /// </summary>
    protected void PointsToPath(System.Windows.Shapes.Path path)
    {
      StreamGeometry sg = new StreamGeometry();
      sg.FillRule = FillRule.EvenOdd;
      using (StreamGeometryContext sgc = sg.Open()) 
      {
      // List of Pbezier, not including start point 
        List<Point> bpoints = new List<Point>();
        // Bezier control points, not including start point
        for (int i = 1; i < _points.Count; i++) bpoints.Add(_points[i]);
        sgc.BeginFigure(new Point(_points[0].X, _points[0].Y), true,
          (this is Cloud) ? true : false);
        sgc.PolyQuadraticBezierTo(bpoints, true, false);
      }
      // Frozen geometry is read-only, so every change to _points must rebuild it through this
      // method rather than edit it.
      sg.Freeze();
      path.Data = sg;
      // The back path exists only after AddBack, so during construction it is skipped.
      if (_back != null)
        _back.Data = sg;
    }

    // Called from contructor only
    private void ExtractAnchors()
    {
      System.Windows.Shapes.Path element = (System.Windows.Shapes.Path)_element;
      StreamGeometry stg = (StreamGeometry)element.Data;
      // Invariant formatting keeps '.' as the decimal mark so the later double.Parse calls read
      // the same text.
      _data = stg.ToString(CultureInfo.InvariantCulture.NumberFormat);
      DataToPoints(_data, false); // false at not world-system
    }


    private void DataToPoints(string data, bool world)
    {
      // Splitting on commas, spaces and the M and Q letters leaves number tokens mixed with empty
      // strings; NextToken skips the empties when reading each x, y pair.
      string[] token = data.Split(new char[] { ',', 'M', 'Q', ' ' });
      int M = token.Length / 2;
      _points = new List<Point>();
      int ith = 0;
      for (int i = 0; i < M; i++)
      {
        Point p = new Point(); // Struct: Value type
        p.X = double.Parse(NextToken(ref token, ref ith),
            CultureInfo.InvariantCulture.NumberFormat);
        p.Y = double.Parse(NextToken(ref token, ref ith),
            CultureInfo.InvariantCulture.NumberFormat);
        _points.Add(p);
      }
    }

    /// <summary>
    /// Advances ith past empty tokens, returns the next token and leaves ith on the token after it.
    /// </summary>
    private string NextToken(ref string[] token, ref int ith)
    {
      // Avoid a null string
      while (string.IsNullOrEmpty(token[ith])) ith++;
      return token[ith++];
    }

    // Called by CreateAllData(), ConvertToPath
    public override System.Xml.XmlNode GetXml(System.Xml.XmlDocument doc)
    {
      string stroke = GetStroke();
      string fill = GetFill("Path");
      XmlNode node = base.GetXml(doc);
      AddAttribute(node, "type", "Curve");
      AddElement(node, "Stroke", "None"); // Deactivate IElement
      int stid = MatchProperty(doc, "Stroke", stroke);
      AddAttribute(node, "stroke", stid.ToString());
      int fid = MatchProperty(doc, "Fill", fill);
      AddAttribute(node, "fill", fid.ToString());
      AddAttribute(node, "arrowactive", "Collapsed");
      AddAttribute(node, "angleactive", "Collapsed");
      AddAttribute(node, "valueactive", "Collapsed");
      AddAttribute(node, "xyactive", "Collapsed");
      AddAttribute(node, "listheight", "80"); // 80, a bit more than 58
      // _pointnodes is rebuilt in the same order as _points, so node index i always describes
      // _points[i].
      _pointnodes = new List<XmlNode>();
      for (int i = 0; i < _points.Count; i++)
      {
        XmlElement point = doc.CreateElement("point");
        AddAttribute(point, "name", "P" + i);
        AddAttribute(point, "x", _points[i].X.ToString());
        AddAttribute(point, "y", _points[i].Y.ToString());
        // Control points (odd indices) never get a delete button, and a curve of three or fewer
        // points, a single segment, offers no deletion at all.
        string vis = "Visible";
        // P1, P3, P5 etc not deletable, only P0, P2, P4~
        if ((i % 2) == 1 || _points.Count <= 3)
          vis = "Collapsed";
        AddAttribute(point, "delete", vis);
        node.AppendChild(point);
        _pointnodes.Add(point);
      }
      return node;
    }

    // Called only by Editor.cs at "saveas" command
    public override string GenXaml(bool bCurrent, bool ResolveAnchor,
      double offx = 0, double offy = 0, bool independent = false)
    {
      string xaml = "<Path ";
      xaml += SaveVisibility();
      // not preserving offset 'x' & 'y' ///////////////////////////////
      xaml += " Data=\"" + GetData() + "\"";
      xaml += SimpleProperty();
      xaml += ">";
      xaml += GradientFill("Path");
      xaml += "</Path>";
      return xaml;
    }

    // StartPoint and doubles ,s seperated by space
    private string GetData()
    {
      string data = "M " + _points[0].X.ToString(
        CultureInfo.InvariantCulture.NumberFormat) + "," +
        _points[0].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
      // Each segment uses two points after the start: 5 points give N = 2 and the text "M p0 Q p1
      // p2 Q p3 p4".
      int N = (_points.Count - 1) / 2;
      int i = 1;
      for (int ith = 0; ith < N; ith++)
      {
        data = data + " Q " +
          _points[i].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," +
          _points[i++].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
        data = data + " " +
          _points[i].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," +
          _points[i++].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
      }
      return data;
    }


    // Called from Move(), Resize(), Modify(). _points reflected to the path
    protected override void Refresh()
    {
      System.Windows.Shapes.Path element = (System.Windows.Shapes.Path)_element;
      PointsToPath(element);
    }

    /// <summary>
    /// The bounds come only from even-index points, the start and segment ends, so control points
    /// do not widen the box used for the centre and the resize handles.
    /// </summary>
    protected override void GetDimension()
    {
      _minx = 1e30;
      _miny = 1e30;
      _maxx = -1e30;
      _maxy = -1e30;
      for (int i = 0; i < _points.Count; i += 2)
      {
        if (_points[i].X < _minx) _minx = _points[i].X;
        if (_points[i].Y < _miny) _miny = _points[i].Y;
        if (_points[i].X > _maxx) _maxx = _points[i].X;
        if (_points[i].Y > _maxy) _maxy = _points[i].Y;
      }
    }

    // Called at moment of insertion
    public override void AddHandles()
    {
      // The last poit added, _anchored[_anchored.Count-1]==null
      double px = 0, py = 0, mx = 0, my = 0;
      for (int i = 0; i < _points.Count; i++)
      {
        if (i > 0)
        {
          // A point equal to the previous one within 1e-5 gets no handle and does not update px,
          // py.
          if (System.Math.Abs(_points[i].X - px) < 0.00001 &&
            System.Math.Abs(_points[i].Y - py) < 0.00001) continue;
          // At a control point, its midpoint with the previous end point is stored for the next
          // end point.
          if ((i % 2) == 1)
          {
            mx = (px + _points[i].X) / 2;
            my = (py + _points[i].Y) / 2;
          }
          else // For Insert new point between two points
          {
            // Averaging the two midpoints gives the curve's point at t = 0.5: for P0 (0,0),
            // control (4,4) and end (8,0), the midpoints (2,2) and (6,2) give the insert handle at
            // (4,2).
            double x = (mx + (px + _points[i].X) / 2) / 2;
            double y = (my + (py + _points[i].Y) / 2) / 2;
            AddHandle("i" + i, x, y, null, 2);
          }
        }
        int prop = 0;
        if ((i % 2) == 0 && _points.Count > 3) prop = 1;
        // The assignments inside the call make px, py the current point for the next iteration.
        AddHandle("" + i, px = _points[i].X, py = _points[i].Y,
          _anchored[i], prop);
      }
      // The base adds the scale, rotate and centre handles after these point handles.
      base.AddHandles();
    }


    public override void DeletePoint(XmlNode node0)
    {
      // Find point1
      int ith = 0;
      XmlNode node1;
      foreach (XmlNode pn in _pointnodes)
      {
        if (pn == node0)
        {
          // Deleting an end point also removes the control point that follows it, leaving a valid
          // pair layout. For the final node, the control before it is removed instead, and ith is
          // stepped back so RemovePoint starts at that control.
          node1 = pn.NextSibling; // NextSibling maay be null
          if (node1 == null)
          {
            node1 = pn.PreviousSibling;
            ith--;
          }
          _pointnodes.Remove(pn);
          pn.ParentNode.RemoveChild(pn);
          _pointnodes.Remove(node1);
          node1.ParentNode.RemoveChild(node1);
          break;
        }
        ith++;
      }
      // When points only three, delete button should be 'Collapsed'
      for (int i = 0; i < _pointnodes.Count; i++)
      {
        XmlNode pn = _pointnodes[i];
        pn.Attributes["name"].Value = "P" + i;
        if (_pointnodes.Count <= 3) pn.Attributes["delete"].Value = "Collapsed";
      }
      // ith is the index of the first of the two points, matching the two removals in RemovePoint.
      RemovePoint(ith);
    }


    // Element-level opearation: Remove _points[ith] and the point after it
    protected override void RemovePoint(int ith)
    {
      // Removing at the same index twice drops that point and the one that followed it, for
      // example P2 and P3 from P0..P4, leaving P0, P1, P4 as one segment.
      _points.RemoveAt(ith);
      _anchored.RemoveAt(ith);
      _points.RemoveAt(ith);
      _anchored.RemoveAt(ith);
      ClearHandles();
      Refresh();
      RefreshHandles();
    }

    // Applied only to the top element
    public override void WcToDvc(ViewCoeff coeff)
    {
      // Unlike the base, which updates existing points in place, this rebuilds _points from every
      // world point and redraws only the curve geometry.
      _points = new List<Point>();
      for (int i = 0; i < _wpoints.Count; i++)
      {
        double dx, dy;
        coeff.WcToDvc(_wpoints[i].X, _wpoints[i].Y, out dx, out dy);
        _points.Add(new Point(dx, dy));
      }
      PointsToPath(_path);
    }
  }
}

/*
 * Shared editing logic for shapes defined by a point list, with _points holding screen
 * coordinates, _wpoints world coordinates and _pointnodes the matching XML point nodes. Edits
 * change _points first and then push them out: through Refresh for curves, by direct writes into
 * the WPF Polyline or Polygon points otherwise, and through UpdateValues or RefreshPointNodes for
 * the XML. Scaling and rotating require StartResize to install a RenderTransform, which Scale and
 * Rotate adjust during the drag and EndResize bakes into the points before resetting it.
 * AddHandles computes the centre and the handle positions these drags use.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace IconCtrl
{
  public class PolyElement : Element
  {
    /// <summary>
    /// Screen positions that drive drawing and handles; world positions live in _wpoints at the
    /// same indices.
    /// </summary>
    internal List<Point> _points;
    internal List<Point> _wpoints;
    /// <summary>
    /// XML point nodes paired with _points by index; the update loops read _pointnodes[i] for each
    /// point.
    /// </summary>
    protected List<XmlNode> _pointnodes;
    // Only Polygon sets this true, for a polyline of a single point.
    protected bool _parametric;

    /// <summary>
    /// Bounding box filled by a subclass GetDimension; the base version leaves these fields
    /// unchanged.
    /// </summary>
    protected double _minx;
    protected double _miny;
    protected double _maxx;
    protected double _maxy;
    /// <summary>
    /// Centre of the bounding box, the pivot for scale and rotate and the position of the centre
    /// handle.
    /// </summary>
    protected double _cx, _cy;
    /// <summary>
    /// _px, _py is where the scale handle was placed and _qx, _qy where the rotate handle was
    /// placed; Scale measures drags against _px, _py.
    /// </summary>
    double _px, _py, _qx, _qy;
    private System.Windows.Shapes.Ellipse _centerPoint;
    private System.Windows.Shapes.Line _dragLine;
    /// <summary>
    /// Set while a rotate drag runs so ShowRotateHandle does nothing until EndResize clears it.
    /// </summary>
    private bool _dragStarted;
    public PolyElement() { }
    public PolyElement(UIElement element) : base(element) { }

    // Assign l, r, t, b with bounding reactangle 
    public override void GetField(ref double minx, ref double maxx,
      ref double miny, ref double maxy)
    {
      // Only widens the bounds it is given, so the caller must seed them, for example with extreme
      // values.
      for (int i = 0; i < _points.Count; i++)
      {
        if (_points[i].X < minx) minx = _points[i].X;
        if (_points[i].X > maxx) maxx = _points[i].X;
        if (_points[i].Y < miny) miny = _points[i].Y;
        if (_points[i].Y > maxy) maxy = _points[i].Y;
      }
    }


    public override void Move(double dx, double dy)
    {
      for (int i = 0; i < _points.Count; i++)
      {
        // Point is a struct, so the modified copy has to be written back into the list.
        Point p = _points[i];
        p.X += dx;
        p.Y += dy;
        _points[i] = p;
      }
      Refresh();
      base.Move(dx, dy);
      // For a polyline, the start and end decorations are moved using the first two and last two
      // points, giving each its position and direction.
      if (this is Polyline)
      {
        if (_atstart != null)
        {
          _atstart.Move(_points[0].X, _points[0].Y,
            _points[1].X, _points[1].Y);
        }
        if (_atend != null)
        {
          int N = _points.Count - 1;
          _atend.Move(_points[N].X, _points[N].Y,
            _points[N - 1].X, _points[N - 1].Y);
        }
      }
    }


    public override void Resize(ref string handle, double x, double y)
    {
      // Handle names are "scale", "rotate", "center", a point index such as "3", or an insert
      // handle such as "i4".
      RevConvCoord(ref x, ref y); // Convert coordinates to extended screen

      if (handle == "scale") { Scale(x, y); return; }
      if (handle == "rotate") { Rotate(x, y); return; }
      // Moving by the offset from the current centre puts the centre exactly at the pointer.
      if (handle == "center") { Move(x - _cx, y - _cy); return; }

      // Resize at a PolyPoit with handle number
      if (handle[0] == 'i') // Insert a new point
      {
        int i = int.Parse(handle.Substring(1));
        // The new deletable point goes in at index i. For a curve, a non-deletable control point
        // is then added at i + 1, halfway between the control at i - 1 and the old end point now
        // at i + 1, so both halves remain quadratic segments.
        InsertPoint(i, x, y, true);
        if (this is PolyCurve)
        {
          x = (_points[i - 1].X + _points[i + 1].X) / 2;
          y = (_points[i - 1].Y + _points[i + 1].Y) / 2;
          InsertPoint(i + 1, x, y, false);
          ClearHandles();
        }
        // Removing the 'i' lets the insert handle fall through to the ordinary point update below.
        handle = handle.Substring(1);
      }
      int ith = int.Parse(handle);
      Point p = _points[ith];
      p.X = x;
      p.Y = y;
      _points[ith] = p;
      if (this is PolyCurve)
      {
        // The last point of a Cloud is kept identical to the first, so dragging it moves both.
        if (this is Cloud && ith == (_points.Count - 1))
        {
          Point ph = _points[0];
          ph.X = x;
          ph.Y = y;
          _points[0] = ph;
        }
        Refresh();
      }
      else 
      {
        if (this is Polyline)
        {
          System.Windows.Shapes.Polyline pl = (System.Windows.Shapes.Polyline)_element;
          // Plain shapes draw from the WPF points collection, so the changed point is copied there
          // directly.
          pl.Points[ith] = _points[ith];
        }
        else // if ( _element is Polygon )
        {
          System.Windows.Shapes.Polygon pg = (System.Windows.Shapes.Polygon)_element;
          pg.Points[ith] = _points[ith];
        }
        base.EndResize(handle); // Update renderTransform
      }
      // A zero offset writes the current coordinates into the XML point nodes.
      UpdateValues(0, 0);
    }


    public override void StartResize(string handle)
    {
      if (handle == "rotate")
      {
        _dragStarted = true;
        // The rotation pivots on the bounding centre and is only a live preview; EndResize folds
        // the angle into the points.
        RotateTransform rtr = new RotateTransform();
        rtr.CenterX = _cx;
        rtr.CenterY = _cy;
        _element.RenderTransform = rtr;
      }
      else if (handle == "scale")
      {
        ScaleTransform sct = new ScaleTransform();
        sct.CenterX = _cx;
        sct.CenterY = _cy;
        _element.RenderTransform = sct;
      }
    }


    public override void EndResize(string handle)
    {
      if (handle == "scale" || handle == "rotate")
      {
        if (handle == "rotate")
        {
          _dragStarted = false; // Timing issue of this.Invalidate(true)
          ShowRotateHandle(false);
          // For rotation
          RotateTransform rtr = (RotateTransform)_element.RenderTransform;
          // The transform is reset to identity before the points are rotated, so the turn is not
          // applied twice. At 90 degrees, a point at (cx + 1, cy) moves to (cx, cy + 1).
          double rad = rtr.Angle * (Math.PI / 180);
          _element.RenderTransform = Transform.Identity;
          for (int i = 0; i < _points.Count; i++)
          {
            Point p = _points[i];
            double dx = p.X - _cx, dy = p.Y - _cy;
            p.X = dx * Math.Cos(rad) - dy * Math.Sin(rad) + _cx;
            p.Y = dx * Math.Sin(rad) + dy * Math.Cos(rad) + _cy;
            _points[i] = p;
          }
        }
        else // if ( handle == "scale" )
        {
          // For scaling
          ScaleTransform sct = (ScaleTransform)_element.RenderTransform;
          double sx = sct.ScaleX, sy = sct.ScaleY;
          _element.RenderTransform = Transform.Identity;
          for (int i = 0; i < _points.Count; i++)
          {
            Point p = _points[i];
            // Each point keeps its offset from the centre multiplied by the scale: with cx = 5 and
            // sx = 2, x = 7 becomes 9.
            p.X = (p.X - _cx) * sx + _cx;
            p.Y = (p.Y - _cy) * sy + _cy;
            _points[i] = p;
          }
        }
        if (this is PolyCurve)
        {
          Refresh();
        }
        else if (this is Polyline)
        {
          System.Windows.Shapes.Polyline pl = (System.Windows.Shapes.Polyline)_element;
          for (int i = 0; i < _points.Count; i++) pl.Points[i] = _points[i];
        }
        else // if ( _element is Polygon )
        {
          System.Windows.Shapes.Polygon pg = (System.Windows.Shapes.Polygon)_element;
          for (int i = 0; i < _points.Count; i++) pg.Points[i] = _points[i];
        }
      }
      UpdateValues(0, 0);
    }


    public void ShowRotateHandle(bool show)
    {
      // While a rotate drag is running, the markers are left as they are.
      if (_dragStarted) return;
      if (show)
      {
        if (_centerPoint == null)
        {
          _centerPoint = new System.Windows.Shapes.Ellipse();
          _centerPoint.Width = 4;
          _centerPoint.Height = 4;
          _centerPoint.Fill = Brushes.Red;
        }
        // The 4-by-4 dot is offset by half its size so its centre sits on the pivot.
        Canvas.SetLeft(_centerPoint, _cx - 2);
        Canvas.SetTop(_centerPoint, _cy - 2);
        if (_dragLine == null)
        {
          _dragLine = new System.Windows.Shapes.Line();
          _dragLine.Stroke = Brushes.Red;
          DoubleCollection dcol = new DoubleCollection();
          dcol.Add(6);
          dcol.Add(3);
          _dragLine.StrokeDashArray = dcol;
        }
        // A dashed line of 6-unit dashes and 3-unit gaps joins the pivot to the rotate handle.
        _dragLine.X1 = _cx;
        _dragLine.Y1 = _cy;
        _dragLine.X2 = _qx;
        _dragLine.Y2 = _qy;
        Children.Add(_centerPoint);
        Children.Add(_dragLine);
      }
      else
      {
        Children.Remove(_dragLine);
        Children.Remove(_centerPoint);
      }
    }


    private void InsertPoint(int ith, double x, double y, bool deletable)
    {
      Point p = new Point(x, y);
      _points.Insert(ith, p);
      // A new point has no anchor, which keeps _anchored the same length as _points.
      _anchored.Insert(ith, null);
      if (this is Polyline)
      {
        System.Windows.Shapes.Polyline pl = (System.Windows.Shapes.Polyline)_element;
        pl.Points.Insert(ith, p);
      }
      else if (this is Polygon)
      {
        System.Windows.Shapes.Polygon pg = (System.Windows.Shapes.Polygon)_element;
        pg.Points.Insert(ith, p);
      }
      if (_datanode != null)
      {
        // The node is appended at the end with placeholder values, and RefreshPointNodes then
        // rewrites each node's name and coordinates from _points by index.
        XmlElement pn = _datanode.OwnerDocument.CreateElement("point");
        AddAttribute(pn, "name", "Point");
        AddAttribute(pn, "x", "0");
        AddAttribute(pn, "y", "0");
        if (this is PolyCurve)
        {
          AddAttribute(pn, "delete", (deletable) ? "Visible" : "Collapsed");
        }
        else  // Line, Arrow, Dimension, Leader, Polygon
        {
          // If number of points is more than two, all ponit nodes visible
          if (_pointnodes.Count <= 2)
          {
            for (int i = 0; i < _pointnodes.Count; i++)
            {
              AddAttribute(_pointnodes[i], "delete", "Visible");
            }
          }
        }
        _datanode.AppendChild(pn);
        _pointnodes.Add(pn);
        RefreshPointNodes();
      }
    }


    // Scaling is prevent if cx,cy < px,py. It will cause undesirable overflow
    private void Scale(double x, double y)
    {
      // if cx,cy < px,py, scaling shoul be prevented.
      if (x <= _cx + 0.01 || y <= _cy + 0.01) return;          //prevent cx,cy=px,py
      // The factor is the ratio of the pointer's distance from the centre to the scale handle's
      // original distance: with _cx = 10 and _px = 20, a drag to x = 30 gives sx = 2.
      double sx = (x - _cx) / (_px - _cx);
      double sy = (y - _cy) / (_py - _cy);
      // This casts the transform installed by StartResize, so that call must come first.
      ScaleTransform sct = (ScaleTransform)_element.RenderTransform;
      sct.ScaleX = sx;
      sct.ScaleY = sy;
    }


    private void Rotate(double x, double y)
    {
      _dragLine.X2 = x;
      _dragLine.Y2 = y;
      double deg;
      // A pointer directly above or below the centre would divide by zero, so it maps to -90 or 90
      // degrees.
      if (x == _cx) deg = ((y < _cy) ? -90 : 90);
      else
      {
        deg = Math.Atan((y - _cy) / (x - _cx)) * (180 / Math.PI);
        // Atan covers only -90 to 90 degrees, so points left of the centre add 180: a pointer
        // straight left gives 180.
        if (x < _cx) deg = 180 + deg;
      }
      RotateTransform rtr = (RotateTransform)_element.RenderTransform;
      rtr.Angle = deg;
    }


    protected virtual void Refresh() { }
    protected virtual void GetDimension() { }

    // By offset (dx, dy), set all attributes x & y for each point node
    public override void UpdateValues(double dx, double dy)
    {
      // Parametric shapes and shapes without a data node keep no point coordinates in XML.
      if (_datanode == null || _parametric) return;
      for (int i = 0; i < _points.Count; i++)
      {
        XmlNode pn = _pointnodes[i];
        pn.Attributes["x"].Value = (_points[i].X + dx).ToString();
        pn.Attributes["y"].Value = (_points[i].Y + dy).ToString();
      }
    }


    // By editor
    public override string ChangeValue(string name, string value)
    {
      // The name has the form "PointX.3" or "PointY.3"; any first part other than PointX sets Y.
      string[] tokens = name.Split('.');
      double dimension = 0;
      // A value that fails to parse leaves dimension at 0.
      double.TryParse(value, out dimension);
      int ith = int.Parse(tokens[1]);
      Point p = _points[ith];
      if (tokens[0] == "PointX") p.X = dimension; else p.Y = dimension;
      _points[ith] = p;
      Refresh();
      RefreshHandles();
      return "";
    }


    // Match button might call this.
    public override void DeletePoint(XmlNode node0)
    {
      // A plain shape never drops below two points.
      if (_pointnodes.Count <= 2) return;
      int ith = 0;
      foreach (XmlNode pn in _pointnodes)
      {
        if (pn == node0)
        {
          _pointnodes.Remove(pn);
          pn.ParentNode.RemoveChild(pn);
          break;
        }
        ith++;
      }
      // Only nodes from the removed position onward change index, so only their names are
      // rewritten.
      for (int i = ith; i < _pointnodes.Count; i++)
      {
        XmlNode pn = _pointnodes[i];
        pn.Attributes["name"].Value = "P" + i;
      }
      // When points only two, delete button should be 'Collapsed'
      if (_pointnodes.Count <= 2)
      {
        for (int i = 0; i < _pointnodes.Count; i++)
        {
          // Nodes added by InsertPoint for plain shapes may lack a delete attribute, so it is
          // created when missing.
          if (_pointnodes[i].Attributes["delete"] == null)
            AddAttribute(_pointnodes[i], "delete", "Collapsed");
          else _pointnodes[i].Attributes["delete"].Value = "Collapsed";
        }
      }
      RemovePoint(ith);
    }


    // Element-level opearation
    // PologCurve should override this
    protected virtual void RemovePoint(int ith)
    {
      // _anchored is trimmed with _points so the two lists stay the same length.
      _points.RemoveAt(ith);
      _anchored.RemoveAt(ith);
      ClearHandles();
      Refresh();
      RefreshHandles();
    }


    // The full set of attributed eith x & y
    public void AddPoint(Point p)
    {
      // The new point has no anchor. _datanode must exist here, as it is used without a check.
      _points.Add(p);
      _anchored.Add(null);
      XmlElement pn = _datanode.OwnerDocument.CreateElement("point");
      AddAttribute(pn, "name", "Point");
      AddAttribute(pn, "x", "0");
      AddAttribute(pn, "y", "0");
      if (this is PolyCurve)
      {
        AddAttribute(pn, "delete", "Visible");
      }
      _datanode.AppendChild(pn);
      _pointnodes.Add(pn);
      RefreshPointNodes(); // Update attributes 'name', 'x', 'y'
    }


    public void DeletePoint(Point p)
    {
      // Removes the matching point and its anchor slot but always drops the last node;
      // RefreshPointNodes then rewrites names and coordinates from _points so the nodes match again.
      _anchored.RemoveAt(_points.IndexOf(p));
      // IndexOf and Remove both compare coordinates exactly, so they find the same first matching
      // point.
      _points.Remove(p);
      XmlNode node = _pointnodes[_pointnodes.Count - 1];
      _pointnodes.Remove(node);
      _datanode.RemoveChild(node);
      RefreshPointNodes(); // Update attributes 'name', 'x', 'y'
      ClearHandles();
    }


    // Delete from history
    public void DeletePoint(string id)
    {
      // The state is recorded in history before the point is removed.
      if (Control != null) Control.AddToHistory(HistoryCode.Move,
       HistorySubcode.Resize, this, null, false);
      int ith = int.Parse(id);
      // With XML nodes the node-based overload runs, which also renames nodes; otherwise the point
      // is removed directly.
      if (_pointnodes != null)
      {
        XmlNode point = _pointnodes[ith];
        DeletePoint(point);
      }
      else RemovePoint(ith);
    }


    public void RefreshPointNodes()
    {
      for (int i = 0; i < _points.Count; i++)
      {
        XmlNode pn = _pointnodes[i];
        // Nodes are renamed by position, so the names always run P0, P1, P2 in order.
        pn.Attributes["name"].Value = "P" + i;
        pn.Attributes["x"].Value = _points[i].X.ToString();
        pn.Attributes["y"].Value = _points[i].Y.ToString();
        if (this is PolyCurve)
        {
          string vis = "Visible";
          // for P0, P2, P4,~, button 'Visible'
          if (_points.Count <= 3 || (i % 2 == 1)) vis = "Collapsed";
          pn.Attributes["delete"].Value = vis;
        }
      }
    }


    public override bool GetCenterPoint(out double x, out double y)
    {
      x = 0;
      y = 0;
      // The centre is the mean of all points, including curve control points, not the bounding-box
      // centre; with no points it stays (0, 0).
      if (_points.Count > 0)
      {
        for (int i = 0; i < _points.Count; i++)
        {
          x += _points[i].X;
          y += _points[i].Y;
        }
        x = x / _points.Count;
        y = y / _points.Count;
      }
      return true;
    }


    // Called by Editor.cs (except FlipX)
    public override void Modify(string command, double cx, double cy)
    {
      for (int i = 0; i < _points.Count; i++)
      {
        double x = _points[i].X, y = _points[i].Y;
        switch (command)
        {
          case "RotLeft":
          case "RotRight":
            double dx = x - cx, dy = y - cy;
            // With pivot (0,0), point (1,0) goes to (0,-1) for RotLeft and to (0,1) for RotRight.
            if (command == "RotLeft") { x = cx + dy; y = cy - dx; }
            else { x = cx - dy; y = cy + dx; }
            break;
          // The point is mirrored across the vertical line x = cx; FlipY mirrors across y = cy.
          // Any other command leaves points unchanged but still refreshes.
          case "FlipX": x = cx - (x - cx); break;
          case "FlipY": y = cy - (y - cy); break;
        }
        Point pt = _points[i];
        pt.X = x; pt.Y = y;
        _points[i] = pt;
      }
      Refresh();
      RefreshHandles();
      UpdateValues(0, 0);
    }


    public override void AddHandles()
    {
      // GetDimension has to fill the bounds first, because the centre and every handle position
      // are computed from them.
      GetDimension();
      _cx = (_minx + _maxx) / 2;
      _cy = (_miny + _maxy) / 2;
      // A Cloud gets its centre computed but receives no scale, rotate or centre handles.
      if (this is Cloud) return; // Cloud cannot be resized
      // With x from 0 to 10, cx = 5, so the scale handle sits at x = 11 and the rotate handle at x
      // = 12.5.
      _px = _maxx + ((_maxx - _cx) * 0.2);
      _py = _maxy + ((_maxy - _cy) * 0.2);
      // The rotate handle is separtely drawn
      _qx = _maxx + ((_maxx - _cx) * 0.5);
      _qy = _cy;
      // If these handles do not exit, no operation is possible
      AddHandle("scale", _px, _py, null, 4);
      AddHandle("rotate", _qx, _qy, null, 8);
      AddHandle("center", _cx, _cy, null, 16);
    }

    // Extended screen
    public override void WcToDvc(ViewCoeff coeff)
    {
      // Only shapes that have world coordinates are converted, and each converted point overwrites
      // the screen point at the same index.
      if (_wpoints == null) return;
      int max = _wpoints.Count;
      for (int i = 0; i < max; i++)
      {
        double dx, dy;
        coeff.WcToDvc(_wpoints[i].X, _wpoints[i].Y, out dx, out dy);
        Point p = _points[i];
        p.X = dx; p.Y = dy;
        _points[i] = p;
      }
      Refresh();
      RefreshHandles();
    }

    // Used at recording steps only
    public override void DvcToWc(ViewCoeff coeff)
    {
      // This is the reverse of WcToDvc: screen points are written back into the existing world
      // points by index.
      if (_wpoints == null) return;
      int max = _wpoints.Count;
      for (int i = 0; i < max; i++)
      {
        double wx, wy;
        coeff.DvcToWc(_points[i].X, _points[i].Y, out wx, out wy);
        Point p = _wpoints[i];
        p.X = wx; p.Y = wy;
        _wpoints[i] = p;
      }
    }
  }
}

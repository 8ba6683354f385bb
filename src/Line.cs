/*
 * Wraps a WPF Shapes.Line as an editable icon element with two end points, optional arrowheads and
 * a transparent back line used for picking and highlighting. Device coordinates (_x1.._y2) drive
 * everything drawn on screen, while world coordinates (_wx1.._wy2) are kept apart and exchanged
 * with them only through SetCoordinate, LoadXmlText, WcToDvc and DvcToWc. Each edit (rotate, flip,
 * move, handle drag, value entry) changes the device coordinates first and then calls Refresh to
 * copy them into the shape and the back line. Arrowheads are then moved and the position node
 * values are rewritten, so these steps must follow any coordinate change. XML, XAML, SVG and text
 * forms are written from and read back into the same fields.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Xml;
using Shapes = System.Windows.Shapes;

namespace IconCtrl
{
  // ################ Line 線分 ################
  public class Line : Element
  {
    // Common
    internal double _x1;             // 始点座標
    internal double _y1;
    internal double _x2;             // 終点座標
    internal double _y2;

    // World Cordinate
    double _wx1;                     // 始点・終点座標（WC系）
    double _wy1;
    double _wx2;
    double _wy2;

    /// <summary>
    /// Inserted at child index 0 so it lies under the arrowheads; Refresh and Resize keep its end
    /// points equal to the visible line's.
    /// </summary>
    Shapes.Line _back;               // 背景　ハンドル用
    /// <summary>
    /// Set only by the constructor from the shape's Tag; GetXml recolours the matching arrowhead
    /// once and then clears the flag.
    /// </summary>
    bool _arrowAtStart = false;      // 始点にArrow schemeの矢印
    bool _arrowAtEnd = false;        // 終点にArrow schemeの矢印

    // Constructor
    public Line(UIElement elem, bool created = false) : base(elem)
    {
      // The element must be a Shapes.Line, otherwise the cast throws; its end points become the
      // initial device coordinates.
      var line = ((Shapes.Line)elem);
      _x1 = line.X1; _x2 = line.X2; _y1 = line.Y1; _y2 = line.Y2;
      // For a newly created line the stroke comes from the mapped "Color" brush; arrowheads made
      // below get the "Default" colour because colorset is false.
      if (created)
        line.Stroke=(Brush)MappedBrush("Color");
      if ((string)line.Tag == "BothArrows" || (string)line.Tag == "StartArrow") {
        _arrowAtStart = true;
        AddArrow("ArrowAtStart", true, false);
      }
      if ((string)line.Tag == "BothArrows" || (string)line.Tag == "EndArrow") {
        _arrowAtEnd = true;
        AddArrow("ArrowAtEnd", true, false);
      }

      // handles
      AddBack();
      // Three anchor slots, matching the handles "1", "2" and "Base" that AddHandles creates with
      // indices 0, 1 and 2.
      InitializeAnchored(3);
    }

    // Add back element for handle picking and setting initial values
    protected override void AddBack()
    {
      // The back line copies the current end points and the base thickness so the whole line
      // length can be hit-tested.
      _back = new Shapes.Line();
      _back.X1 = _x1; _back.Y1 = _y1; _back.X2 = _x2; _back.Y2 = _y2;
      _back.StrokeThickness = _thickness;
      _back.Stroke = Brushes.Transparent;   // 白だと線がない場合に当たり判定ができない
      Children.Insert(0,_back);
    }

    // Add Arrow as child
    // location : ArrowAtStart, ArrowAtEnd
    public override void AddArrow(string location, bool bAdd, bool colorset=true)
    {
      // true : 矢印新設　false : 表示だけオフにする
      if (location == "ArrowAtStart") {
        // An arrowhead is built only the first time; later calls just toggle visibility, so its
        // size and colour survive being hidden and shown again. An unknown location does nothing.
        if (bAdd) {
          if (_atstart == null) {
            // The end the arrowhead belongs to is passed first and the opposite end second; the
            // end arrowhead below swaps the pairs.
            _atstart = new ArrowHead(_x1, _y1, _x2, _y2,
              colorset ? GetStroke() : "Default", true);
            Children.Add(_atstart);
          }
          _atstart.Visibility = Visibility.Visible;
        }
        else {
          if (_atstart != null)
            _atstart.Visibility = Visibility.Hidden;
        }
      }
      else if (location == "ArrowAtEnd") {
        if (bAdd) {
          if (_atend == null) {
            _atend = new ArrowHead(_x2, _y2, _x1, _y1,
              colorset ? GetStroke() : "Default", false);
            Children.Add(_atend);
          }
          _atend.Visibility = Visibility.Visible;
        }
        else {
          if (_atend != null)
            _atend.Visibility = Visibility.Hidden;
        }
      }
    }

    // For Add Arrow from template xml
    // 読み込んだInfopackの側に矢印情報がない場合は生成したテンプレートがそのまま使用される
    public void AddArrow(Canvas cv, bool update)
    {
      // Any Tag other than "ArrowAtStart" is treated as the end arrowhead. With update true a new
      // ArrowHead is built from the canvas even when one already exists.
      string location = (string)cv.Tag;
      if (location == "ArrowAtStart") {
        if (_atstart == null || update) {
          _atstart = new ArrowHead(cv, true);
          Children.Add(_atstart);
        }
      }
      else {
        if (_atend == null || update) {
          _atend = new ArrowHead(cv, false);
          Children.Add(_atend);
        }
      }
    }


    // WC座標を設定
    public override void SetCoordinate(ref List<double> x, ref List<double> y)
    {
      // Only the first two entries of each list are read, so both lists need at least two items.
      _wx1 = x[0];_wy1 = y[0];_wx2 = x[1];_wy2 = y[1];
    }

    // Highlight for pointing
    public override void Highlight(bool bOn, Handle handle)
    {
      // Only the back line is recoloured; the handle argument is not used.
      if(bOn)
        _back.Stroke=Brushes.Gold;
      else
        _back.Stroke=Brushes.Transparent;
    }

    public override bool GetCenterPoint(out double x, out double y)
    {
      // Midpoint of the two ends, e.g. (0,0) and (10,4) give (5,2).
      x = (_x1 + _x2) / 2;
      y = (_y1 + _y2) / 2;
      return true;  // 座標から一意に距離を決められる場合はtrue
    }


    // ######################## Command : Roteat and Flip ########################
    public override void Modify(string command, double cx, double cy)
    {

      // Rotations turn each end 90 degrees about (cx,cy). With centre (0,0), RotLeft maps (10,0)
      // to (0,-10) and RotRight maps it to (0,10). The flips mirror across the centre, e.g. FlipX
      // with cx=5 turns x=8 into 2. An unknown command leaves the coordinates alone, but the
      // refresh below still runs.
      double oldx,oldy,oldxx,oldyy;
      switch(command) {
        case "RotLeft": // Rotate left
          oldx = _x1 - cx;oldy = _y1 - cy;
          oldxx = _x2 - cx;oldyy = _y2 - cy;
          _x1 = cx + oldy;_y1 = cy - oldx;
          _x2 = cx + oldyy;_y2 = cy - oldxx;
          break;
        case "RotRight": // Rotate right
          oldx = _x1 - cx;oldy = _y1 - cy;
          oldxx = _x2 - cx;oldyy = _y2 - cy;
          _x1 = cx - oldy;
          _y1 = cy + oldx;
          _x2 = cx - oldyy;
          _y2 = cy + oldxx;
          break;
        case "FlipX": // Flip left-right
          _x1 = cx - (_x1 - cx);
          _x2 = cx - (_x2 - cx);
          break;
        case "FlipY": // Flip upside-down
          _y1 = cy - (_y1 - cy);
          _y2 = cy - (_y2 - cy);
          break;
      }
      // The shape, the arrowheads, the handles and the position node are refreshed in turn so that
      // all of them show the new end points.
      Refresh();
      if (_atstart != null)
        _atstart.Move(_x1,_y1,_x2,_y2);
      if (_atend != null)
        _atend.Move(_x2,_y2,_x1,_y1);
      RefreshHandles();
      // Does nothing until GetXml has created the position node.
      UpdateValues(0,0);
    }

    // ######################## AddHandles ########################
    public override void AddHandles()
    {
      AddHandle("1", _x1, _y1, _anchored[0], 0);
      AddHandle("2", _x2, _y2, _anchored[1], 0);
      // Dragging "Base" translates the whole line (see Resize), while "1" and "2" move single
      // ends.
      AddHandle("Base", (_x1+_x2)/2, (_y1+_y2)/2 , _anchored[2], 0);
    }

    // ---- Serialize ----

    // Serialize : generate XML of Icon (return root element)
    public override System.Xml.XmlNode GetXml(System.Xml.XmlDocument doc)
    {
      // The first serialization after construction recolours Tag-created arrowheads, which were
      // built with "Default", to the line's stroke.
      string stroke = GetStroke();
      if (_arrowAtStart) {
        _arrowAtStart = false;
        _atstart.ChangeColor(stroke);
      }
      if (_arrowAtEnd) {
        _arrowAtEnd = false;
        _atend.ChangeColor(stroke);
      }
      var basenode = base.GetXml(doc);
      AddAttribute(basenode, "type", "Line");
      // The stroke is stored as the integer MatchProperty returns for it, not as the colour
      // string.
      int str = MatchProperty(doc, "Stroke", stroke);
      AddAttribute(basenode, "stroke", str.ToString());
      // Common Shape attr の Fill はなぜ必要→Setting file読み込みのため
      AddAttribute(basenode, "fill", "0");
      AddAttribute(basenode, "angleactive", "Collapsed");
      AddAttribute(basenode, "fillactive", "Collapsed");
      AddAttribute(basenode, "pointactive", "Collapsed");
      if (_atstart != null && _atstart.IsVisible) {
        AddAttribute(basenode, "atstart", "True");
        // Arrow size is written as GetSize minus one, and "-1" marks a missing or hidden
        // arrowhead.
        AddAttribute(basenode, "startarrowsize", (_atstart.GetSize()-1).ToString());
      }
      else {
        AddAttribute(basenode, "atstart", "False");  
        AddAttribute(basenode, "startarrowsize", "-1");
      }
      if (_atend != null && _atend.IsVisible) {
        AddAttribute(basenode, "atend", "True");
        AddAttribute(basenode, "endarrowsize", (_atend.GetSize()-1).ToString());
      }
      else {
        AddAttribute(basenode, "atend", "False");
        AddAttribute(basenode, "endarrowsize", "-1");
      }
      // global
      AddPositionNode();
      // UpdateValues later rewrites value1..value4 in place, so these four pairs must stay in X1,
      // Y1, X2, Y2 order.
      AddAttribute(_positionnode, "var1", "X1");
      AddAttribute(_positionnode, "value1", _x1.ToString());
      AddAttribute(_positionnode, "var2", "Y1");
      AddAttribute(_positionnode, "value2", _y1.ToString());
      AddAttribute(_positionnode, "var3", "X2");
      AddAttribute(_positionnode, "value3", _x2.ToString());
      AddAttribute(_positionnode, "var4", "Y2");
      AddAttribute(_positionnode, "value4", _y2.ToString());
      return basenode;
    }

    // Deserialize : top-level of root contain position etc and Arrow element optionally
    public override void Update(System.Xml.XmlNode root)
    {
     // When the line has arrowheads the root is a container whose "Line" child holds the
     // coordinates; otherwise the root itself does.
     XmlNode top = root;
     if (_atstart != null || _atend != null)
        top = root.SelectSingleNode("Line");
      _x1 = GetDouble(top,"X1");
      _y1 = GetDouble(top,"Y1");
      _x2 = GetDouble(top,"X2");
      _y2 = GetDouble(top,"Y2");
      // The shape is refreshed with the new coordinates before the base class reads the shared
      // properties from the same node.
      Refresh();
      base.Update(top);   // read but not use fill and stroke

      // Attach the optional node when this line has arrow
      if (_atstart != null) {
        // Arrowhead nodes are found by their Tag attribute; if none matches, SelectSingleNode
        // returns null and that is what is passed on.
        top = root.SelectSingleNode("Canvas[@Tag='ArrowAtStart']");
        _atstart.Update(top);
      } 
      if (_atend != null) {
        top = root.SelectSingleNode("Canvas[@Tag='ArrowAtEnd']");
        _atend.Update(top);
      }
    }

    // refresh
    void Refresh()
    {
      // The shape and the back line always take the device coordinates; only an Arrow instance
      // also reapplies stroke, thickness and dash pattern from its strings.
      var line = (Shapes.Line)_element;
      line.X1 = _x1; line.Y1 = _y1; line.X2 = _x2; line.Y2 = _y2;
      _back.X1 = _x1; _back.X2 = _x2; _back.Y1 = _y1; 
      _back.Y2 = _y2;

      // arrow pallet
      if (this is Arrow) {
        line.Stroke = new SolidColorBrush(ColorFromString(_stroke));
        // Invariant culture means "1.5" parses the same on any locale; a non-numeric string throws
        // FormatException.
        line.StrokeThickness = double.Parse(_strokethickness, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
        // Empty pieces from repeated spaces are skipped, so "4  2" becomes the dash array {4, 2}.
        string[] dashes = _strokedash.Split(new char[] { ' ' });
        var dashcollection = new DoubleCollection();
        foreach (string dash in dashes) {
          if (!string.IsNullOrEmpty(dash))
            dashcollection.Add(double.Parse(dash, System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
        }
        line.StrokeDashArray = dashcollection;
      }
    }

    // Values
    // public : Value1:X1 Value2:Y1 Value3:X2 Value4:Y2
    public override void UpdateValues(double dx, double dy)
    {
      if (_positionnode == null)
        return;
      // The offsets are added only to the shown values and never to the fields; the attributes
      // must already exist on the node.
      _positionnode.Attributes["value1"].Value = (_x1 + dx).ToString();
      _positionnode.Attributes["value2"].Value = (_y1 + dy).ToString();
      _positionnode.Attributes["value3"].Value = (_x2 + dx).ToString();
      _positionnode.Attributes["value4"].Value = (_y2 + dy).ToString();
    }

    // Change value from EditBox
    public override string ChangeValue(string name, string value)
    {
      string ret="";
      double dnum=0;
      // TryParse leaves dnum at 0 on failure, so unparseable input sets the chosen coordinate to
      // 0. An unknown name changes nothing but still refreshes.
      double.TryParse(value, out dnum);
      if(name == "Value1")  // X1
        _x1=dnum;
      else if(name == "Value2")  // Y1
        _y1=dnum;
      else if(name == "Value3")  // X2
        _x2=dnum;
      else if(name == "Value4")  // Y2
        _y2=dnum;
      Refresh();
      RefreshHandles();
      return ret;
    }

    // Generate xaml text with current status - if bCurrent
    // ResolveAnchor - true : generate fixed value false : retain {Binding xxx} tag
    public override string GenXaml(bool bCurrent,bool ResolveAnchor, double offx=0, double offy=0, bool independent=false)
    {
      // Arrowheads appear in the XAML only when they exist and are visible.
      bool bAtStart = _atstart!=null && _atstart.IsVisible;
      bool bAtEnd = _atend!=null && _atend.IsVisible;
      string text = "";
      if (bCurrent) {  // for editor
        // For the editor, a Canvas wraps the line and its arrowheads so the text has a single root
        // element.
        if (bAtStart || bAtEnd)
          text += "<Canvas>";
      }
      text += "<Line";
      text += " X1=\"" + _x1.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"";
      text += " Y1=\"" + _y1.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"";
      text += " X2=\"" + _x2.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"";
      text += " Y2=\"" + _y2.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"";
      text += SimpleProperty();
      // The Tag written here is the one the constructor reads back to decide which arrowheads to
      // build.
      if (bAtStart && bAtEnd == true)
        text += " Tag=\"BothArrows\"";
      else if (bAtStart == true)
        text += " Tag=\"StartArrow\"";
      else if (bAtEnd == true)
        text += " Tag=\"EndArrow\"";
      text += ">";
      text += "</Line>";
      if (bAtStart)
        text += _atstart.GenXaml(bCurrent, _stroke);
      if (bAtEnd)
        text += _atend.GenXaml(bCurrent, _stroke);
      if (bCurrent) {  // for editor
        if (bAtStart || bAtEnd)
          text += "</Canvas>";
      }
      return text;
    }

    // Generate svg text with current status
    public override string GenSvg()
    {
      // Only the line itself is written; a stroke of null, "----" or "None" leaves out the style
      // attribute.
      string text="";
      text += "<line ";
      text += "x1=\"" + _x1.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" ";
      text += "y1=\"" + _y1.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" ";
      text += "x2=\"" + _x2.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" ";
      text += "y2=\"" + _y2.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\" ";
      if (_stroke != null && _stroke != "----" && _stroke != "None")
        text += "style=\"stroke:" + ConvBinding(_stroke) + ";\" ";
      text += "/>";
      return text;
    }

    // ---- Methods for TextCode ----
    // returns xml of object
    public override string GenXmlText()
    {
      // Written from world coordinates. Arrow elements follow the Line as siblings, so with
      // arrowheads the text has several top-level elements.
      string xml = "<Line";
      xml += " X1=\"" + _wx1.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"";
      xml += " Y1=\"" + _wy1.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"";
      xml += " X2=\"" + _wx2.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"";
      xml += " Y2=\"" + _wy2.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"";
      xml += SimpleProperty();
      xml += "/>";
      if (_atstart != null && _atstart.IsVisible)
        xml += _atstart.GenXmlText();
      if (_atend != null && _atend.IsVisible)
        xml += _atend.GenXmlText();
      return xml;
    }

    // load object from text
    public override void LoadXmlText(string xml)
    {
      // load xml and set rootnode
      XmlDocument doc = new XmlDocument();
      // Text with Arrow elements has several top-level elements, so it is wrapped in one Canvas
      // before parsing, and the Line child is then used as the root.
      if(xml.Contains("<Arrow")) // !arrow is treated as IconCtrl.Line
        xml = "<Canvas>" + xml + "</Canvas>"; // to avoid no element error
      doc.LoadXml(xml);
      XmlNode root = doc.DocumentElement;
      if (root.Name == "Canvas")
        root = root.SelectSingleNode("Line");
      _wx1 = GetDouble(root,"X1");
      _wy1 = GetDouble(root,"Y1");
      _wx2 = GetDouble(root,"X2");
      _wy2 = GetDouble(root,"Y2");
      // A missing Stroke or StrokeThickness keeps the current value, while a missing
      // StrokeDashArray clears the dash pattern.
      string nstroke = GetString(root,"Stroke");
      string nsthick = GetString(root,"StrokeThickness");
      string nsdash = GetString(root,"StrokeDashArray");
      if (nstroke != null)
        _stroke = nstroke;
      if (nsthick != null)
        _strokethickness = nsthick;
      if (nsdash == null)
        _strokedash = "";
      else
        _strokedash = nsdash;
      // The information of arrows must be identical to the pallete when executing readtext
      if (_atstart != null)
        _atstart.Visibility = Visibility.Hidden;
      // All arrowheads are hidden first, so only those listed in the text end up visible.
      if (_atend != null)
        _atend.Visibility = Visibility.Hidden;  
      // reflect showing status of arrows
      XmlNodeList arlist = doc.DocumentElement.SelectNodes("Arrow");
      // Each Arrow node with at="Start" or at="End" creates the arrowhead if needed, shows it and
      // applies its scale and the loaded stroke colour; other values are ignored.
      foreach(XmlNode arnode in arlist) {
        string at = GetString(arnode,"at");
        if (at == "Start") {
          if (_atstart == null)
            AddArrow("ArrowAtStart",true);
          _atstart.Visibility = Visibility.Visible;
          _atstart.ChangeSize(GetString(arnode, "scale"));
          _atstart.ChangeColor(nstroke);
        }
        else if (at == "End") {
          if (_atend == null)
            AddArrow("ArrowAtEnd", true);
          _atend.Visibility = Visibility.Visible;
          _atend.ChangeSize(GetString(arnode,"scale"));
          _atend.ChangeColor(nstroke);
        }
      }
    }

    // ---- WC change management 20191119----

    // base point of coordinate
    public override void GetBasePoint(out double x, out double y)
    {
      // The start point serves as the base point.
      x = _x1;y = _y1;
    }

    // get field size for including in position of icon文
    public override void GetField(ref double minx,ref double maxx,ref double miny,ref double maxy)
    {
      // Widens the bounds the caller passes in, so the caller sets their starting values.
      if (_x1 < minx) minx = _x1;
      if (_x1 > maxx) maxx = _x1;
      if (_x2 < minx) minx = _x2;
      if (_x2 > maxx) maxx = _x2;
      if (_y1 < miny) miny = _y1;
      if (_y1 > maxy) maxy = _y1;
      if (_y2 < miny) miny = _y2;
      if (_y2 > maxy) maxy = _y2;
    }

    // Move handling for DvcMove host operation
    public override void Move(double dx, double dy)
    {
      // Both ends shift by the same amount, so the length and direction of the line stay the same.
      _x1 += dx;
      _y1 += dy;
      _x2 += dx;
      _y2 += dy;
      Refresh();
      base.Move(dx,dy);
      if (_atstart != null)
        _atstart.Move(_x1,_y1,_x2,_y2);
      if (_atend != null)
        _atend.Move(_x2,_y2,_x1,_y1);
    }

    // Resize line width
    public override void Resize(ref string handle, double x, double y)
    {
      // Calculate reverse conversion of zoom and flip
      RevConvCoord(ref x, ref y);

      // Arrowheads are not moved while dragging; EndResize moves them once the drag ends.
      var line = (Shapes.Line)_element;
      if (handle == "1") {
        _x1 = x; _y1 = y;
        line.X1 = x; line.Y1 = y;
      }
      else if (handle == "2") {
        _x2 = x; _y2 = y;
        line.X2 = x; line.Y2 = y;
      }
      else if (handle == "Base") { // 線分　ここがメインコントロールになる
        // The midpoint goes to the pointer: with (0,0)-(10,0) and pointer (8,3), dx=3 and dy=3
        // give (3,3)-(13,3).
        double dx = x - (_x1 + _x2) / 2;
        double dy = y - (_y1 + _y2) / 2;
        _x1 += dx; _x2 += dx;
        _y1 += dy; _y2 += dy;
        line.X1=_x1; line.Y1=_y1; line.X2=_x2; line.Y2=_y2;

      }
      // Runs for every handle name, so the back line stays aligned even when the handle name
      // matches none of the cases above.
      _back.X1 = line.X1; _back.X2 = line.X2;
      _back.Y1 = line.Y1; _back.Y2 = line.Y2;
      UpdateValues(0, 0);
    }
    public override void EndResize(string handle)
    {
      // copy into working variable
      var line = (Shapes.Line)_element;
      // The shape's end points are copied back as the final coordinates before the arrowheads are
      // repositioned to them.
      _x1 = line.X1; _y1 = line.Y1; _x2 = line.X2; _y2 = line.Y2;
      if (_atstart != null)
        _atstart.Move(_x1, _y1, _x2, _y2);
      if (_atend != null)
        _atend.Move(_x2, _y2, _x1, _y1);

      base.EndResize(handle);
      UpdateValues(0, 0);
    }
    public override void HandleMove(string handle, double x, double y)
    {
      // Handle dragging uses the same path as Resize, including the reverse zoom and flip
      // conversion.
      Resize(ref handle, x, y);
    }

    // coordinate conversion WC<->DVC
    public override void WcToDvc(ViewCoeff coeff)
    {
      // Device coordinates are recomputed from the stored world coordinates, so edits not yet
      // written back by DvcToWc are replaced.
      coeff.WcToDvc(_wx1, _wy1, out _x1, out _y1);
      coeff.WcToDvc(_wx2, _wy2, out _x2, out _y2);
      Refresh();
      if (this._atstart != null)
        this._atstart.Move(_x1, _y1, _x2, _y2);
      if (this._atend != null)
        this._atend.Move(_x2, _y2, _x1, _y1);
      RefreshHandles();
    }
    public override void DvcToWc(ViewCoeff coeff)
    {
      // Stores the current device end points as world coordinates, which GenXmlText and a later
      // WcToDvc use.
      coeff.DvcToWc(_x1, _y1, out _wx1, out _wy1);
      coeff.DvcToWc(_x2, _y2, out _wx2, out _wy2);
    }

  } // class Line
}

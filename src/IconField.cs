/*
 * Loads an icon's Range and Field rectangles from an XML node and writes them back; the y prefix
 * is resolved through the namespace manager. Y values are negated on load, so the stored bounds
 * grow downward, and negated again on output. The icon's XAML is kept with every "<!-- Gradient
 * ... -->" comment replaced by a light gray brush. CalcFields rebuilds the rectangles from that
 * XAML by scanning horizontal lines across its geometry and grouping them into strips, and it also
 * updates the range. Load must run first, since CalcFields and SaveFields read the range node and
 * the XAML it sets.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using System.Windows.Markup;
using System.Globalization;

namespace IconCtrl
{
    public class IconField
	{
		bool _kbase;
		string _xaml;
		XmlNode _rootnode;
		XmlNamespaceManager _nsmgr;

		XmlNode _rangenode;

		System.Windows.Shapes.Path _path;
		Pen _pen;

		List<Rect> _rects;

		/// <summary>
		/// These bounds use downward y: the XML MinY and MaxY are negated and swap roles, as Load
		/// shows.
		/// </summary>
		double _minx;
		double _maxx;
		double _miny;
		double _maxy; // downward

		public IconField(bool kbase, XmlNode rootnode, XmlNamespaceManager nsmgr)
		{
			_kbase = kbase;
			_rootnode = rootnode;
			_nsmgr = nsmgr;

			_rects = new List<Rect>();
		}

        public List<Rect> Rects
        {
            get { return _rects; }
        }

        public string Xaml
        {
            get { return _xaml; }
        }

		public void Load()
		{
			_rangenode = _rootnode.SelectSingleNode("y:Range", _nsmgr);
			_minx = this.GetDouble(_rangenode, "MinX");
			// Example: an XML MinY of -5 and MaxY of 3 give _maxy = 5 and _miny = -3.
			_maxy = -this.GetDouble(_rangenode, "MinY");
			_maxx = this.GetDouble(_rangenode, "MaxX");
			_miny = -this.GetDouble(_rangenode, "MaxY");

            // fields
			XmlNodeList nl = _rootnode.SelectNodes("y:Field", _nsmgr);
			if (nl.Count > 0)
			{
				foreach (XmlNode n in nl)
				{
					double x0 = GetDouble(n, "MinX");
					double y0 = -GetDouble(n, "MinY");
					double x1 = GetDouble(n, "MaxX");
					double y1 = -GetDouble(n, "MaxY");
					// Example: MinY=1 and MaxY=4 give y0=-1 and y1=-4, so the rect has top -4 and
					// height 3.
					Rect r = new Rect(x0, y1, x1 - x0, y0 - y1);
					_rects.Add(r);
				}
			}

            // code
			XmlNode node = _rootnode.SelectSingleNode("y:Xaml", _nsmgr);
			if (node != null)
			{
				_xaml = node.InnerText;
				// Example: "<A><!-- Gradient x --></A>" becomes "<A><SolidColorBrush
				// Color="LightGray"/></A>". The loop repeats until no gradient comment is left.
				while (_xaml.IndexOf("<!-- Gradient") >= 0)
				{
					int p0 = _xaml.IndexOf("<!-- Gradient");
					int p1 = _xaml.Substring(p0).IndexOf("-->") + p0;
					string rep = "<SolidColorBrush Color=\"LightGray\"/>";
					_xaml = _xaml.Substring(0, p0) + rep + _xaml.Substring(p1 + 3);
				}
			}
		}

        /// <summary>
        /// Builds namespace-free Range and Field elements, one per CRLF-ended line, with Range
        /// first. Y is negated back, so a rect with top -4 and bottom -1 gives MinY="1" MaxY="4".
        /// </summary>
        public string FieldNodes()
        {
            string s = "";

            s += "<Range MinX=\"" + _minx.ToString(CultureInfo.InvariantCulture.NumberFormat) +
                "\" MinY=\"" + (-_maxy).ToString(CultureInfo.InvariantCulture.NumberFormat) +
                "\" MaxX=\"" + _maxx.ToString(CultureInfo.InvariantCulture.NumberFormat) +
                "\" MaxY=\"" + (-_miny).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>\r\n";

            foreach (Rect r in _rects)
            {
                s += "<Field MinX=\"" + r.Left.ToString(CultureInfo.InvariantCulture.NumberFormat) +
                    "\" MinY=\"" + (-r.Bottom).ToString(CultureInfo.InvariantCulture.NumberFormat) +
                    "\" MaxX=\"" + r.Right.ToString(CultureInfo.InvariantCulture.NumberFormat) +
                    "\" MaxY=\"" + (-r.Top).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>\r\n";
            }

            return s;
        }

		/// <summary>
		/// Replaces every Field child with the current rects and updates the Range attributes in
		/// place, so the range node must already hold all four attributes. New elements are created
		/// in namespace ns.
		/// </summary>
		public void SaveFields(XmlDocument doc, string ns)
		{
            // remove all fields
			XmlNodeList nl = _rootnode.SelectNodes("y:Field", _nsmgr);
			foreach (XmlNode n in nl)
			{
				_rootnode.RemoveChild(n);
			}

			_rangenode.Attributes["MinX"].Value = _minx.ToString(CultureInfo.InvariantCulture.NumberFormat);
			_rangenode.Attributes["MinY"].Value = (-_maxy).ToString(CultureInfo.InvariantCulture.NumberFormat);
			_rangenode.Attributes["MaxX"].Value = _maxx.ToString(CultureInfo.InvariantCulture.NumberFormat);
			_rangenode.Attributes["MaxY"].Value = (-_miny).ToString(CultureInfo.InvariantCulture.NumberFormat);

			XmlNode node = _rangenode;
			foreach (Rect r in _rects)
			{
				XmlElement fnode = doc.CreateElement("Field", ns);
				XmlAttribute attrib;

				attrib = doc.CreateAttribute("MinX");
				attrib.Value = r.Left.ToString(CultureInfo.InvariantCulture.NumberFormat);
				fnode.Attributes.Append(attrib);
				attrib = doc.CreateAttribute("MinY");
				attrib.Value = (-r.Bottom).ToString(CultureInfo.InvariantCulture.NumberFormat);
				fnode.Attributes.Append(attrib);
				attrib = doc.CreateAttribute("MaxX");
				attrib.Value = r.Right.ToString(CultureInfo.InvariantCulture.NumberFormat);
				fnode.Attributes.Append(attrib);
				attrib = doc.CreateAttribute("MaxY");
				attrib.Value = (-r.Top).ToString(CultureInfo.InvariantCulture.NumberFormat);
				fnode.Attributes.Append(attrib);

				// Each new Field goes after the one before it, so the document order matches the
				// order of _rects, just after Range.
				_rootnode.InsertAfter(fnode, node);
				node = fnode;
			}
		}

		private double GetDouble(XmlNode node, string attrib)
		{
			// A missing attribute reads as 0; a value that does not parse throws.
			if (node.Attributes[attrib] == null) return 0;
			return double.Parse(node.Attributes[attrib].Value, CultureInfo.InvariantCulture.NumberFormat);
		}

		/// <summary>
		/// Scans horizontal lines from 20 units above the range to 20 below it. On each line it
		/// takes the x extent where the line meets the icon outline, and groups consecutive lines
		/// with similar extents into rectangles. The range is replaced by the bounds of all lines
		/// that hit.
		/// </summary>
		public void CalcFields()
		{
			_rects.Clear();

			// The thin pen widens both the outline and each scanline, so their intersection is a
			// small area whose bounds can be measured.
			_pen = new Pen(Brushes.Black, 0.01);

			double y0, y1; // upper,lower
			// With _kbase the Range Y values are negated as in Load; otherwise they are used as
			// stored.
			if (_kbase)
			{
				y1 = -GetDouble(_rangenode, "MinY");
				y0 = -GetDouble(_rangenode, "MaxY");
			}
			else
			{
				y0 = GetDouble(_rangenode, "MinY");
				y1 = GetDouble(_rangenode, "MaxY");
			}

			GenPathGeometry(_xaml);

			double bminx = 1e+20;
			double bminy = 1e+20;
			double bmaxx = -1e+20;
			double bmaxy = -1e+20;

			double x0 = 0;
			double x1 = 0;
			double y00 = 0;
			int n0 = 0;
			int ni = 0;

			double z0 = 0, z1 = 0, zn = 0;
			double res = 1;
			// Example: a span from 0 to 16 is under 20, so the step is 0.5 and the scan covers -20
			// to 36, 113 lines.
			if (y1 - y0 < 20) res = 0.5;

			int maxstep = 6;
			double ys = y0 - 20;
			while (ys <= y1 + 20)
			{
				// The sentinels reset the extent on each line, so GetIntersection's min and max
				// start fresh.
				z0 = 1000;
				z1 = -1000;
				if (GetIntersection(-1000, ys, 1000, ys, ref z0, ref z1, false))
				{
					if (z0 < bminx) bminx = z0;
					if (z1 > bmaxx) bmaxx = z1;
					if (ys < bminy) bminy = ys;
					if (ys > bmaxy) bmaxy = ys;

					// The first line that hits opens the first strip with its extent.
					if (ni == 0)
					{
						x0 = z0;
						x1 = z1;
						y00 = ys;
						n0 = ni;
					}
					else if (x0 != z0 || x1 != z1)
					{
						// A strip closes when the width changes by more than 10 steps or it has
						// spanned maxstep lines. Example: with res 1, widths 4 and 20 differ by 16
						// > 10.
						if (Math.Abs((x1 - x0) - (z1 - z0)) > res * 10 || ni - n0 >= maxstep)
						{
							Rect rr;
							// When the shape widens, the closed strip takes the new extent, except
							// past maxstep, where it keeps the old extent and stops one step
							// earlier.
							if (z1 - z0 > x1 - x0)
							{
								if (ni - n0 > maxstep)
								{
									ys -= res;
									rr = new Rect(x0, y00, x1 - x0, ys - y00);
								}
								else
									rr = new Rect(z0, y00, z1 - z0, ys - y00);
							}
							else
								rr = new Rect(x0, y00, x1 - x0, ys - y00);
							_rects.Add(rr);
							x0 = z0;
							x1 = z1;
							y00 = ys;
							n0 = ni;
						}
					}
					// zn records the last line that hit and becomes the bottom of the final strip.
					zn = ys;
					ni++;
				}
				ys += res;
			}
			// If no line hit, the previous range is kept.
			if (ni > 0)
			{
				_minx = bminx;
				_maxx = bmaxx;
				_miny = bminy;
				_maxy = bmaxy;
			}

			// If the last line missed, z0 and z1 still hold 1000 and -1000, the width is negative,
			// and the kept extent x0..x1 is used. The strip is stretched down to y1 if it ends
			// above it.
			if (Math.Abs(zn - y00) > 0.01) // remaining strip not yet added
			{
				if (zn < y1) zn = y1;
				Rect rr;
				if (z1 - z0 > x1 - x0)
				{
					rr = new Rect(z0, y00, z1 - z0, zn - y00);
				}
				else
				{
					rr = new Rect(x0, y00, x1 - x0, zn - y00);
				}
				_rects.Add(rr);
			}

		}

		/// <summary>
		/// Intersects the widened outline with the widened segment. Each resulting figure widens
		/// minx/maxx by its horizontal extent, or by its vertical extent when ypos is set. With no
		/// figures it returns false and leaves the refs unchanged. It needs _path and _pen from
		/// CalcFields.
		/// </summary>
		private bool GetIntersection(double x1, double y1, double x2, double y2, ref double minx, ref double maxx, bool ypos)
		{
			LineGeometry lg = new LineGeometry();
			lg.StartPoint = new Point(x1, y1);
			lg.EndPoint = new Point(x2, y2);
			PathGeometry pg0 = _path.Data.GetWidenedPathGeometry(_pen);
			PathGeometry pg1 = lg.GetWidenedPathGeometry(_pen);
			CombinedGeometry cg = new CombinedGeometry(GeometryCombineMode.Intersect, pg0, pg1);
			PathGeometry pg = cg.GetFlattenedPathGeometry();
			if (pg.Figures.Count == 0)
			{
				return false;
			}
			for (int i = 0; i < pg.Figures.Count; i++)
			{
				Rect r = new PathGeometry(new PathFigure[] { pg.Figures[i] }).Bounds;
				if (ypos)
				{
					if (r.Top < minx) minx = r.Top;
					if (r.Bottom > maxx) maxx = r.Bottom;
				}
				else
				{
					if (r.Left < minx) minx = r.Left;
					if (r.Right > maxx) maxx = r.Right;
				}
			}
			return true;
		}

		private void GenPathGeometry(string xamlcode)
		{
			XmlDocument doc = new XmlDocument();
			// The wrapper element lets several top-level shapes parse as one document; element
			// names not listed below add nothing.
			doc.LoadXml("<root>" + xamlcode + "</root>");

			GeometryGroup gg = new GeometryGroup();

			foreach (XmlNode root in doc.DocumentElement.ChildNodes)
			{
				switch (root.Name)
				{
					case "Polygon": this.AddPolygon(gg, root); break;
					// Polygon and Polyline are both added as an open chain of segments between
					// consecutive points.
					case "Polyline": this.AddPolygon(gg, root); break;
					case "Rectangle": this.AddRectangle(gg, root); break;
					case "Line": this.AddLine(gg, root); break;
					case "Ellipse": this.AddEllipse(gg, root); break;
					case "Path": this.AddPath(gg, root); break;
				}
			}
			// Only Data is read later, by GetIntersection.
			_path = new System.Windows.Shapes.Path();
			_path.Stroke = Brushes.Black;
			_path.StrokeThickness = 0.2;
			_path.Fill = Brushes.Gray;
			_path.Data = gg;
		}

		private void AddLine(GeometryGroup gg, XmlNode root)
		{
			LineGeometry lg = new LineGeometry();

			// Every one of these attributes must be present; a missing one throws.
			double x1 = double.Parse(root.Attributes["X1"].Value, CultureInfo.InvariantCulture.NumberFormat);
			double y1 = double.Parse(root.Attributes["Y1"].Value, CultureInfo.InvariantCulture.NumberFormat);
			double x2 = double.Parse(root.Attributes["X2"].Value, CultureInfo.InvariantCulture.NumberFormat);
			double y2 = double.Parse(root.Attributes["Y2"].Value, CultureInfo.InvariantCulture.NumberFormat);

			lg.StartPoint = new Point(x1, y1);
			lg.EndPoint = new Point(x2, y2);

			gg.Children.Add(lg);
		}

		private void AddRectangle(GeometryGroup gg, XmlNode root)
		{
			RectangleGeometry rg = new RectangleGeometry();

			double x = double.Parse(root.Attributes["Canvas.Left"].Value, CultureInfo.InvariantCulture.NumberFormat);
			double y = double.Parse(root.Attributes["Canvas.Top"].Value, CultureInfo.InvariantCulture.NumberFormat);
			double w = double.Parse(root.Attributes["Width"].Value, CultureInfo.InvariantCulture.NumberFormat);
			double h = double.Parse(root.Attributes["Height"].Value, CultureInfo.InvariantCulture.NumberFormat);

			rg.Rect = new Rect(x, y, w, h);

			gg.Children.Add(rg);
		}

		private void AddEllipse(GeometryGroup gg, XmlNode root)
		{
			EllipseGeometry eg = new EllipseGeometry();

			double x = double.Parse(root.Attributes["Canvas.Left"].Value, CultureInfo.InvariantCulture.NumberFormat);
			double y = double.Parse(root.Attributes["Canvas.Top"].Value, CultureInfo.InvariantCulture.NumberFormat);
			// Widths are halved to radii. Example: Left 2 and Width 10 give center x 7 and radius
			// 5.
			double w = double.Parse(root.Attributes["Width"].Value, CultureInfo.InvariantCulture.NumberFormat) / 2;
			double h = double.Parse(root.Attributes["Height"].Value, CultureInfo.InvariantCulture.NumberFormat) / 2;

			eg.Center = new Point(x + w, y + h);
			eg.RadiusX = w;
			eg.RadiusY = h;

			gg.Children.Add(eg);
		}

		private void AddPolygon(GeometryGroup gg, XmlNode root)
		{
			string s = root.Attributes["Points"].Value;
			// Points is a space-separated list of "x,y" pairs, and repeated spaces give empty
			// entries, which are skipped. Example: "0,0 4,0 4,3" adds two segments.
			string[] sp = s.Split(' ');
			double x0 = 0, y0 = 0;
			double x1, y1;
			int n = 0;
			foreach (string ss in sp)
			{
				if (string.IsNullOrEmpty(ss)) continue;
				string[] sb = ss.Split(',');
				x1 = double.Parse(sb[0], CultureInfo.InvariantCulture.NumberFormat);
				y1 = double.Parse(sb[1], CultureInfo.InvariantCulture.NumberFormat);
				if (n++ > 0)
				{
					LineGeometry lg = new LineGeometry();
					lg.StartPoint = new Point(x0, y0);
					lg.EndPoint = new Point(x1, y1);
					gg.Children.Add(lg);
				}
				x0 = x1;
				y0 = y1;
			}
		}

		private void AddPath(GeometryGroup gg, XmlNode root)
		{
			// The deep import gives a copy, so removing Visibility leaves the source markup
			// unchanged.
			XmlNode node = root.OwnerDocument.ImportNode(root, true);

			// Drop the Visibility attribute.
			if (node.Attributes["Visibility"] != null)
			{
				node.Attributes.RemoveNamedItem("Visibility");
			}

			string pathstr = node.OuterXml;

			// Create a full XAML file for the path
			string code = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">";
			code += pathstr;
			code += "</Canvas>";

			MemoryStream ms = new MemoryStream();
			StreamWriter sw = new StreamWriter(ms);
			sw.Write(code);
			sw.Flush();
			// The stream is rewound so XamlReader reads the written text from its start.
			ms.Position = 0;

			// The XamlReader.Load( ) instantiates and initializes a FrameworkElement
			Canvas c = XamlReader.Load(ms) as Canvas;
			// The only child is expected to be the Path parsed from pathstr.
			System.Windows.Shapes.Path p = c.Children[0] as System.Windows.Shapes.Path;

			// Get the Path's Data
			Geometry g1 = p.Data;

			gg.Children.Add(g1);
		}
	}
}

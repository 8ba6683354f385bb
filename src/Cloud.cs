/*
 * Draws an annotation cloud as a closed outline around a point, with an optional attached Text
 * that follows it. The first constructor scales a fixed outline about (x, y), and the second wraps
 * an existing polyline. Move, the coordinate conversions, Refresh and the XML methods work on the
 * curve and then pass the same step to the Text. GenXmlText writes a PolyCurve element and then
 * the text's element, and LoadXmlText reads both back. Every method except Move uses _text without
 * a null check, so AddText must be called before any of them.
 */
namespace IconCtrl
{
using System;
using System.Collections.Generic;
using System.Windows.Shapes;
using System.Globalization;
using System.Xml;
using System.Windows.Media;

	/// <summary>
	/// Annotation cloud
	/// </summary>
    public class Cloud : PolyCurve
    {
		private Text _text;
		private double _x;
		private double _y;
		/// <summary>
		/// Nine (x, y) offset pairs, read two values at a time. The first and last pair are both
		/// (-10, 0), so the outline closes on itself.
		/// </summary>
		private static double[] coords = new double[]
		{
		-10, 0,
		-20, -20,
		0, -10,
		20, -20,
		10, 0,
		20, 20,
		0, 10,
		-20, 20,
		-10, 0
		};

        public Cloud(double x, double y)
        {
			// Scale applied to every offset. For example, the pair (-20, -20) becomes (x - 60, y -
			// 60), so the cloud reaches 60 units from the centre on each axis.
			double d = 3;
			System.Windows.Shapes.Polyline polyline = new System.Windows.Shapes.Polyline();
			for (int i = 0; i < coords.Length / 2; i++)
			{
				// Index i*2 is the x offset of pair i and i*2+1 is its y offset. coords.Length / 2
				// gives the 9 points.
				polyline.Points.Add(new System.Windows.Point(x + d * coords[i * 2], y + d * coords[i * 2 + 1]));
			}
			polyline.Stroke = System.Windows.Media.Brushes.Black;
			Initialize(polyline);
        }

		/// <summary>
		/// Load from Xml
		/// </summary>
		/// <param name="polyline"></param>
		public Cloud(System.Windows.Shapes.Polyline polyline)
		{
			Initialize(polyline);
		}

		public Text Text
		{
			get { return _text; }
		}

		public void AddText(Text text)
		{
			_text = text;
		}

		public void UpdateText(double x, double y)
		{
			// Turns an absolute target into a relative step. For a text at (5, 5) and a target of
			// (8, 10), EndMove receives (3, 5).
			_text.EndMove(x - _text._x, y - _text._y, 0, 0);
		}

		/// <summary>
		/// Set point coordinates
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		public override void SetCoordinate(ref List<double> x, ref List<double> y)
		{
			// Only the first entry of each list is kept.
			_x = x[0];
			_y = y[0];
		}

		/// <summary>
		/// Move element
		/// </summary>
		/// <param name="dx"></param>
		/// <param name="dy"></param>
		public override void Move(double dx, double dy)
		{
			// The text gets the same delta as the curve, so its position relative to the cloud
			// stays the same.
			base.Move(dx, dy);
			if (_text != null)
				_text.EndMove(dx, dy, 0, 0);
		}

		/// <summary>
		/// Replace base element and adjust points
		/// </summary>
		/// <param name="element"></param>
		public override void ReplaceElement(System.Windows.UIElement element)
		{
			// The old children are cleared before Initialize, so only the new polyline remains.
			// The handles are rebuilt afterwards so they match its points.
			Children.Clear();
			Initialize((System.Windows.Shapes.Polyline)element);
			RefreshHandles();
		}

		public override string GenXmlText()
		{
			string xml;
			// Attributes are written exactly as stored. Point values use invariant formatting, so
			// the decimal separator is always '.' whatever the locale.
			xml = "<PolyCurve Stroke=\"" + _stroke + "\" Fill=\"" + _fill + "\" StrokeThickness=\"" + _strokethickness + "\" StrokeDashArray=\"" + _strokedash + "\" >";
			for (int i = 0; i < _wpoints.Count; i++)
				xml += "<point x=\"" + _wpoints[i].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" " +
				   "y=\"" + _wpoints[i].Y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
			xml += "</PolyCurve>";
			// The text element is appended after the closing tag, so the result has two top-level
			// elements.
			xml += _text.GenXmlText();
			return xml;
		}

		public override void LoadXmlText(string xml)
		{
			// Create document and simulate IconCtrl
			XmlDocument doc = new XmlDocument();
			// The wrapper gives the two sibling elements from GenXmlText a single root, which
			// LoadXml requires.
			xml = "<Canvas>" + xml + "</Canvas>";
			doc.LoadXml(xml);
			var node = doc.DocumentElement.SelectSingleNode("PolyCurve");
			// Retrieve point coordinates
			var pnodes = node.SelectNodes("point");
			_wpoints = new List<System.Windows.Point>();
			double x;
			double y;
			foreach (XmlNode pnode in pnodes)
			{
				x = GetDouble(pnode, "x");
				y = GetDouble(pnode, "y");
				_wpoints.Add(new System.Windows.Point(x, y));
			}
			// other properties
			string st = GetString(node, "Stroke");
			// A missing attribute keeps the current value. StrokeDashArray is the exception: when
			// it is missing it resets to empty, which means no dashes.
			if (st != null)
				_stroke = st;
			st = GetString(node, "StrokeThickness");
			if (st != null)
				_strokethickness = st;
			st = GetString(node, "StrokeDashArray");
			if (st == null)
				_strokedash = "";
			else
				_strokedash = st;
			st = GetString(node, "Fill");
			if (st != null)
				_fill = st;
			// Text
			var tnode = doc.DocumentElement.SelectSingleNode("Text");
			_text.UpdateXml(tnode);
		}

		protected override void Refresh()
		{
			System.Windows.Shapes.Path element = (System.Windows.Shapes.Path)_element;
			PointsToPath(element);
			element.Stroke = new SolidColorBrush(ColorFromString(_stroke));
			element.StrokeThickness = Double.Parse(_strokethickness, CultureInfo.InvariantCulture.NumberFormat);
			// The dash string is split on spaces and empty pieces are skipped. "4  2" becomes [4,
			// 2], and an empty string gives an empty collection.
			string[] strs = _strokedash.Split(new char[] { ' ' });
			var coll = new System.Windows.Media.DoubleCollection();
			foreach (string num in strs)
			{
				if (!string.IsNullOrEmpty(num))
					coll.Add(Double.Parse(num, CultureInfo.InvariantCulture.NumberFormat));
			}
			element.StrokeDashArray = coll;
			// The literal "None" clears the fill instead of being parsed as a colour.
			if (_fill == "None")
				element.Fill = null;
			else
				element.Fill = new SolidColorBrush(ColorFromString(_fill));
			_text.Refresh();
		}

		/// <summary>
		/// Document to view coordinates
		/// </summary>
		public override void WcToDvc(ViewCoeff coeff)
		{
			// The curve and the text are both converted before Refresh and RefreshHandles redraw
			// from the new view points.
			base.WcToDvc(coeff);
			_text.WcToDvc(coeff);
			Refresh();
			RefreshHandles();
		}

		/// <summary>
		/// View to document coordinates
		/// </summary>
		public override void DvcToWc(ViewCoeff coeff)
		{
			// Rebuilds the document points from the current view points one by one, as the inverse
			// of WcToDvc.
			_wpoints = new List<System.Windows.Point>();
			double x;
			double y;
			for (int i = 0; i < _points.Count; i++)
			{
				coeff.DvcToWc(_points[i].X, _points[i].Y, out x, out y);
				_wpoints.Add(new System.Windows.Point(x, y));
			}
			_text.DvcToWc(coeff);
		}
    }
}

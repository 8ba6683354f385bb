/*
 * Extends Polygon into an open line that can carry arrowheads and can plot data. SetPlot stores
 * the plot settings; LoadPlot reads them from a node and binds PlotX and PlotY to value lists in
 * the data context. A change to either property runs RefreshPlot, which parses the values, applies
 * optional Calc converters and places the points relative to the origin GetXml last recorded.
 * SavePlot writes the settings back for parametric lines only.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using Shapes = System.Windows.Shapes;

namespace IconCtrl
{
	// polyline with added features
	public class Polyline : Polygon
	{
		/// <summary>
		/// Hides the base backdrop field; it shares this line's Points collection and is what
		/// Highlight recolours.
		/// </summary>
		Shapes.Polyline _back;

		/// <summary>
		/// Plot origin: the first point as of the last GetXml, less the first plotted value it
		/// shows. Plotted values are offsets from it and stay zero until GetXml runs.
		/// </summary>
		double _bx;
		double _by;
		/// <summary>
		/// First plotted x and y from the last RefreshPlot, subtracted from the first point to get
		/// the origin.
		/// </summary>
		double _px0;
		double _py0;
		/// <summary>
		/// Name of the data entry the plot binds to; xconv and yconv are optional Calc converter
		/// parameters.
		/// </summary>
		string _xyparam;
		string _xconv;
		string _yconv;
		/// <summary>
		/// Defaults to "", so an unbound plot clears its points when refreshed.
		/// </summary>
		public static readonly DependencyProperty PlotXProperty = DependencyProperty.Register("PlotX",
			typeof(string), typeof(Polyline), new FrameworkPropertyMetadata("", new PropertyChangedCallback(OnPlotXChanged)));
		public static readonly DependencyProperty PlotYProperty = DependencyProperty.Register("PlotY",
			typeof(string), typeof(Polyline), new FrameworkPropertyMetadata("", new PropertyChangedCallback(OnPlotYChanged)));

		public Polyline(Shapes.Polyline elem, bool created = false)
			: base(elem, created)
		{
			_xyparam = "";
			_xconv = "";
			_yconv = "";
			// Calls this class's own AddBack, which builds a Shapes.Polyline backdrop.
			AddBack();
		}

		void AddBack()
		{
			Shapes.Polyline p = _element as Shapes.Polyline;
			_back = new Shapes.Polyline();
			_back.Points = p.Points;
			_back.StrokeThickness = _thickness;
			_back.Stroke = System.Windows.Media.Brushes.Transparent;
			Children.Insert(0, _back);
		}

		public override void Highlight(bool bOn, Handle handle)
		{
			if (bOn)
				_back.Stroke = System.Windows.Media.Brushes.Gold;
			else
				_back.Stroke = System.Windows.Media.Brushes.Transparent;
		}

		public override System.Xml.XmlNode GetXml(System.Xml.XmlDocument doc)
		{
			XmlNode _node = base.GetXml(doc);
			AddAttribute(_node, "xyparam", _xyparam);
			AddAttribute(_node, "xconv", _xconv);
			AddAttribute(_node, "yconv", _yconv);
			// A cleared plot leaves no points, and the origin stays.
			if (_points.Count > 0)
			{
				// With a first point of (100,50) and a first plotted value of (10,5), the origin
				// becomes (90,45).
				_bx = _points[0].X - _px0;
				_by = _points[0].Y - _py0;
			}
			return _node;
		}

		public override string GenXaml(bool bCurrent, bool ResolveAnchor, double offx = 0, double offy = 0, bool independent = false)
		{
			// These Tag values match what the Polygon constructor parses, so arrows are rebuilt
			// when the XAML is loaded again. The arrowheads' own XAML follows the closing tag.
			bool bs = (_atstart != null && _atstart.IsVisible);
			bool bf = (_atend != null && _atend.IsVisible);
			string str = "<Polyline ";
			str += SaveVisibility();
			// A plot with no data is written as its origin, the single point a plot loads from.
			str += " Points=" + "\"" + (_points.Count > 0 ? GetPoints() : _bx.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "," + _by.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat)) + "\"";
			str += SimpleProperty();
			if (bs && bf)
				str += " Tag=\"BothArrows\"";
			else
			{
				if (bs)
					str += " Tag=\"StartArrow\"";
				if (bf)
					str += " Tag=\"EndArrow\"";
			}
			str += ">";
			str += GradientFill("Polyline");
			str += "</Polyline>";
			if (bs)
				str += _atstart.GenXaml(bCurrent, _stroke);
			if (bf)
				str += _atend.GenXaml(bCurrent, _stroke);
			return str;
		}

		public override string GenSvg()
		{
			string str = "";
			str += "<polyline ";
			str += "points=\"" + GetPoints() + "\" ";
			// A stroke holding a binding expression is skipped; otherwise the stroke is written
			// through ConvBinding. Without a usable stroke, the fill colour is used with stroke
			// none.
			if (_stroke != null && _stroke != "----" && _stroke != "None" && _stroke.Contains("{Binding") == false)
				str += "style=\"stroke:" + ConvBinding(_stroke) + ";\" ";
			else if (_fill != null)
				str += "style=\"stroke:none;fill:" + _fill + ";\" ";
			str += "/>";
			return str;
		}

		public void SavePlot(XmlNode root, XmlNamespaceManager nsmgr)
		{
			// Only parametric, single-point-loaded lines carry plot settings to save.
			if (_parametric == false)
				return;
			System.Xml.XmlNode node = root.OwnerDocument.CreateElement("Plot", nsmgr.LookupNamespace("y"));
			String ind = Control.GetElementIndex(this);

			AddAttribute(node, "index", ind);
			AddAttribute(node, "param", _xyparam);
			AddAttribute(node, "xconv", _xconv);
			AddAttribute(node, "yconv", _yconv);
			root.AppendChild(node);
		}

		public void LoadPlot(XmlNode node)
		{
			_xyparam = GetString(node, "param");
			_xconv = GetString(node, "xconv");
			_yconv = GetString(node, "yconv");
			// _datanode must already carry these three attributes; the indexer returns null for a
			// missing one.
			_datanode.Attributes["xyparam"].Value = _xyparam;
			_datanode.Attributes["xconv"].Value = _xconv;
			_datanode.Attributes["yconv"].Value = _yconv;
			Binding bindingx = new Binding();
			// Binding with XPath and no source resolves against the element's data context,
			// picking the xvalues and yvalues attributes of the named entry.
			bindingx.XPath = "/Attributes/" + _xyparam + "/@xvalues";
			BindingOperations.SetBinding(this, PlotXProperty, bindingx);
			Binding bindingy = new Binding();
			bindingy.XPath = "/Attributes/" + _xyparam + "/@yvalues";
			BindingOperations.SetBinding(this, PlotYProperty, bindingy);
		}

		public void SetPlot(string param, string value)
		{
			// Unrecognised names are ignored; no binding or refresh happens here.
			if (param == "XYParam")
				_xyparam = value;
			else if (param == "XConverter")
				_xconv = value;
			else if (param == "YConverter")
				_yconv = value;
		}

		public void RefreshPlot()
		{
			// An empty or missing list clears the plot, and Refresh then draws no points.
			if (String.IsNullOrEmpty(PlotX) || String.IsNullOrEmpty(PlotY))
			{
				_points.Clear();
				Refresh();
				return;
			}
			string[] px = PlotX.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string[] py = PlotY.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			// Lists of unequal length leave the current points untouched. This can happen briefly
			// while one of the two properties is updated.
			if (px.Length != py.Length)
				return;

			_points.Clear();
			Calc calc = new Calc();
			for (int i = 0; i < px.Length; i++)
			{
				string ss = px[i];
				if (String.IsNullOrEmpty(_xconv) == false)
					ss = (string)calc.Convert(ss, null, _xconv, null);
				// Invariant, as Calc writes it; a token that won't parse throws FormatException.
				double x = double.Parse(ss, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
				ss = py[i];
				if (String.IsNullOrEmpty(_yconv) == false)
					ss = (string)calc.Convert(ss, null, _yconv, null);
				double y = double.Parse(ss, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
				// The first plotted value is remembered so the next GetXml can turn the current
				// first point into the origin.
				if (i == 0)
				{
					_px0 = x;
					_py0 = y;
				}
				// With origin (90,45), values (10,5) and (20,8) become points (100,50) and
				// (110,53).
				Point p = new Point(_bx + x, _by + y);
				_points.Add(p);
			}
			Refresh();
		}

		public string PlotX
		{
			get { return (string)GetValue(PlotXProperty); }
			set { SetValue(PlotXProperty, value); }
		}

		public string PlotY
		{
			get { return (string)GetValue(PlotYProperty); }
			set { SetValue(PlotYProperty, value); }
		}

		private static void OnPlotXChanged(DependencyObject source,
			   DependencyPropertyChangedEventArgs e)
		{
			// Either property change triggers a full refresh, so updating both properties
			// refreshes twice.
			Polyline plot = source as Polyline;
			plot.RefreshPlot();
		}

		private static void OnPlotYChanged(DependencyObject source,
			   DependencyPropertyChangedEventArgs e)
		{
			Polyline plot = source as Polyline;
			plot.RefreshPlot();
		}
	}
}

/*
 * Shows a pop-up palette for picking a stroke or fill colour for an element. When the control
 * loads, it creates one XmlElement per palette box in _doc and uses each node as the DataContext
 * of a styled box. Rewriting a node's "border" attribute is how the selection is highlighted.
 * _curcolor tracks the highlighted node across SetColor and the mouse handlers. A click stores
 * Color, records a history entry, applies the change to the bound element and raises
 * ColorSelected. Fill, NoNone and Color should be set before the control loads, because the
 * palette is built then.
 */
namespace IconCtrl
{
using System;
using System.Xml;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

	/// <summary>
	/// Selection of colors in palettes 
	/// </summary>
	public partial class ColorSelection : System.Windows.Controls.UserControl
    {
		/// <summary>
		/// Holds one child node per palette box. The same nodes are the data context of the visible
		/// boxes.
		/// </summary>
		private XmlDocument _doc;
		/// <summary>
		/// Node that currently carries the red border, or null if none matched.
		/// </summary>
		private XmlNode _curcolor;
		/// <summary>
		/// When true, fill-style boxes are added, and clicks change the Fill property instead of
		/// Stroke.
		/// </summary>
		private bool _fill;
		private bool _nonone;

        public ColorSelection()
        {
            InitializeComponent();
			// Building on Loaded, not in the constructor, lets Fill, NoNone and Color set after
			// construction shape the palette.
			Loaded += new RoutedEventHandler(ColorSelection_Loaded);
        }

		/// <summary>
		/// Holds a palette name ("Default", "None"), a "#AARRGGBB" string, or a gradient box name
		/// such as "Sphere".
		/// </summary>
		private string _color;
		public string Color
		{
			get { return _color; }
			set { _color = value; }
		}

		public bool Fill
		{
			set { _fill = value; }
		}

		public bool NoNone
		{
			set { _nonone = value; }
		}

		private Element _element;

		public event EventHandler ColorSelected;

		private void ColorSelection_Loaded(object sender, RoutedEventArgs e)
		{
			// Generate color boxes
			_doc = new XmlDocument();
			_doc.LoadXml("<root></root>");

			// color names
			PropertyInfo[] infos = typeof(Colors).GetProperties();
			// Reflection lists each static colour property of Colors, in the order the boxes are
			// filled.
			int row;
			int col;
			// Columns
			for (col = 0; col < 12; col++)
			{
				ColumnDefinition colDef = new ColumnDefinition();
				colDef.Width = new GridLength(20);
				ColorField.ColumnDefinitions.Add(colDef);
			}
			// Rows
			for (row = 0; row < 12; row++)
			{
				RowDefinition rowDef = new RowDefinition();
				rowDef.Height = new GridLength(15);
				ColorField.RowDefinitions.Add(rowDef);
			}
			// 1st row
			int i = 0;
			row = 0;
			// i is the column. With None present, None takes column 0 and Default column 1, and
			// named colours start at column 2. The tenth named colour lands in column 11 of row 0,
			// and the eleventh wraps to column 0 of row 1.
			if (!_nonone)
				CreateColorBox(0, i++, "#FFFFFFFF", "None");
			CreateColorBox(0, i++, "#FF000000", "Default");
			foreach (PropertyInfo info in infos)
			{
				Color color = (Color)info.GetValue(null, null);
				CreateColorBox(row, i, color.ToString(), info.Name);
				i++;
				if (i == 12)
				{
					i = 0;
					row++;
				}
			}
			// FillBox
			if (_fill)
			{
				// The gradient boxes sit in their own field, in row 0 at columns 0 to 7.
				CreateFillBox(0, 0, "FillBox", "Transparent");
				CreateFillBox(0, 1, "LinearBox", "Horizontal");
				CreateFillBox(0, 2, "LinearBox", "Vertical");
				CreateFillBox(0, 3, "SphereBox", "Sphere");
				CreateFillBox(0, 4, "SphereBox", "Top Half Sphere");
				CreateFillBox(0, 5, "SphereBox", "Bottom Half Sphere");
				CreateFillBox(0, 6, "SphereBox", "Left Half Sphere");
				CreateFillBox(0, 7, "SphereBox", "Right Half Sphere");
			}
		}

		public void SetColor(string color, Element element)
		{
			_element = element;
			// "@Color" is treated as the "Default" box.
			if (color == "@Color")
				color = "Default";
			Color = color;
			if (_curcolor != null)
				AddAttribute(_curcolor, "border", "Transparent");
			ScanColor(color);
			// A gradient node gets a preview copy. Any other result binds ColorDef directly,
			// including a null _curcolor.
			if (_curcolor != null && _curcolor.Name == "FillColor")
			{
				ShowGradientDef();
			}
			else
			{
				ColorDef.DataContext = _curcolor;
				ColorDef.Visibility = Visibility.Visible;
				GradientDef.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Scan the palette for the current color
		/// </summary>
		/// <param name="color"></param>
		private void ScanColor(string color)
		{
			// A leading '%' is ignored. Hex strings match the "color" attribute, and any value can
			// match a box's tooltip. Gradient nodes have no "color" attribute, so they match only
			// by tooltip. The first match wins.
			if (color[0] == '%')
				color = color.Substring(1);
			foreach (XmlNode node in _doc.DocumentElement.ChildNodes)
			{
				if ((color[0] == '#' && node.Attributes["color"] != null && node.Attributes["color"].Value == color) ||
					node.Attributes["tooltip"].Value == color)
				{
					_curcolor = node;
					AddAttribute(node, "border", "Red");
					break;
				}
			}
		}

		/// <summary>
		/// Create a color box
		/// </summary>
		/// <param name="row"></param>
		/// <param name="col"></param>
		/// <param name="color"></param>
		private void CreateColorBox(int row, int col, string color, string tooltip)
		{
			XmlElement colElem = _doc.CreateElement("Color");
			AddAttribute(colElem, "color", color);
			AddAttribute(colElem, "tooltip", tooltip);
			// A box is highlighted at creation when its tooltip equals the current Color name.
			if (tooltip == Color)
			{
				_curcolor = colElem;
				AddAttribute(colElem, "border", "Red");
			}
			else
				AddAttribute(colElem, "border", "Transparent");
			// Every box except None gets "cross" set to "Hidden".
			if (tooltip != "None")
				AddAttribute(colElem, "cross", "Hidden");
			_doc.DocumentElement.AppendChild(colElem);
			Grid grid = new Grid();
			Grid.SetColumn(grid, col);
			Grid.SetRow(grid, row);
			UserControl ctrl = new UserControl();
			ctrl.DataContext = colElem;
			// Each box sits in its own grid cell and takes the "ColorBox" style from the control's
			// resources.
			ctrl.Style = Resources["ColorBox"] as Style;
			grid.Children.Add(ctrl);
			ColorField.Children.Add(grid);
		}

		/// <summary>
		/// Create FillBox
		/// </summary>
		/// <param name="row"></param>
		/// <param name="col"></param>
		/// <param name="style"></param>
		/// <param name="tip"></param>
		private void CreateFillBox(int row, int col, string style, string tip)
		{
			// The style name also serves as the resource key for the box's look.
			XmlElement colElem = _doc.CreateElement("FillColor");
			AddAttribute(colElem, "style", style);
			AddAttribute(colElem, "tooltip", tip);
			if (tip == Color)
			{
				_curcolor = colElem;
				AddAttribute(colElem, "border", "Red");
			}
			else
				AddAttribute(colElem, "border", "Transparent");
			// Horizontal gets the points (0.5,0) to (0.5,1). Every other LinearBox tip gets the
			// transposed pair (0,0.5) to (1,0.5).
			if (style == "LinearBox")
			{
				if (tip == "Horizontal")
				{
					AddAttribute(colElem, "startpoint", "0.5,0");
					AddAttribute(colElem, "endpoint", "0.5,1");
				}
				else
				{
					AddAttribute(colElem, "startpoint", "0,0.5");
					AddAttribute(colElem, "endpoint", "1,0.5");
				}
			}
			else if (style == "SphereBox")
			{
				// Each half-sphere moves the centre to an edge and sets the radius across from
				// that edge to 1.0. For example, Top uses centre (0.5,1) with ry 1.0.
				if (tip == "Sphere")
				{
					AddAttribute(colElem, "center", "0.5,0.5");
					AddAttribute(colElem, "rx", "0.5");
					AddAttribute(colElem, "ry", "0.5");
				}
				else if (tip.StartsWith("Top"))
				{
					AddAttribute(colElem, "center", "0.5,1");
					AddAttribute(colElem, "rx", "0.5");
					AddAttribute(colElem, "ry", "1.0");
				}
				else if (tip.StartsWith("Bottom"))
				{
					AddAttribute(colElem, "center", "0.5,0");
					AddAttribute(colElem, "rx", "0.5");
					AddAttribute(colElem, "ry", "1.0");
				}
				else if (tip.StartsWith("Left"))
				{
					AddAttribute(colElem, "center", "1,0.5");
					AddAttribute(colElem, "rx", "1.0");
					AddAttribute(colElem, "ry", "0.5");
				}
				else if (tip.StartsWith("Right"))
				{
					AddAttribute(colElem, "center", "0,0.5");
					AddAttribute(colElem, "rx", "1.0");
					AddAttribute(colElem, "ry", "0.5");
				}
			}
			_doc.DocumentElement.AppendChild(colElem);
			Grid grid = new Grid();
			Grid.SetColumn(grid, col);
			Grid.SetRow(grid, row);
			UserControl ctrl = new UserControl();
			ctrl.DataContext = colElem;
			ctrl.Style = Resources[style] as Style;
			grid.Children.Add(ctrl);
			FillField.Children.Add(grid);
		}

		/// <summary>
		/// Add attribute to xml node
		/// </summary>
		/// <param name="node"></param>
		/// <param name="name"></param>
		/// <param name="value"></param>
		private void AddAttribute(XmlNode node, string name, string value)
		{
			// Appending an attribute whose name already exists replaces the old one in
			// XmlAttributeCollection. This is how repeated calls switch "border" between Red and
			// Transparent.
			var attr = _doc.CreateAttribute(name);
			node.Attributes.Append(attr);
			attr.Value = value;
		}

		/// <summary>
		/// Show/hide palette
		/// </summary>
		private void ColorDef_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Without fill boxes, FillField is Hidden, not Collapsed, so it still keeps its layout
			// space.
			ColorField.Visibility = ColorField.IsVisible ? Visibility.Collapsed : Visibility.Visible;
			if (_fill)
				FillField.Visibility = FillField.IsVisible ? Visibility.Collapsed : Visibility.Visible;
			else
				FillField.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Select color box
		/// </summary>
		private void Border_MouseDown(object sender, MouseButtonEventArgs e)
		{
			var border = (Border)sender;
			var node = (XmlNode)border.DataContext;
			// Color takes the box's hex value, so the Default box yields "#FF000000". The None box
			// is then overridden to the word "None".
			Color = node.Attributes["color"].Value;
			// Check tooltip for transparent.
			if (node.Attributes["tooltip"].Value == "None")
				Color = "None";
			if (_curcolor != null)
				AddAttribute(_curcolor, "border", "Transparent");
			_curcolor = node;
			AddAttribute(_curcolor, "border", "Red");
			ColorDef.DataContext = node;
			ColorDef.Visibility = Visibility.Visible;
			GradientDef.Visibility = Visibility.Collapsed;
			ColorField.Visibility = Visibility.Collapsed;
			if (_fill)
				FillField.Visibility = Visibility.Collapsed;
			// The history entry is added before ChangeProperty. Both use Fill or Stroke depending
			// on _fill.
			if (_element != null)
			{
				_element.Control.AddToHistory(HistoryCode.Change, _fill ? HistorySubcode.Fill : HistorySubcode.Stroke,
					_element, null, false);
				_element.ChangeProperty(_fill ? "Fill" : "Stroke", Color, null, null);
			}
			if (ColorSelected != null)
				ColorSelected(this, new EventArgs());
		}

		private void FillBox_MouseDown(object sender, MouseButtonEventArgs e)
		{
			var border = (Border)sender;
			var node = (XmlNode)border.DataContext;
			// Gradient boxes report their tooltip name. Transparent becomes "#00FFFFFF", which is
			// white with zero alpha.
			Color = node.Attributes["tooltip"].Value;
			if (Color == "Transparent")
				Color = "#00FFFFFF";
			if (_curcolor != null)
				AddAttribute(_curcolor, "border", "Transparent");
			_curcolor = node;
			AddAttribute(_curcolor, "border", "Red");
			ShowGradientDef();
			ColorField.Visibility = Visibility.Collapsed;
			if (_fill)
				FillField.Visibility = Visibility.Collapsed;
			if (_element != null)
			{
				// A gradient pick always changes Fill, whatever _fill is.
				_element.Control.AddToHistory(HistoryCode.Change, HistorySubcode.Fill,
					_element, null, false);
				_element.ChangeProperty("Fill", Color, null, null);
			}
			if (ColorSelected != null)
				ColorSelected(this, new EventArgs());
		}

		/// <summary>
		/// Show gradient color definition
		/// </summary>
		private void ShowGradientDef()
		{
			var border = (Border)GradientDef.Children[0];
			UserControl ctrl = new UserControl();
			// A deep copy is used so that clearing the preview's border leaves the palette node's
			// red highlight alone. This path needs _curcolor to have a "style" attribute, which
			// only gradient nodes have.
			var node = _doc.ImportNode(_curcolor, true);
			node.Attributes["border"].Value = "Transparent";
			ctrl.DataContext = node;
			var style = _curcolor.Attributes["style"].Value;
			ctrl.Style = Resources[style] as Style;
			border.Child = ctrl;
			ColorDef.Visibility = Visibility.Collapsed;
			GradientDef.Visibility = Visibility.Visible;
		}
	}
}

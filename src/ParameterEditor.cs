/*
 * Builds and maintains a WPF grid of editor rows, one per child element of an XML parameter
 * document that carries a "type" attribute, and writes edits back into that XML. AddItem picks
 * controls by the type and tags the editing controls with the XmlNode or XmlAttribute they edit;
 * the event handlers read that tag, update the XML and then call the owning IconCtrl so the icon
 * follows the change. A model combo bound to an ADS map document drives per-row variable combos:
 * choosing a model rebinds all of them, and choosing a variable writes "model.variable" into the
 * row's adsmap attribute. Global rows can be overridden by a copy placed ahead of the original,
 * which Reload then shows instead. Deleting a row removes its node and rebuilds the whole grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Data;

namespace IconCtrl
{
	public class ParameterEditor
	{
		/// <summary>
		/// The document edited in place: override copies are created in it, deletions remove from
		/// it, and the grid is rebuilt from it after a delete.
		/// </summary>
		private XmlDocument _context;
		/// <summary>
		/// Source of model names and variable ids for the combos, reached through XPath bindings.
		/// </summary>
		private XmlDocument _adsmap;
		private Grid _field;
		private ComboBox _modelmap;
		/// <summary>
		/// Number of rows currently in the grid; Add uses it as the next row index.
		/// </summary>
		private int _count;

		private IconCtrl _parent;

		/// <summary>
		/// Variable combos of non-global rows, rebound together when the model changes. It is only
		/// created when a model combo is given, and AddItem and Reload use it and _modelmap without
		/// a null check, so they need one.
		/// </summary>
		private List<ComboBox> _adsmaps;

		public ParameterEditor(Grid field, ComboBox modelmap, XmlDocument attribdoc, XmlDocument adsmap, IconCtrl parent)
		{
			_field = field;
			_modelmap = modelmap;
			_context = attribdoc;
			_adsmap = adsmap;
			_parent = parent;

			if (_modelmap != null)
			{
				_modelmap.SelectionChanged += new SelectionChangedEventHandler(_modelmap_SelectionChanged);

				_modelmap.DataContext = _adsmap;
				var binding = new Binding();
				binding.XPath = "/ADSMap/Model/@name";
				BindingOperations.SetBinding(_modelmap, ComboBox.ItemsSourceProperty, binding);

				_adsmaps = new List<ComboBox>();
			}

			if ((attribdoc != null) && (field != null))
			{
				int i = 0;

				// Unlike Reload, no override filtering is done here, so every typed child gets a
				// row, override copies included; untyped children get no row and are not counted.
				foreach (XmlNode node in attribdoc.DocumentElement.ChildNodes)
				{
					if (node.Attributes["type"] != null)
					{
						AddItem(i++, node);
					}
				}

				_count = i;
			}
		}

		/// <summary>
		/// The selected model name is spliced into the XPath, so each variable combo lists only
		/// that model's variable ids.
		/// </summary>
		private void _modelmap_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var modelmap = (ComboBox)sender;
			var model = (string)modelmap.SelectedValue;

			foreach (var adsmap in _adsmaps)
			{
				var binding = new Binding();
				binding.XPath = "/ADSMap/Model[@name='" + model + "']/Variable/@id";
				BindingOperations.SetBinding(adsmap, ComboBox.ItemsSourceProperty, binding);
			}
		}

		public void Reload(XmlDocument doc)
		{
			List<string> globaldone = new List<string>();

			_field.Children.Clear();
			_field.RowDefinitions.Clear();
			// The variable lists of the old rows go with them, before the model selection changes.
			_adsmaps.Clear();
			_modelmap.SelectedIndex = -1;

			_count = 0;
			int i = 0;

			// Global nodes are filtered by name: an override copy records its name and any later
			// global node of that name is skipped, while non-global nodes are never skipped. E.g.
			// children A (override), A, B give A in row 0, B in row 1 and _count 2.
			foreach (XmlNode node in doc.DocumentElement.ChildNodes)
			{
				if (node.Attributes["type"] != null)
				{
					// A node lacking a "global" attribute is global, as in AddItem.
					if (node.Attributes["global"] == null || node.Attributes["global"].Value == "True")
					{
						if (node.Attributes["override"] != null)
						{
							globaldone.Add(node.Name);
						}
						else if (globaldone.Contains(node.Name))
						{
							continue;
						}
					}

					AddItem(i++, node);
				}
			}

			_count = i;
		}

		/// <summary>
		/// Appends one row after the existing ones; the node comes from the caller.
		/// </summary>
		public void Add(XmlNode node)
		{
			AddItem(_count++, node);
		}

		/// <summary>
		/// Builds row ith: the name in column 0 (red when global) and the editors in a panel in
		/// column 1; non-global bindable rows add a variable combo in column 2, non-global rows a
		/// delete button in column 3, and global rows an Override box in column 2.
		/// </summary>
		private void AddItem(int ith, XmlNode node)
		{
			RowDefinition rowdef = new RowDefinition();
			rowdef.Height = new GridLength(30);
			_field.RowDefinitions.Add(rowdef);

			string[] adsm = null;

			// The value holds "model.variable", e.g. "M.V" splits to model M and variable V;
			// adsm[1] is read further down for non-global bindable rows, so the value needs a dot
			// there. While no model is selected, the first such row selects its model, which also
			// rebinds the variable combos already made.
			if (node.Attributes["adsmap"] != null)
			{
				string adsmap = node.Attributes["adsmap"].Value;
				adsm = adsmap.Split('.');

				if (_modelmap.SelectedIndex < 0)
				{
					_modelmap.SelectedValue = adsm[0];
				}
			}

			bool global = true;

			// Only the exact text "False" makes a row non-global; a missing or other value keeps
			// it global.
			if (node.Attributes["global"] != null && node.Attributes["global"].Value == "False")
			{
				global = false;
			}


			// Set by the types that can be linked to an ADS variable; the combo itself is only
			// added for non-global rows.
			bool bindadsmap = false;

			TextBlock tb = new TextBlock();
			tb.Text = node.Name;
			if (global)
			{
				tb.Foreground = Brushes.Red;
			}

			Grid.SetColumn(tb, 0);
			Grid.SetRow(tb, ith);
			_field.Children.Add(tb);

			StackPanel sp = new StackPanel();
			sp.Orientation = Orientation.Horizontal;
			Grid.SetColumn(sp, 1);
			Grid.SetRow(sp, ith);

			String type = node.Attributes["type"].Value;

			// Text is committed on Return in tb_KeyUp; COLOR gets the same box but no variable
			// link.
			if (type == "string" || type == "COLOR")
			{
				TextBox tb1 = new TextBox();
				tb1.Width = 200;
				tb1.Text = node.InnerText;
				tb1.Tag = node;
				tb1.KeyUp += new System.Windows.Input.KeyEventHandler(tb_KeyUp);
				sp.Children.Add(tb1);

				if (type == "string")
				{
					bindadsmap = true;
				}
			}
			else if (type == "boolean" || type == "Visibility")
			{
				string vals;

				if (type == "Visibility")
				{
					vals = "Visible,Hidden";
				}
				else if (node.Attributes["value"] == null)
				{
					vals = "On,Off";
				}
				else
				{
					vals = node.Attributes["value"].Value;
				}

				// Both labels must exist, since valArr[1] is read. The first button is checked
				// when the text matches it or is empty; e.g. text "Off" with the default "On,Off"
				// checks the second.
				string[] valArr = vals.Split(',');

				RadioButton rb0 = new RadioButton();
				rb0.Margin = new Thickness(5, 5, 5, 5);
				// A group name per row index keeps the two buttons exclusive within their own row
				// only.
				rb0.GroupName = "radio" + ith;
				rb0.Content = valArr[0];
				if (valArr[0] == node.InnerText || string.IsNullOrEmpty(node.InnerText))
				{
					rb0.IsChecked = true;
				}
				rb0.Tag = node;
				// IsChecked is set before the Checked handler is attached, so showing the row
				// writes nothing back.
				rb0.Checked += new RoutedEventHandler(rb_Checked);
				sp.Children.Add(rb0);

				RadioButton rb1 = new RadioButton();
				rb1.Margin = new Thickness(5, 5, 5, 5);
				rb1.GroupName = "radio" + ith;
				rb1.Content = valArr[1];
				if (valArr[1] == node.InnerText)
				{
					rb1.IsChecked = true;
				}
				rb1.Tag = node;
				rb1.Checked += new RoutedEventHandler(rb_Checked);
				sp.Children.Add(rb1);

				bindadsmap = true;
			}
			else if (type == "double" || type == "int")
			{
				double min = 0;

				// double.TryParse leaves 0 on a failed parse, so an unreadable min or max becomes
				// 0, not its default.
				if (node.Attributes["min"] != null)
				{
					double.TryParse(node.Attributes["min"].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out min);
				}

				double max = 1;

				if (node.Attributes["max"] != null)
				{
					double.TryParse(node.Attributes["max"].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out max);
				}

				TextBlock tb1 = new TextBlock();
				tb1.Width = 30;
				tb1.TextAlignment = TextAlignment.Center;
				tb1.Text = min.ToString();
				sp.Children.Add(tb1);

				Slider tb2 = new Slider();
				tb2.Width = 250;
				tb2.AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft;
				tb2.Minimum = min;
				tb2.Maximum = max;

				double val = 0;
				// The value is set before ValueChanged is attached, so showing the row does not
				// rewrite the node; an unreadable text starts at 0.
				double.TryParse(node.InnerText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out val);
				tb2.Value = val;

				sp.Children.Add(tb2);

				tb2.Tag = node;
				tb2.ValueChanged += new RoutedPropertyChangedEventHandler<double>(slider_ValueChanged);

				TextBlock tb3 = new TextBlock();
				tb3.Width = 30;
				tb3.TextAlignment = TextAlignment.Center;
				tb3.Text = max.ToString();
				sp.Children.Add(tb3);

				bindadsmap = true;
			}
			else if (type == "XYList")
			{
				TextBlock tb1 = new TextBlock();
				tb1.Margin = new Thickness(5, 5, 0, 0);
				tb1.Width = 60;
				tb1.TextAlignment = TextAlignment.Center;
				tb1.Text = "X values";
				sp.Children.Add(tb1);

				TextBox tb2;

				tb2 = new TextBox();
				// The box names are the attribute names xylist_KeyUp writes to; both boxes start
				// empty.
				tb2.Name = "xvalues";
				tb2.Width = 200;
				tb2.Tag = node;
				tb2.KeyUp += new System.Windows.Input.KeyEventHandler(xylist_KeyUp);
				sp.Children.Add(tb2);

				TextBlock tb3 = new TextBlock();
				tb3.Margin = new Thickness(5, 5, 0, 0);
				tb3.Width = 60;
				tb3.TextAlignment = TextAlignment.Center;
				tb3.Text = "Y values";
				sp.Children.Add(tb3);

				tb2 = new TextBox();
				tb2.Name = "yvalues";
				tb2.Width = 200;
				tb2.Tag = node;
				tb2.KeyUp += new System.Windows.Input.KeyEventHandler(xylist_KeyUp);
				sp.Children.Add(tb2);
			}
			else if (type == "enum")
			{
				string vals = node.Attributes["values"].Value;
				string[] valArr = vals.Split(',');

				ComboBox cb = new ComboBox();
				cb.SelectedValue = node.InnerText;
				cb.Width = 100;
				cb.Height = 25;

				foreach (string val in valArr)
				{
					cb.Items.Add(val);
				}

				sp.Children.Add(cb);
				cb.SelectionChanged += new SelectionChangedEventHandler(enumvalues_SelectionChanged);
				// The node goes in DataContext rather than Tag; enumvalues_SelectionChanged and
				// ReplaceTag read it from there.
				cb.DataContext = node;
				bindadsmap = true;
			}
			else if (type == "Gradient")
			{
				TextBlock tb1 = new TextBlock();
				tb1.FontWeight = FontWeights.Bold;
				tb1.Text = node.Attributes["base"].Value;
				sp.Children.Add(tb1);

				TextBlock lbl = new TextBlock();
				lbl.Margin = new Thickness(5, 0, 0, 0);
				lbl.Text = "Colors";
				sp.Children.Add(lbl);
				int i = 1;

				// Reads color1, color2 and so on up to the first missing index, so color1, color2,
				// color4 give two boxes; each box is tagged with its attribute.
				while (true)
				{
					XmlAttribute attrib = node.Attributes["color" + i];
					if (attrib == null) break;

					TextBox tb2 = new TextBox();
					tb2.Margin = new Thickness(5, 0, 0, 0);
					tb2.Width = 80;
					tb2.Text = attrib.InnerText;
					tb2.Tag = attrib;
					tb2.KeyUp += new System.Windows.Input.KeyEventHandler(Gradient_KeyUp);
					sp.Children.Add(tb2);
					i++;
				}

				lbl = new TextBlock();
				lbl.Margin = new Thickness(5, 0, 0, 0);
				lbl.Text = "Offsets";
				sp.Children.Add(lbl);
				i = 1;

				while (true)
				{
					XmlAttribute attrib = node.Attributes["offset" + i];
					if (attrib == null) break;

					TextBox tb2 = new TextBox();
					tb2.Margin = new Thickness(5, 0, 0, 0);
					tb2.Width = 80;
					tb2.Text = attrib.InnerText;
					tb2.Tag = attrib;
					tb2.KeyUp += new System.Windows.Input.KeyEventHandler(Gradient_KeyUp);
					sp.Children.Add(tb2);
					i++;
				}
			}
			else if (type == "ColorAnimation" || type == "DoubleAnimation")
			{
				TextBlock lbl = new TextBlock();
				sp.Children.Add(lbl);

				// from, to, duration and autoreverse must exist on the node; only run is optional.
				XmlAttribute fromatt = node.Attributes["from"];
				TextBox tb1 = new TextBox();
				tb1.Width = 60;
				tb1.Text = fromatt.InnerText;
				tb1.Tag = fromatt;
				sp.Children.Add(tb1);

				TextBlock tb2 = new TextBlock();
				sp.Children.Add(tb2);

				XmlAttribute toatt = node.Attributes["to"];
				TextBox tb3 = new TextBox();
				tb3.Width = 60;
				tb3.Text = toatt.InnerText;
				tb3.Tag = toatt;
				sp.Children.Add(tb3);

				XmlAttribute speedatt = node.Attributes["duration"];

				TextBlock tb4 = new TextBlock();
				tb4.Width = 30;
				tb4.TextAlignment = TextAlignment.Center;

				tb4.Text = "0";
				sp.Children.Add(tb4);

				Slider tb5 = new Slider();
				tb5.Width = 100;
				tb5.AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft;
				tb5.Minimum = 0;
				tb5.Maximum = 4;

				double val = 0;
				// The slider shows 1000 divided by the duration, e.g. duration 500 shows 2, and
				// speed_ValueChanged reverses this. A zero or unreadable duration shows 0, and
				// durations under 250 give values above the 0 to 4 range.
				double.TryParse(speedatt.InnerText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out val);
				if (val > 0) val = 1000 / val;
				tb5.Value = val;

				sp.Children.Add(tb5);

				tb5.Tag = speedatt;
				tb5.ValueChanged += new RoutedPropertyChangedEventHandler<double>(speed_ValueChanged);

				TextBlock tb6 = new TextBlock();
				tb6.Width = 30;
				tb6.TextAlignment = TextAlignment.Center;
				tb6.Text = "4";
				sp.Children.Add(tb6);

				XmlAttribute autoreverse = node.Attributes["autoreverse"];
				CheckBox cb1 = new CheckBox();
				cb1.Content = "Auto\nReverse";
				// bool.Parse needs "True" or "False", which is the text the Click2 handlers write
				// back.
				cb1.IsChecked = bool.Parse(autoreverse.Value);
				cb1.Tag = autoreverse;
				sp.Children.Add(cb1);

				XmlAttribute run = node.Attributes["run"];

				CheckBox cb = new CheckBox();
				cb.Content = "Run";
				cb.Tag = node;

				if (run != null)
				{
					cb.IsChecked = bool.Parse(run.Value);
				}

				sp.Children.Add(cb);

				// Both kinds share this layout and differ only in labels and handlers: color
				// animations go through the parent's animated brush, double ones through
				// UpdateAnimation and ToggleAnimation.
				if (type == "ColorAnimation")
				{
					lbl.Text = "Color1";
					tb2.Text = "Color2";

					tb1.KeyUp += new System.Windows.Input.KeyEventHandler(ColorAnim_KeyUp);
					tb3.KeyUp += new System.Windows.Input.KeyEventHandler(ColorAnim_KeyUp);

					cb.Click += new RoutedEventHandler(ColorAnim_Click);
					cb1.Click += new RoutedEventHandler(ColorAnim_Click2);
				}
				else
				{
					lbl.Text = "From";
					tb2.Text = "To";

					tb1.KeyUp += new System.Windows.Input.KeyEventHandler(DoubleAnim_KeyUp);
					tb3.KeyUp += new System.Windows.Input.KeyEventHandler(DoubleAnim_KeyUp);

					cb.Click += new RoutedEventHandler(DoubleAnim_Click);
					cb1.Click += new RoutedEventHandler(DoubleAnim_Click2);
				}
			}
			else if (type == "DashAnimation")
			{
				XmlAttribute direction = node.Attributes["direction"];
				ComboBox cb2 = new ComboBox();
				cb2.Width = 100;
				cb2.Height = 25;
				cb2.Items.Add("Forward");
				cb2.Items.Add("Backward");
				// direction holds the item index as text, 0 for Forward and 1 for Backward; the
				// handler is attached afterwards, so loading writes nothing back.
				cb2.SelectedIndex = int.Parse(direction.Value);
				cb2.SelectionChanged += new SelectionChangedEventHandler(direction_SelectionChanged);
				sp.Children.Add(cb2);
				cb2.Tag = direction;

				XmlAttribute speedatt = node.Attributes["duration"];

				TextBlock tb4 = new TextBlock();
				tb4.Width = 30;
				tb4.TextAlignment = TextAlignment.Center;

				tb4.Text = "0";
				sp.Children.Add(tb4);

				Slider tb5 = new Slider();
				tb5.Width = 100;
				tb5.AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft;
				tb5.Minimum = 0;
				tb5.Maximum = 4;

				double val = 0;
				double.TryParse(speedatt.InnerText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out val);
				if (val > 0) val = 1000 / val;
				tb5.Value = val;

				sp.Children.Add(tb5);

				tb5.Tag = speedatt;
				tb5.ValueChanged += new RoutedPropertyChangedEventHandler<double>(speed_ValueChanged);

				TextBlock tb6 = new TextBlock();
				tb6.Width = 30;
				tb6.TextAlignment = TextAlignment.Center;
				tb6.Text = "4";
				sp.Children.Add(tb6);

				XmlAttribute run = node.Attributes["run"];

				CheckBox cb = new CheckBox();
				cb.Content = "Run";
				cb.Tag = node;

				if (run != null)
				{
					cb.IsChecked = bool.Parse(run.Value);
				}
				// Dash animations reuse the double animation run handler, which toggles by element
				// name.
				cb.Click += new RoutedEventHandler(DoubleAnim_Click);
				sp.Children.Add(cb);
			}

			// Without a variable combo the editor panel spans columns 1 and 2.
			if (global || !bindadsmap)
			{
				Grid.SetColumnSpan(sp, 2);
			}
			else
			{
				ComboBox cb1 = new ComboBox();
				cb1.Width = 75;
				cb1.Height = 25;

				cb1.DataContext = _adsmap;

				// Without an adsmap attribute the combo stays unbound until the model selection
				// changes and _modelmap_SelectionChanged binds it.
				if (adsm != null)
				{
					var binding = new Binding();
					binding.XPath = "/ADSMap/Model[@name='" + adsm[0] + "']/Variable/@id";
					BindingOperations.SetBinding(cb1, ComboBox.ItemsSourceProperty, binding);

					cb1.SelectedValue = adsm[1];
				}

				cb1.ToolTip = "ADS vaiable map";
				Grid.SetColumn(cb1, 2);
				Grid.SetRow(cb1, ith);
				_field.Children.Add(cb1);
				_adsmaps.Add(cb1);
				cb1.Tag = node;
				// Attached after SelectedValue is set, so the initial variable is not written
				// back.
				cb1.SelectionChanged += new SelectionChangedEventHandler(adsmap_SelectionChanged);

			}

			if (!global)
			{
				Button button = new Button();
				// The node travels in DataContext for deletebutton_Click; the look comes from the
				// parent's DeleteButton template resource.
				button.Template = _parent.Resources["DeleteButton"] as ControlTemplate;
				button.Width = 16;
				button.Height = 16;
				button.DataContext = node;
				button.Click += new RoutedEventHandler(deletebutton_Click);
				Grid.SetColumn(button, 3);
				Grid.SetRow(button, ith);
				_field.Children.Add(button);
			}
			else
			{
				CheckBox cb = new CheckBox();
				cb.Content = "Override";
				cb.IsChecked = node.Attributes["override"] != null;
				cb.Tag = node;
				cb.Click += new RoutedEventHandler(over_Click);
				Grid.SetColumn(cb, 2);
				Grid.SetRow(cb, ith);
				_field.Children.Add(cb);
			}

			_field.Children.Add(sp);
		}

		private void direction_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var combo = (ComboBox)sender;
			var node = (XmlAttribute)combo.Tag;
			// Writes the index as text, matching what AddItem parses, then lets the parent rebuild
			// the owning element's animation.
			node.Value = combo.SelectedIndex.ToString();
			_parent.UpdateAnimation(node.OwnerElement);
		}

		private void enumvalues_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var cb = (ComboBox)sender;
			var node = (XmlNode)cb.DataContext;
			node.InnerText = (string)cb.SelectedValue;

			// When the parent references an icon, the chosen enum value also selects that icon.
			if (_parent.ReferenceIcon)
			{
				_parent.SelectIcon(node.InnerText);
			}
		}

		private void over_Click(object sender, RoutedEventArgs e)
		{
			var cb = (CheckBox)sender;
			var node = (XmlNode)cb.Tag;

			if (cb.IsChecked.Value)
			{
				// The copy is imported into _context, marked global and tagged "override", as
				// AddContext marks a loaded one, then placed before the original so Reload shows
				// it instead of the global node.
				var newnode = _context.ImportNode(node, true);
				var globalattrib = _context.CreateAttribute("global");
				globalattrib.Value = "True";
				newnode.Attributes.SetNamedItem(globalattrib);
				var attrib = _context.CreateAttribute("override");
				newnode.Attributes.Append(attrib);
				_context.DocumentElement.InsertBefore(newnode, node);
				// From here on the editors change the copy, and the original global node stays as
				// it was.
				ReplaceTag(node, newnode);
			}
			else
			{
				// Unchecking works by element name: with exactly the copy and the original
				// present, the first (the copy) is removed and the editors go back to the
				// original; any other count changes nothing. The Override box is a direct grid
				// child, so ReplaceTag never changes its own Tag.
				var nodes = _context.DocumentElement.SelectNodes(node.Name);

				if (nodes.Count == 2)
				{
					_context.DocumentElement.RemoveChild(nodes[0]);
					ReplaceTag(nodes[0], nodes[1]);
				}
			}
		}

		private void ReplaceTag(XmlNode oldtag, XmlNode newtag)
		{
			// Only controls inside row panels are visited; name labels, variable combos, delete
			// buttons and Override boxes keep their references. Tags are matched by reference.
			foreach (UIElement uiel in _field.Children)
			{
				if (uiel is StackPanel)
				{
					var sp = (StackPanel)uiel;

					foreach (UIElement ui in sp.Children)
					{
						if (ui is FrameworkElement)
						{
							var fel = (FrameworkElement)ui;

							if (fel.Tag == oldtag)
							{
								fel.Tag = newtag;
							}
							// Attribute editors (gradient, animation) and the enum list follow too.
							else if (fel.Tag is XmlAttribute && ((XmlAttribute)fel.Tag).OwnerElement == oldtag)
							{
								fel.Tag = newtag.Attributes[((XmlAttribute)fel.Tag).Name];
							}
							if (fel.DataContext == oldtag)
							{
								fel.DataContext = newtag;
							}
						}
					}
				}
			}
		}

		private void adsmap_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var combo = (ComboBox)sender;
			var node = (XmlNode)combo.Tag;

			var attrib = node.Attributes["adsmap"];

			if (attrib == null)
			{
				attrib = _context.CreateAttribute("adsmap");
				node.Attributes.Append(attrib);
			}

			// Stores the current model with the chosen variable, e.g. model M and variable V give
			// "M.V", the form AddItem splits.
			attrib.Value = (string)_modelmap.SelectedValue + "." + combo.SelectedValue;
		}

		private void ColorAnim_Click(object sender, RoutedEventArgs e)
		{
			CheckBox cb = (CheckBox)sender;
			XmlNode node = (XmlNode)cb.Tag;

			// The Run box only starts or stops this element's brush; it does not write the run
			// attribute.
			AnimatedBrush ab = _parent.AnimatedBrush(node.Name);
			ab.Run(node.Name, (bool)cb.IsChecked);
			_parent.UpdateAnimatedGradient(ab, true);
		}

		private void ColorAnim_Click2(object sender, RoutedEventArgs e)
		{
			CheckBox cb = (CheckBox)sender;
			var att = (XmlAttribute)cb.Tag;
			// bool? ToString gives "True" or "False", which AddItem reads back with bool.Parse.
			att.InnerText = cb.IsChecked.ToString();

			AnimatedBrush ab = _parent.AnimatedBrush(att.OwnerElement.Name);
			ab.Update(att.OwnerElement);
			_parent.UpdateAnimatedGradient(ab, false);
		}

		private void ColorAnim_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Edits are committed only on Return; other keys leave the XML unchanged.
			if (e.Key == System.Windows.Input.Key.Return)
			{
				TextBox tb = (TextBox)sender;

				var att = (XmlAttribute)tb.Tag;
				att.InnerText = tb.Text;

				AnimatedBrush ab = _parent.AnimatedBrush(att.OwnerElement.Name);
				ab.Update(att.OwnerElement);
				_parent.UpdateAnimatedGradient(ab, false);
			}
		}

		private void DoubleAnim_Click(object sender, RoutedEventArgs e)
		{
			CheckBox cb = (CheckBox)sender;
			XmlNode node = (XmlNode)cb.Tag;

			// Also used for dash animations; the animation is found by element name.
			_parent.ToggleAnimation(cb.IsChecked.Value, node.Name);
		}

		private void DoubleAnim_Click2(object sender, RoutedEventArgs e)
		{
			CheckBox cb = (CheckBox)sender;
			var att = (XmlAttribute)cb.Tag;
			att.InnerText = cb.IsChecked.ToString();
			_parent.UpdateAnimation(att.OwnerElement);
		}

		private void DoubleAnim_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Return)
			{
				TextBox tb = (TextBox)sender;

				var att = (XmlAttribute)tb.Tag;
				att.InnerText = tb.Text;

				_parent.UpdateAnimation(att.OwnerElement);
			}
		}

		private void deletebutton_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			XmlNode node = button.DataContext as XmlNode;

			// The node must be a direct child of the context root; the full Reload afterwards
			// renumbers the rows so no gap is left.
			_context.DocumentElement.RemoveChild(node);
			_parent.RemoveContextItems(node);

			Reload(_context);
		}

		private void tb_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Return)
			{
				TextBox tb = (TextBox)sender;
				var node = (XmlNode)tb.Tag;
				node.InnerText = tb.Text;
				_parent.UpdateTextParam(node.Name);
			}
		}

		private void Gradient_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Return)
			{
				TextBox tb = (TextBox)sender;
				var att = (XmlAttribute)tb.Tag;
				att.InnerText = tb.Text;
				var node = att.OwnerElement;
				_parent.UpdateDerivedGradient(node);
			}
		}

		private void xylist_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Return)
			{
				TextBox tb = (TextBox)sender;
				var node = (XmlNode)tb.Tag;
				// The attribute named like the box, xvalues or yvalues, must already exist on the
				// node.
				node.Attributes[tb.Name].Value = tb.Text;
			}
		}

		private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			var slider = (Slider)sender;
			var node = (XmlNode)slider.Tag;
			var type = node.Attributes["type"].Value;
			if (type == "int")
			{
				// Adding 0.4 before truncating rounds up only from a fraction of 0.6: 2.6 gives 3,
				// 2.55 gives 2. The value only lands in the node; the parent is not called.
				int val = (int)(slider.Value + 0.4);
				node.InnerText = val.ToString();
			}
			else
			{
				// Invariant culture keeps the text readable by the invariant TryParse in AddItem.
				node.InnerText = slider.Value.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			}
		}

		private void speed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			var slider = (Slider)sender;
			var node = (XmlAttribute)slider.Tag;
			double speed = slider.Value;

			// Values at or below 0.01 are ignored, which keeps the division away from zero; e.g.
			// 2.5 stores duration 400.
			if (speed > 0.01)
			{
				int pix = (int)(1000 / speed);
				node.Value = pix.ToString();

				var type = node.OwnerElement.Attributes["type"].Value;

				// Color animations refresh through their brush; double and dash animations through
				// UpdateAnimation.
				if (type == "ColorAnimation")
				{
					AnimatedBrush ab = _parent.AnimatedBrush(node.OwnerElement.Name);
					ab.Update(node.OwnerElement);
					_parent.UpdateAnimatedGradient(ab, false);
				}
				else
				{
					_parent.UpdateAnimation(node.OwnerElement);
				}
			}
		}

		private void rb_Checked(object sender, RoutedEventArgs e)
		{
			RadioButton rb = (RadioButton)sender;
			var node = (XmlNode)rb.Tag;
			// Checked fires only for the newly selected button, whose label becomes the node text.
			node.InnerText = (string)rb.Content;
		}

	}
}

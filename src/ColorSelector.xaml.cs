/*
 * Lists the named WPF colours in a window. Choosing one stores its name in Color and closes the
 * window.
 */
namespace IconCtrl
{
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

	/// <summary>
	/// Interaction logic for ColorSelector.xaml
	/// </summary>
	public partial class ColorSelector : Window
	{
		List<string> _colornames = new List<string>();

		public ColorSelector()
		{
			InitializeComponent();
			_colornames = new List<string>();
			Loaded += new RoutedEventHandler(ColorSelector_Loaded);
		}

		public string Color { get; set; }

		private void ColorSelector_Loaded(object sender, RoutedEventArgs e)
		{
			// color names
			PropertyInfo[] infos = typeof(Colors).GetProperties();
			// _colornames is filled in the same order as this array, so SelectedIndex indexes
			// both.
			ColorList.ItemsSource = infos;
			foreach (PropertyInfo info in infos)
			{
                Color color = (Color)info.GetValue(null, null);
				_colornames.Add(info.Name);
			}
		}

		private void ColorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var view = (ListView)sender;
			var ind = view.SelectedIndex;
			// An index of -1 (nothing selected) leaves Color unchanged, but the window still
			// closes.
			if (ind >= 0)
				Color = _colornames[ind];
			Close();
		}

		public void Reset()
		{
			ColorList.SelectedItem = null;
		}
	}
}

/*
 * Hosts a panel whose combo box picks an anchor; each selection with a valid index goes to the
 * IconCtrl together with the Direction check box state.
 */
namespace IconCtrl
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
    using System.Windows.Media.Effects;

	/// <summary>
	/// Interaction logic for AnchorSelector.xaml
	/// </summary>

	public partial class AnchorSelector : UserControl
	{
        private IconCtrl _ctrl;

        public AnchorSelector(IconCtrl ctrl)
        {
            _ctrl = ctrl;
			this.InitializeComponent();
		}

        private void AnchorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            // SelectedIndex is -1 when the selection is cleared, and that case is skipped.
            if (cb.SelectedIndex >= 0)
            {
                _ctrl.AnchorSelected(cb.SelectedIndex, Direction.IsChecked.Value);
            }
        }
	}
}

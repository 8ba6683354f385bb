using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace IconCtrl
{
  // ################ Arrow 矢印線分 ################
  public class Arrow : Line
  {
    /// <summary>
    /// An Arrow is a Line that Refresh styles from the arrow pallet strings.
    /// </summary>
    public Arrow(UIElement elem) : base(elem)
    {
    }
  } // class Arrow : Line
}

/*
 * Shows a small draggable marker: a blue eight-point star over a larger transparent square, placed
 * through a translate transform. Render must run before Relocate, Move or EndMove, because it
 * creates the transform they change. A mouse press starts a drag only if the parent's DragCursor
 * accepts this marker. While the drag runs, Move moves a working position in _x0/_y0 and the
 * transform, and _x/_y keep the start point. EndMove then returns the total offset and commits the
 * working position.
 */
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

namespace IconCtrl
{
    public class Cursor : BaseObj
    {
        private IconCtrl _parent;

        private double _x;
        private double _y;
        private double _x0;
        private double _y0;

        private TranslateTransform _tform;
        private System.Windows.Shapes.Rectangle _back;

        private bool _indrag;

        public Cursor(double x, double y, IconCtrl parent)
        {
            _x = x;
            _y = y;
            _parent = parent;

            this.MouseDown += Cursor_MouseDown;
        }

        void Cursor_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A second press during a drag is ignored, so the working position is not reset to the
            // start point partway through.
            if (_indrag) return;
            if (_parent.DragCursor(this))
            {
                _x0 = _x;
                _y0 = _y;
                _indrag = true;
            }
        }

        public void Render(bool visible)
        {
            this.ToolTip = "Cursor";

            // Only the third transform changes the position; the first translate and the scale are
            // identity and leave it as is.
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(new TranslateTransform(0, 0));
            tg.Children.Add(new ScaleTransform(1, 1));
            tg.Children.Add((_tform = new TranslateTransform(_x, _y)));
            this.RenderTransform = tg;

            // background
            _back = new System.Windows.Shapes.Rectangle();
            // The transparent 12 by 12 square, offset by -6, is centred on the origin and gives a
            // wider hit area than the thin star. A Transparent brush, unlike a null one, still
            // takes mouse hits.
            Canvas.SetTop(_back, -6);
            Canvas.SetLeft(_back, -6);
            _back.Width = 12;
            _back.Height = 12;
            _back.Fill = Brushes.Transparent;
            this.Children.Add(_back);

            System.Windows.Shapes.Polygon pg = new System.Windows.Shapes.Polygon();
            pg.Fill = Brushes.Blue;
            // The points form a star whose arms reach 6 units along each axis and are pinched to 1
            // unit on the diagonals.
            pg.Points.Add(new Point(-6, 0));
            pg.Points.Add(new Point(-1, 1));
            pg.Points.Add(new Point(0, 6));
            pg.Points.Add(new Point(1, 1));
            pg.Points.Add(new Point(6, 0));
            pg.Points.Add(new Point(1, -1));
            pg.Points.Add(new Point(0, -6));
            pg.Points.Add(new Point(-1, -1));
            this.Children.Add(pg);

            if (!visible) this.Visibility = Visibility.Collapsed;


            // A z-index of 120 draws the marker above sibling elements that have lower z-indexes.
            Panel.SetZIndex(this, 120);
        }

        public void Relocate(double x, double y)
        {
            // The transform and the stored position change together, so the next drag starts from
            // where the marker is drawn.
            _tform.X = x;
            _tform.Y = y;
            _x = x;
            _y = y;
        }

        public override void Move(double dx, double dy)
        {
            // Example: a drag from (10,10) with Move(2,0) called twice puts _x0 at 14 and the
            // transform at 14, while _x stays 10.
            _x0 += dx;
            _y0 += dy;
            _tform.X = _x0;
            _tform.Y = _y0;
            base.Move(dx, dy);
        }

        public void EndMove(out double dx, out double dy)
        {
            _indrag = false;
            // In the example above this gives dx = 14 - 10 = 4. The value is computed before
            // Relocate overwrites _x.
            dx = _x0 - _x;
            dy = _y0 - _y;
            Relocate(_x0, _y0);
            _x0 = 0;
            _y0 = 0;
        }
    }
}

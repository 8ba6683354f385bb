/*
 * Moves a selected port onto the nearest point of the icon's outline. GenGeometry collects the
 * geometry of all elements except ports, going one level into layers, and Selected builds it once
 * and reuses it until Reset. MovePort casts a horizontal and a vertical line through the pointer,
 * intersects each with the widened outline and keeps the closest crossing, then sets the port's
 * side from whether that crossing lies nearer the low or high end of the crossings on its line.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Controls;
namespace IconCtrl
{
    //used to support "auto locate port" functionality 
    public class PortLocator
    {
        private Canvas _panel;       //the containing canvas
        private System.Windows.Shapes.Path m_path;        //for hit test
        private Port m_port;        //port to move
        private Pen m_pen;          //pen to use
        private TransformGroup m_transformgroup;    //the transform to use    
        private bool _generated;    //whether the geometry has been generated
        //constructor
        public PortLocator(Canvas root)
        {
            _panel = root;
            //the pen with which to widen the path
            m_pen = new Pen(Brushes.Black, .1);
         }
        //reset the locator
        public void Reset()
        {
            _generated = false;
        }
        //get the port on which to operate
        public void Selected(Port port)
        {
            // Selected must run before MovePort, because it supplies the port that MovePort moves.
            if (!_generated)
            {
                GenGeometry();
                _generated = true;
            }
            m_port = port;
        }
        //move the port to the nearest outline position found for p
        public void MovePort(Point p)
        {
            // mindelta is shared by both scans, so the vertical scan succeeds only with a crossing
            // closer than the horizontal one; when it succeeds it wins. Crossings 1000 or more
            // units away are ignored.
            double mindelta = 1000;
            bool tempside;
            bool yvalue;
            double x, y;
            x = p.X;
            y = p.Y;
            bool found = GetIntersection(-1000, p.Y, 1000, p.Y, ref x, out tempside, false, ref mindelta);
            bool found1 = GetIntersection (p.X, 1000, p.X, -1000, ref y, out yvalue, true, ref mindelta);
            if (found1 || found)
            {
                if (found1)
                {
                    m_port.Move(p.X, y);
                    // Side 3 (up) when the crossing is nearer the smallest y, else side 4.
                    m_port.AccessSide = yvalue ? 3 : 4;
                }
                else if (found)
                {
                    m_port.Move(x, p.Y);
                    m_port.AccessSide = tempside ? 1 : 2;
                }
            }
        }
        private bool GetIntersection(double x1, double y1, double x2, double y2, ref double p, out bool side, bool ypos, ref double mindelta)
        {
            side = false;
            LineGeometry line = new LineGeometry();
            line.StartPoint = new Point(x1, y1);
            line.EndPoint = new Point(x2, y2);
            // Both shapes are widened by the thin pen so that the line and the outline overlap as
            // small areas; each crossing becomes one figure.
            PathGeometry wider = m_path.Data.GetWidenedPathGeometry(m_pen);
            wider.Transform = m_transformgroup;
            PathGeometry widerLine = line.GetWidenedPathGeometry(m_pen);
            CombinedGeometry cg = new CombinedGeometry(GeometryCombineMode.Intersect, wider, widerLine);
            PathGeometry geoPath = cg.GetFlattenedPathGeometry();
            if (geoPath.Figures.Count == 0) return false;
            double result = double.NaN;
            double minpos = 1000;
            double maxpos = -1000;
            for (int i = 0; i < geoPath.Figures.Count; i++)
            {
                PathFigure pf = geoPath.Figures[i];
                PathGeometry pg = new PathGeometry(new PathFigure[] { pf });
                Rect bounds = pg.Bounds;
                double tryback;
                if (ypos)
                {
                    tryback = bounds.Top;
                }
                else
                {
                    tryback = bounds.Left;
                }
                // minpos and maxpos track the extreme crossings, and the crossing nearest to p
                // within mindelta is chosen.
                if (tryback > maxpos) { maxpos = tryback; }
                if (tryback < minpos) { minpos = tryback; }
                if (Math.Abs(tryback - p) < mindelta)
                {
                    result = tryback;
                    mindelta = Math.Abs(tryback - p);
                }
             }
            if (double.IsNaN(result)) return false;
            p = result;
            // For example, with crossings at x = -40 and 60 and p = 50, the result is 60, which is
            // nearer the maximum, so side is false and the port gets side 2.
            side = (Math.Abs(result - minpos) < Math.Abs(result - maxpos));
            return true;            
        }
        //generate m_path that contains all elements geometry
        public void GenGeometry()
        {
            GeometryGroup gg = new GeometryGroup();
            // Uses the panel's render transform so that the outline lies in the same coordinates
            // as the pointer positions.
            gg.Transform = _panel.RenderTransform;
            //recursively add all geometry
            GenCanvasGeometry(_panel, gg);
            m_path = new System.Windows.Shapes.Path();
            m_path.Stroke = Brushes.Red;
            m_path.StrokeThickness = 1;
            m_path.Data = gg;

        }
        //add path to _panel
        public void ShowPath()
        {
            // Shows the collected outline as a red stroked path on the panel.
            _panel.Children.Add(m_path);
        }
        private void GenCanvasGeometry(Canvas root, GeometryGroup gg)
        {
            foreach (UIElement o in root.Children)
            {
                // Ports are skipped so that a port's own arrow is never taken as part of the
                // outline.
                if (o is Port) continue;
                if (o is Layer)
                {
                    Layer layer = (Layer)o;
                    foreach (UIElement o1 in layer.Children)
                    {
                        if (o1 is Element)
                        {
                            Element element = (Element)o1;
                            element.GenGeometry(gg);
                        }
                    }
                    continue;
                }
                if (o is Element)
                {
                    Element element = (Element)o;
                    element.GenGeometry(gg);
                }
           }
        }
    }
}

/*
 * Draws an arrowhead as a four-point polygon placed by a rotate, scale and translate transform
 * group, and writes it out either as XAML or as a short XML element. One constructor builds it
 * from line coordinates and a color string; the other takes over the polygon and transform of a
 * canvas in the form GenXaml writes. Every method that touches the transform relies on rotation,
 * scale and translation sitting at indexes 0, 1 and 2. The color and scale are also kept as
 * strings so they can be written back as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace IconCtrl {
    /// <summary>
    /// Arrow head, the global object is rotated, scaled and translated.
    /// </summary>
    public class ArrowHead : BaseObj {
        private System.Windows.Shapes.Polygon _polygon;
        private bool _start;
        /// <summary>
        /// Either a color name, or a value starting with '@' whose remainder is an XPath the fill
        /// is bound to.
        /// </summary>
        private string _color;
        /// <summary>
        /// Scale kept as invariant-culture text, e.g. "1.5", parsed whenever a number is needed.
        /// </summary>
        private string _scale;

        public ArrowHead(double x, double y, double x2, double y2,
            string color, bool bStart) {
            _start = bStart;
            _color = color;
            _polygon = new System.Windows.Shapes.Polygon();
            // The tip sits at the origin and the body extends toward positive x, so after rotation
            // the body points toward (x2, y2) and the tip lands on (x, y).
            _polygon.Points.Add(new Point(0, 0));
            _polygon.Points.Add(new Point(10, -5)); // Default length: 10 pixels (the default shape is 10x10)
            _polygon.Points.Add(new Point(5, 0));
            _polygon.Points.Add(new Point(10, 5));
            SolidColorBrush brush = new SolidColorBrush();
            // A leading '@' makes the fill follow an XPath binding on the data context instead of
            // a fixed color; "Default" is drawn as black.
            if (color[0] == '@') {
                Binding binding = new Binding();
                binding.XPath = color.Substring(1);
                BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty, binding);
            }
            else {
                if (color == "Default") {
                    color = "Black";
                }

                brush.Color = ColorFromString(color);
            }
            _polygon.Fill = brush;
            this.Children.Add(_polygon);

            // Compute the rotation angle
            double angle = Math.Atan2(y2 - y, x2 - x) * 180 / Math.PI;
            // Children apply in order rotate, scale, translate, and other methods reach them by
            // index. For example (x, y) = (0, 0) and (x2, y2) = (0, 10) give atan2(10, 0) = 90
            // degrees.
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(new RotateTransform(angle));
            tg.Children.Add(new ScaleTransform(1, 1)); // Defaults to identity, will be changed later
            tg.Children.Add(new TranslateTransform(x, y));
            this.RenderTransform = tg;

            _scale = "1"; // Default value
        }

        /// <summary>
        /// Adopts the first child of a canvas as the polygon, together with the canvas's render
        /// transform.
        /// </summary>
        public ArrowHead(Canvas cv, bool bStart)
        {
            _start = bStart;

            _polygon = cv.Children[0] as System.Windows.Shapes.Polygon;

            // Removed from the canvas first, since a WPF element can have only one visual parent.
            cv.Children.Remove(_polygon);
            this.Children.Add(_polygon);

            this.RenderTransform = cv.RenderTransform;

            // The fill's string form becomes the stored color, so an arrow loaded this way writes
            // that text back rather than a name or '@' binding.
            _color = _polygon.Fill.ToString();
            
            TransformGroup tg = this.RenderTransform as TransformGroup;
            if (tg.Children[1] is ScaleTransform)
            {
                _scale = (tg.Children[1] as ScaleTransform).ScaleX.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
            else
            {
                _scale = "1";
            }
        }

        public string Scale
        {
            get { return _scale; }
        }

        /// <summary>
        /// Move the arrow head.
        /// </summary>
        public void Move(double x, double y, double x2, double y2) {
            // Only rotation and translation change; the scale at index 1 is left as it was.
            double angle = Math.Atan2(y2 - y, x2 - x) * 180 / Math.PI;

            TransformGroup tg = (TransformGroup) this.RenderTransform;
            ((RotateTransform)tg.Children[0]).Angle = angle;
            ((TranslateTransform) tg.Children[2]).X = x;
            ((TranslateTransform) tg.Children[2]).Y = y;
        }


        /// <summary>
        /// Change the color of the arrow.
        /// </summary>
        public void ChangeColor(Brush color) {
            // Sets the fill directly and leaves _color unchanged, so GenXaml still writes the
            // previous color string unless bCurrent is set.
            _polygon.Fill = color;
        }

        public void ChangeColor(string color) {
            _color = color;
            SolidColorBrush brush = new SolidColorBrush();

            if (color[0] == '@') {
                Binding binding = new Binding();
                binding.XPath = color.Substring(1);
                BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty, binding);
            }
            else {
                if (color == "Default") {
                    color = "Black";
                }

                brush.Color = ColorFromString(color);
            }
            _polygon.Fill = brush;
        }

        /// <summary>
        /// Scales uniformly; the value is parsed with the invariant culture, so "1.5" is read the
        /// same whatever the system locale.
        /// </summary>
        public void ChangeSize(string value)
        {
            _scale = value;
            double scale = double.Parse(_scale, CultureInfo.InvariantCulture.NumberFormat);

            TransformGroup tg = this.RenderTransform as TransformGroup;

            ScaleTransform st = tg.Children[1] as ScaleTransform;
            st.ScaleX = scale;
            st.ScaleY = scale;
        }

        /// <summary>
        /// Adds 0.1 and truncates: 1.95 gives 2, 1.5 gives 1 and 0.5 gives 0.
        /// </summary>
        public int GetSize()
        {
            double scale = double.Parse(_scale, CultureInfo.InvariantCulture.NumberFormat);
            return (int) (scale + 0.1);
        }

        /// <summary>
        /// With bCurrent the supplied line color is written instead of the arrow's own color.
        /// </summary>
        public string GenXaml(bool bCurrent, string linecolor)
        {
            TransformGroup tg = this.RenderTransform as TransformGroup;

            string color = "";
            if (bCurrent)
            {
                color = linecolor;
            }
            else if (_color.StartsWith("@"))
            {
                color = "{Binding XPath=" + _color.Substring(1) + "}";
            }
            else
            {
                color = _color;
            }

            // The Tag marks the end, and the layout matches what the canvas constructor reads: the
            // polygon as the canvas's first child and the scale at transform index 1.
            string s = "<Canvas Tag=\"" + (_start ? "ArrowAtStart" : "ArrowAtEnd") + "\">";

            s += "<Canvas.RenderTransform>";
            s += "<TransformGroup>";

            s += "<RotateTransform Angle=\"" + ((RotateTransform)tg.Children[0]).Angle.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
            s += "<ScaleTransform ScaleX=\"" + _scale + "\" ScaleY=\"" + _scale + "\"/>";
            s += "<TranslateTransform X=\"" + ((TranslateTransform)tg.Children[2]).X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Y=\"" +
                ((TranslateTransform)tg.Children[2]).Y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";

            s += "</TransformGroup>";
            s += "</Canvas.RenderTransform>";

            // Same points as the constructor, so a reloaded arrow has the same shape.
            s += "<Polygon Fill=\"" + PropertyXaml(color) + "\" Points=\"0,0 10,-5 5,0 10,5\" />";

            s += "</Canvas>";
            return s;
        }

        /// <summary>
        /// Writes only which end, the angle and the scale; the position is not written.
        /// </summary>
        public string GenXmlText()
        {
            TransformGroup tg = this.RenderTransform as TransformGroup;

            string s = "<Arrow at=\"" + (_start ? "Start" : "End") + "\" ";

            s += "angle=\"" + ((RotateTransform)tg.Children[0]).Angle.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            s += "scale=\"" + _scale + "\" ";
            s += "/>";

            return s;
        }

        /// <summary>
        /// Copies values from a saved canvas node onto the live transforms by element name; child
        /// elements other than the three transform kinds are skipped.
        /// </summary>
        public void Update(XmlNode root)
        {
            TransformGroup tg = this.RenderTransform as TransformGroup;

            XmlNode xn = root.SelectSingleNode("Canvas.RenderTransform/TransformGroup");

            foreach (XmlNode node in xn.ChildNodes)
            {
                switch (node.Name)
                {
                    case "RotateTransform":
                        ((RotateTransform)tg.Children[0]).Angle = GetDouble(node, "Angle");
                        break;
                    case "ScaleTransform":
                        // The stored scale string and the live ScaleTransform change together.
                        ChangeSize(GetString(node, "ScaleX"));
                        break;
                    case "TranslateTransform":
                        ((TranslateTransform)tg.Children[2]).X = GetDouble(node, "X");
                        ((TranslateTransform)tg.Children[2]).Y = GetDouble(node, "Y");
                        break;
                }
            }
        }
    }
}

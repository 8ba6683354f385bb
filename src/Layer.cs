/*
 * A canvas layer that adds itself to a parent canvas and holds a list of elements. Its visibility
 * is bound to an XPath under /Attributes in the data context. Layers of type 1 or 2 are shifted
 * down by Relative, both when drawn after Setup and when GetField widens the caller's running
 * bounds by the box around its elements.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace IconCtrl
{
    public class Layer : Canvas
    {
        private List<Element> _elements;
        private int _type;
        private Canvas _parent;
        private double _relative;
        private double _repeat;
        private string _visibility = "";

        public Layer(Canvas parent)
        {
            _parent = parent;
            // Adding itself here puts the layer in the parent's visual tree as soon as it is
            // built.
            parent.Children.Add(this);
            _elements = new List<Element>();
        }

        public List<Element> Elements => _elements;
        public int Type { get => _type; set => _type = value; }
        public double Relative { get => _relative; set => _relative = value; }
        public double Repeat { get => _repeat; set => _repeat = value; }

        public string visibility
        {
            get => _visibility;
            set
            {
                _visibility = value;

                // Set up binding to the XPath data
                var ibind = new Binding();
                // The binding has no Source, so it resolves against the inherited DataContext; a
                // value of Shown gives the path /Attributes/Shown.
                ibind.XPath = "/Attributes/" + _visibility;
                this.SetBinding(Canvas.VisibilityProperty, ibind);
            }
        }

        public string growthmoniker { get; set; }
        public string labelinfo { get; set; }

        public void Setup()
        {
            // Create a vertical translate transform for layers of type 1 or 2
            if (_type == 1 || _type == 2)
            {
                this.RenderTransform = new TranslateTransform(0, _relative);
            }
        }

        public void GetField(ref double minx0, ref double miny0, ref double maxx0, ref double maxy0)
        {
            // With no elements these start values stay, so caller bounds that already lie inside
            // them are not widened.
            double minx = 1e+10;
            double miny = 1e+10;
            double maxx = -1e+10;
            double maxy = -1e+10;

            foreach (var el in Elements)
            {
                // The element takes its arguments as min x, max x, min y, max y, which is not this
                // method's order.
                el.GetField(ref minx, ref maxx, ref miny, ref maxy);
            }

            if (_type == 1 || _type == 2)
            {
                // This applies the same vertical shift that Setup gives the render transform, so
                // the bounds match where the layer is drawn.
                miny += _relative;
                maxy += _relative;
            }
            if (minx < minx0)
            {
                minx0 = minx;
            }
            if (miny < miny0)
            {
                miny0 = miny;
            }
            if (maxx > maxx0)
            {
                maxx0 = maxx;
            }
            if (maxy > maxy0)
            {
                maxy0 = maxy;
            }
        }
    }
}

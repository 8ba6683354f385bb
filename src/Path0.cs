/*
 * Wraps a WPF Path as an element that keeps the path's source markup and its outline bounds. The
 * bounds drive corner handles and field extents. GetXml marks it as type Path with its point,
 * value and arrow options collapsed. GenXaml gives back the stored markup, not markup built from
 * the live path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using System.Windows.Markup;
using System.IO;

namespace IconCtrl
{  
    public class Path0 : Element
    {
        private Rect _rect;
        private string _xml;

        public Path0(System.Windows.Shapes.Path path, XmlNode node)
            : base(path)
        {
            // The markup is kept with a Generic tag, by which NewElement reads it back as a Path0,
            // whether or not it came with a namespace declaration.
            XmlElement copy = (XmlElement)node.CloneNode(true);
            // The node is cloned first, so setting Tag, which overwrites any existing value,
            // leaves the source node unchanged.
            copy.SetAttribute("Tag", "Generic");
            _xml = copy.OuterXml;
            // The outline bounds include every figure of the path data.
            PathGeometry pg = path.Data.GetOutlinedPathGeometry();
            _rect = pg.Bounds;
            // AddHandles uses slots 0 to 3 of the anchored list.
            this.InitializeAnchored(5);
        }

        public override void AddHandles()
        {
            // A path with no bounds gets no handles.
            if (_rect.IsEmpty)
            {
                return;
            }

            AddHandle("NW", _rect.Left, _rect.Top, _anchored[0], Anchor.Part1);
            AddHandle("NE", _rect.Right, _rect.Top, _anchored[1], Anchor.Part1);
            AddHandle("SW", _rect.Left, _rect.Bottom, _anchored[2], Anchor.Part1);
            AddHandle("SE", _rect.Right, _rect.Bottom, _anchored[3], Anchor.Part1);
        }

        /// <summary>
        /// Only widens the passed bounds by this path's rect, so callers seed them with extreme
        /// values.
        /// </summary>
        public override void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
        {
            if (_rect.Left < minx) minx = _rect.Left;
            if (_rect.Right > maxx) maxx = _rect.Right;
            if (_rect.Top < miny) miny = _rect.Top;
            if (_rect.Bottom > maxy) maxy = _rect.Bottom;
        }

        public override XmlNode GetXml(XmlDocument doc)
        {
            XmlNode node = base.GetXml(doc);
            AddAttribute(node, "type", "Path");

            AddAttribute(node, "pointactive", "Collapsed");
            AddAttribute(node, "valueactive", "Collapsed");
            AddAttribute(node, "arrowactive", "Collapsed");

            return node;
        }

        public override string GenXaml(bool bCurrent, bool ResolveAnchor, double offx = 0, double offy = 0, bool independent = false)
        {
            // Drops the presentation namespace declaration, which the layer's Canvas gives; bCurrent,
            // anchors and offsets have no effect.
            string v = _xml.Replace("xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"", "");
            return v;
        }

    }
}

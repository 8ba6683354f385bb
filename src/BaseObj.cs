/*
 * Base canvas for icon objects: it installs a translation transform, supplies default base-point
 * and move behaviour for subclasses to override, and collects shared helpers for reading and
 * writing XML attributes, parsing colors and building looping DoubleAnimations. Numeric reads use
 * the invariant culture and return 0 or null for absent attributes, so callers get defaults rather
 * than exceptions when a value is missing.
 */
namespace IconCtrl
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Xml;

    public class BaseObj : Canvas
    {
        /// <summary>
        /// Subclasses such as Anchor replace this group in Render; its translation is what Move
        /// resets.
        /// </summary>
        public BaseObj()
        {
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(new TranslateTransform(0, 0));
            RenderTransform = tg;
        }

        /// <summary>
        /// Without an override the base point is the origin.
        /// </summary>
        public virtual void GetBasePoint(out double x, out double y)
        {
            x = 0;
            y = 0;
        }

        /// <summary>
        /// Resets the translation at index 0 of the transform group, or at index 2 for a Group, to
        /// zero. The casts require RenderTransform to be a TransformGroup whose child at that index
        /// is a TranslateTransform.
        /// </summary>
        public virtual void Move(double dx, double dy)
        {
            TransformGroup tg = (TransformGroup)RenderTransform;
            int iTrans = (this is Group) ? 2 : 0;
            TranslateTransform tform = (TranslateTransform)tg.Children[iTrans];
            tform.X = 0;
            tform.Y = 0;
        }

        /// <summary>
        /// Reads from and to (converted through Calc when a conversion is given), a duration in
        /// milliseconds and autoreverse from the node, targets the element registered under
        /// registername and repeats forever. Begin with controllable true lets later Pause, Resume
        /// and Remove calls given the same parent reach it. From 0 to 10 over 500 with autoreverse
        /// cycles 0 to 10 to 0 each second.
        /// </summary>
        protected void SetAnimation(IconCtrl parent, string registername, Storyboard storyboard, DependencyProperty property, XmlNode node, string conversion)
        {
            DoubleAnimation daAnimation = new DoubleAnimation();
            string from = node.Attributes["from"].Value;
            string to = node.Attributes["to"].Value;

            if (!String.IsNullOrEmpty(conversion))
            {
                var calc = new Calc();
                from = (string)calc.Convert(from, null, conversion, null);
                to = (string)calc.Convert(to, null, conversion, null);
            }

            // Parsed with the invariant culture, so Calc's output must use a decimal point, as in
            // '1.5'.
            daAnimation.From = Double.Parse(from, CultureInfo.InvariantCulture.NumberFormat);
            daAnimation.To = Double.Parse(to, CultureInfo.InvariantCulture.NumberFormat);
            daAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(Int32.Parse(node.Attributes["duration"].Value)));
            daAnimation.AutoReverse = Boolean.Parse(node.Attributes["autoreverse"].Value);
            daAnimation.RepeatBehavior = RepeatBehavior.Forever;
            Storyboard.SetTargetName(daAnimation, registername);
            Storyboard.SetTargetProperty(daAnimation, new PropertyPath(property));

            storyboard.Children.Add(daAnimation);
            storyboard.Begin(parent, true);
            // Paused right after starting unless the node has run="true".
            if (node.Attributes["run"] == null || !Boolean.Parse(node.Attributes["run"].Value))
            {
                storyboard.Pause(parent);
            }
        }

        protected string PropertyXaml(string property)
        {
            string sXaml = "";
            if (property.StartsWith("@"))
            {
                sXaml = "{Binding XPath=" + property.Substring(1) + "}";
            }
            else if (property == "Default")
            {
                sXaml = "{Binding XPath=Color}";
            }
            else
            {
                sXaml = property;
            }
            return sXaml;
        }

        /// <summary>
        /// Creates the attribute without a namespace when missing and overwrites it otherwise, so
        /// repeated saves never duplicate attributes.
        /// </summary>
        protected void AddAttribute(XmlNode node, string name, string value)
        {
            XmlAttribute attrib = node.Attributes[name];
            if (attrib == null)
            {
                attrib = node.OwnerDocument.CreateAttribute(name);
                node.Attributes.Append(attrib);
            }
            attrib.Value = value;
        }

        /// <summary>
        /// Always appends a new child, even when one with that name already exists.
        /// </summary>
        protected void AddElement(XmlNode node, string name, string value)
        {
            XmlElement element = node.OwnerDocument.CreateElement(name);
            element.InnerText = value;
            node.AppendChild(element);
        }

        /// <summary>
        /// Returns null when the attribute is absent, so callers can tell missing from empty.
        /// </summary>
        protected string GetString(XmlNode node, string attrib)
        {
            if (node.Attributes[attrib] != null)
            {
                return node.Attributes[attrib].Value;
            }
            return null;
        }

        /// <summary>
        /// Returns 0 when absent; a present but malformed value makes Double.Parse throw.
        /// </summary>
        protected double GetDouble(XmlNode node, string attrib)
        {
            double val = 0;
            if (node.Attributes[attrib] != null)
            {
                val = Double.Parse(node.Attributes[attrib].Value, CultureInfo.InvariantCulture.NumberFormat);
            }
            return val;
        }

        /// <summary>
        /// Returns 0 when absent or unparsable, because TryParse sets val to 0 on failure.
        /// </summary>
        protected int GetInt(XmlNode node, string attrib)
        {
            int val = 0;
            if (node.Attributes[attrib] != null)
            {
                Int32.TryParse(node.Attributes[attrib].Value, out val);
            }
            return val;
        }

        /// <summary>
        /// Strings not starting with '#' go through ColorConverter, such as named colors; nine
        /// characters are read as '#AARRGGBB' with alpha first, and any other '#' string as
        /// '#RRGGBB' with full alpha. '#80FF0000' gives half-transparent red. An empty string
        /// throws at color[0].
        /// </summary>
        protected Color ColorFromString(string color)
        {
            if (color[0] != '#')
            {
                return (Color)ColorConverter.ConvertFromString(color);
            }
            byte a, r, g, b;
            if (color.Length == 9)
            {
                a = Byte.Parse(color.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                r = Byte.Parse(color.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
                g = Byte.Parse(color.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
                b = Byte.Parse(color.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
                return Color.FromArgb(a, r, g, b);
            }
            else
            {
                r = Byte.Parse(color.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                g = Byte.Parse(color.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
                b = Byte.Parse(color.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
                return Color.FromRgb(r, g, b);
            }

        }
    }
}

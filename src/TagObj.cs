/*
 * Base for drawn objects whose visibility can follow a named attribute in the data context. The
 * visibility map is kept as text, empty for none, "path" or "path[parameter]". SetVisibility turns
 * it into a binding on this object, SaveVisibility turns it into a XAML attribute, and MatchItem
 * gives subclasses the position of a value among matching XML nodes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;

namespace IconCtrl {
    public class TagObj : BaseObj {
        protected string _visibilitymap = "";

        public TagObj() { }

        /// <summary>
        /// Rebuilds the visibility map from an existing binding, in the form "path" or
        /// "path[parameter]" when a converter is set, and binds this object in its place.
        /// </summary>
        public TagObj(UIElement element) {
            // Only a Visibility binding matters here; an element without one leaves the map empty
            // and this object unbound.
            Binding binding = BindingOperations.GetBinding(element, UIElement.VisibilityProperty);
            if (binding != null) {
                if (binding.Converter == null) {
                    _visibilitymap = binding.XPath;
                }
                else {
                    // The converter parameter is cast to string, so a binding with a non-string
                    // parameter throws InvalidCastException.
                    _visibilitymap = binding.XPath + "[" + (string)binding.ConverterParameter + "]";
                }
                // The binding moves to this wrapper, which SetVisibility binds from now on, so the
                // element does not keep following the old map.
                BindingOperations.ClearBinding(element, UIElement.VisibilityProperty);
                SetVisibility();
            }
        }

        public virtual void TagAnchor(string id, Anchor anchor, bool reversedirection) {
        }

        /// <summary>
        /// Returns the index of the first node whose text equals value; with no match it returns
        /// the node count, e.g. 3 for three nodes.
        /// </summary>
        protected int MatchItem(XmlDocument doc, string element, string value) {
            XmlNodeList nl = doc.DocumentElement.SelectNodes(element);
            int item = 0;
            foreach (XmlNode xn in nl) {
                if (xn.InnerText == value) {
                    break;
                }
                item++;
            }
            return item;
        }

        public void ChangeVisibility(string value) {
            // "----" and "None" both clear the map, which removes any visibility binding.
            if (value == "----" || value == "None") {
                _visibilitymap = "";
            }
            else {
                _visibilitymap = value;
            }
            SetVisibility();
        }

        protected virtual void SetVisibility() {
            if (String.IsNullOrEmpty(_visibilitymap)) {
                Binding bd0 = BindingOperations.GetBinding(this, UIElement.VisibilityProperty);
                if (bd0 != null) {
                    BindingOperations.ClearBinding(this, UIElement.VisibilityProperty);
                }
            }
            else {
                string targetname;
                string convertervalue;

                Binding bd1 = new Binding();
                // "Mode[2]" gives the XPath "/Attributes/Mode" with converter parameter "2"; the
                // ']' must follow the '['.
                if (_visibilitymap.Contains('[')) {
                    int i0 = _visibilitymap.IndexOf('[');
                    int i1 = _visibilitymap.IndexOf(']');
                    targetname = _visibilitymap.Substring(0, i0);
                    convertervalue = _visibilitymap.Substring(i0 + 1, i1 - i0 - 1);
                    bd1.XPath = "/Attributes/" + targetname;
                    bd1.Converter = new EnumCalc();
                    bd1.ConverterParameter = convertervalue;
                }
                else {
                    bd1.XPath = "/Attributes/" + _visibilitymap;
                }

                this.SetBinding(UIElement.VisibilityProperty, bd1);
            }
        }

        protected string SaveVisibility() {
            if (String.IsNullOrEmpty(_visibilitymap)) {
                return "";
            }

            string targetname;
            string convertervalue;
            if (_visibilitymap.Contains('[')) {
                int i0 = _visibilitymap.IndexOf('[');
                int i1 = _visibilitymap.IndexOf(']');
                targetname = _visibilitymap.Substring(0, i0);
                convertervalue = _visibilitymap.Substring(i0 + 1, i1 - i0 - 1);

                // Written without the "/Attributes/" prefix that SetVisibility adds, e.g.
                // "Mode[2]" becomes XPath=Mode with ConverterParameter=2.
                return "Visibility=\"{Binding XPath=" + targetname + ",Converter={StaticResource EnumCalc},ConverterParameter=" + convertervalue + "}\"";
            }
            else {
                return "Visibility=\"{Binding XPath=" + _visibilitymap + "}\"";
            }
        }
    }
}

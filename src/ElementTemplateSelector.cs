/*
 * Maps XML layout nodes to data templates. Group nodes use GroupTemplate. Element nodes are split
 * by their type attribute into a text-entry template, a shared text template and a generic element
 * template. Nodes with any other name get no template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace IconCtrl
{
    public class ElementTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            XmlNode node = (XmlNode)item;
            if (node.Name == "Group")
            {
                return element.FindResource("GroupTemplate") as DataTemplate;
            }
            else if (node.Name == "Element")
            {
                // Element nodes are expected to carry a type attribute; if it is absent, reading
                // Value throws.
                if (node.Attributes["type"].Value == "TextBox")
                {
                    return element.FindResource("TextEntryTemplate") as DataTemplate;
                }
                else if (node.Attributes["type"].Value == "Text")
                {
                    return element.FindResource("TextTemplate") as DataTemplate;
                }
                else if (node.Attributes["type"].Value == "Viewbox")
                {
                    return element.FindResource("TextTemplate") as DataTemplate;
                }
                else
                {
                    return element.FindResource("ElementTemplate") as DataTemplate;
                }
            }
            // Reached only for nodes named neither Group nor Element.
            return null;
        }
    }
}

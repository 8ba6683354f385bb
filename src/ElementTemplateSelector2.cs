/*
 * Routes Group and Element nodes by name and type attribute to the 2-suffixed resources. TextBox
 * elements are the exception and still use the unsuffixed TextEntryTemplate. Nodes with other
 * names get null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace IconCtrl
{
    public class ElementTemplateSelector2 : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            XmlNode node = (XmlNode)item;
            if (node.Name == "Group")
            {
                return element.FindResource("GroupTemplate2") as DataTemplate;
            }
            if (node.Name == "Element")
            {
                // Element nodes are expected to carry a type attribute; if it is absent, reading
                // Value throws.
                if (node.Attributes["type"].Value == "TextBox")
                {
                    return element.FindResource("TextEntryTemplate") as DataTemplate;
                }
                else if (node.Attributes["type"].Value == "Text")
                {
                    return element.FindResource("TextTemplate2") as DataTemplate;
                }
                else if (node.Attributes["type"].Value == "Viewbox")
                {
                    return element.FindResource("TextTemplate2") as DataTemplate;
                }
                else
                {
                    return element.FindResource("ElementTemplate2") as DataTemplate;
                }
            }
            return null;
        }
    }
}

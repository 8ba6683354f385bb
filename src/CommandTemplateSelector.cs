/*
 * Picks a data template for an XML node by name. MenuItem nodes get the MenuTemplate resource and
 * every other node gets CommandTemplate, both looked up through the container's resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace IconCtrl
{
    public class CommandTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            // Items must be XmlNode instances; any other item makes this cast throw.
            XmlNode node = (XmlNode)item;
            if (node.Name == "MenuItem")
            {
                return element.FindResource("MenuTemplate") as DataTemplate;
            }
            else
            {
                return element.FindResource("CommandTemplate") as DataTemplate;
            }
        }
    }
}

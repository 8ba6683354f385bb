/*
 * Chooses EditTemplate for XML nodes that carry an Edit attribute and ModelTemplate for all
 * others. Both are resolved through the container's resource lookup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace IconCtrl
{
    public class EditTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            XmlNode node = (XmlNode)item;
            // Only the attribute's presence is tested, so an empty Edit value still selects
            // EditTemplate.
            if (node.Attributes["Edit"] != null)
            {
                return element.FindResource("EditTemplate") as DataTemplate;
            }
            else
            {
                return element.FindResource("ModelTemplate") as DataTemplate;
            }
        }
    }
}

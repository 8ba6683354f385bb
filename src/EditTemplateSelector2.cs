/*
 * Returns the EditTemplate2 resource for XML nodes that have an Edit attribute, whatever its
 * value, and ModelTemplate2 for all other nodes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace IconCtrl
{
    public class EditTemplateSelector2 : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The container is expected to be a FrameworkElement so that FindResource can search
            // its resources.
            FrameworkElement element = container as FrameworkElement;
            XmlNode node = (XmlNode)item;
            if (node.Attributes["Edit"] != null)
            {
                return element.FindResource("EditTemplate2") as DataTemplate;
            }
            else
            {
                return element.FindResource("ModelTemplate2") as DataTemplate;
            }
        }
    }
}

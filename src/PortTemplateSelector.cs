/*
 * Selects a port template from string flags on an XML node. The flags are checked in the order
 * inport, outport, biport, and each matches only the exact text True. Earlier flags win, so a node
 * marked True for both inport and outport gets InPortTemplate; a node with no match gets null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace IconCtrl
{
    public class PortTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            XmlNode node = (XmlNode)item;
            // inport is read for every node, and outport whenever inport is not True, so both must
            // exist; biport alone is checked for presence first.
            if (node.Attributes["inport"].Value == "True")
            {
                return element.FindResource("InPortTemplate") as DataTemplate;
            }
            else if (node.Attributes["outport"].Value == "True")
            {
                return element.FindResource("OutPortTemplate") as DataTemplate;
            }
            else if (node.Attributes["biport"] != null && node.Attributes["biport"].Value == "True")
            {
                return element.FindResource("BiPortTemplate") as DataTemplate;
            }
            return null;
        }
    }
}

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;

namespace IconExample
{
    /// <summary>
    /// A host for the icon editor: loads an icon file, forwards keys, and saves it on Ctrl+S.
    /// </summary>
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "icon.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            // The control's gradients and the icon file use this namespace under the prefix y.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("y", "urn:iconctrl");

            // What the control reads from its host before it loads.
            IconCtrl.IconCtrl ctrl = new IconCtrl.IconCtrl();
            ctrl.NSMGR = nsmgr;
            ctrl.UndoList = new ComboBox();
            ctrl.RedoList = new ComboBox();
            Grid field = new Grid();
            for (int i = 0; i < 4; i++)
            {
                field.ColumnDefinitions.Add(new ColumnDefinition());
            }
            ctrl.ParameterField = field;
            ctrl.ADSModelMap = new ComboBox();
            ctrl.Loaded += (sender, e) => ctrl.Load(doc.DocumentElement, nsmgr, false, null, null, null, null);

            // The control must sit in a ScrollViewer.
            ScrollViewer scroller = new ScrollViewer();
            scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            scroller.Content = ctrl;
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(field, Dock.Bottom);
            panel.Children.Add(field);
            panel.Children.Add(scroller);

            Window window = new Window();
            window.Title = "IconCtrl - " + file;
            window.Width = 800;
            window.Height = 600;
            window.Content = panel;
            window.KeyDown += (sender, e) =>
            {
                if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    ctrl.SaveIcon(doc.DocumentElement, nsmgr);
                    doc.Save(file);
                }
                else
                {
                    ctrl.KeyEvent(e);
                }
            };
            new Application().Run(window);
        }
    }
}

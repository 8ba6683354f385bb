/*
 * Sets up the icon editor's view and keeps its undo history. InitializeComponent builds a root
 * canvas whose RenderTransform is a group of a scale and a translate, holding grid, ruler and icon
 * canvases. Zoom replaces that scale, and SetupScale and SetupGrid redraw rulers and grid lines
 * from the canvas, so InitializeComponent must run first and the control must sit directly inside
 * a ScrollViewer. Edits are recorded as History entries on an undo list and moved to a redo list
 * and back by Undo and Redo, with group begin and end calls gathering entries into one
 * HistoryGroup. ImportXaml parses XAML fragments into elements and registers them with the current
 * layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Shapes;
using Shapes = System.Windows.Shapes;
using System.Windows.Media;
using System.Xml;
using System.IO;
using System.Globalization;

namespace IconCtrl
{
    /// <summary>
    /// Signature for handlers that receive an IconEditorEventArgs name and value pair.
    /// </summary>
    public delegate void IconEditorEventHandler(object sender, IconEditorEventArgs e);

    public partial class IconCtrl : UserControl
    {
        // build the layout: context menu and the drawing canvases
        public void InitializeComponent()
        {
            MenuItem zoomFitItem = new MenuItem();
            zoomFitItem.Header = "Zoom Fit";
            zoomFitItem.Click += ContextMenu_Click;
            zoomFitItem.Loaded += ContextMenu_Loaded;

            MenuItem zoomPreviousItem = new MenuItem();
            zoomPreviousItem.Header = "Zoom Previous";
            zoomPreviousItem.Click += ContextMenu_Click;
            zoomPreviousItem.Loaded += ContextMenu_Loaded;

            ContextMenu menu = new ContextMenu();
            menu.Items.Add(zoomFitItem);
            menu.Items.Add(zoomPreviousItem);
            this.ContextMenu = menu;
            this.Resources.Add("BackgroundMenu", menu);

            // the delete buttons of the parameter field
            FrameworkElementFactory cross = new FrameworkElementFactory(typeof(TextBlock));
            cross.SetValue(TextBlock.TextProperty, "X");
            cross.SetValue(TextBlock.BackgroundProperty, Brushes.Transparent);
            ControlTemplate deleteButton = new ControlTemplate(typeof(Button));
            deleteButton.VisualTree = cross;
            this.Resources.Add("DeleteButton", deleteButton);

            // names registered by anchors and animated brushes, for their storyboards
            NameScope.SetNameScope(this, new NameScope());

            RootPanel = new Canvas();
            TransformGroup transGroup = new TransformGroup();
            transGroup.Children.Add(new ScaleTransform());
            transGroup.Children.Add(new TranslateTransform());
            RootPanel.RenderTransform = transGroup;

            GridPanel = new Canvas();
            ScalePanel = new Canvas();
            IconPanel = new Canvas();
            RootPanel.Children.Add(GridPanel);
            RootPanel.Children.Add(ScalePanel);
            RootPanel.Children.Add(IconPanel);

            this.Content = RootPanel;
        }

        // zoom the current icon with mouse wheel
        private void Zoom(double ZoomIntoScale, Point p)
        {
            // Parent must be a ScrollViewer; the zoom is kept about the mouse point by moving its
            // scroll offsets.
            ScrollViewer scv = Parent as ScrollViewer;
            TransformGroup transGroup = (TransformGroup)this.RootPanel.RenderTransform;
            // transform keeps the pre-zoom ScaleTransform even after Children[0] is replaced
            // further down, so the offset math below still divides by the old factor.
            Transform transform = transGroup.Children[0];
            TranslateTransform tt = (TranslateTransform)transGroup.Children[1];
            // Scaling the translation by the same factor as the scale makes the whole rendering
            // grow by that factor about the canvas's top-left corner.
            tt.X *= ZoomIntoScale;
            tt.Y *= ZoomIntoScale;

            Matrix m = transform.Value;   // get current zoom factor
            double scalex = m.M11 * ZoomIntoScale;
            // The new X factor is the current M11 times ZoomIntoScale, e.g. 2 × 1.25 = 2.5; when
            // _hysysicon is set the Y factor is negated, flipping the vertical axis.
            double scaley = _hysysicon ? -scalex : scalex;

            // Growth of the canvas caused by the zoom, measured on the pre-zoom size: a 400-wide
            // canvas zoomed by 1.25 gains 100.
            double extrawidth = RootPanel.ActualWidth * (ZoomIntoScale - 1.0);
            double extraheight = RootPanel.ActualHeight * (ZoomIntoScale - 1.0);

            // Enlarging Width and Height grows the ScrollViewer's scrollable extent; ActualWidth
            // is only refreshed on the next layout pass, so the reads below still see the old
            // size.
            RootPanel.Width = RootPanel.ActualWidth * ZoomIntoScale;
            RootPanel.Height = RootPanel.ActualHeight * ZoomIntoScale;
            transGroup.Children[0] = new ScaleTransform(scalex, scaley);

            // The extra width is shared out in proportion to where the mouse lies across the
            // canvas: with scale 1, offset 0, p.X 200 and the 400-wide example, xa = 100 × 200 /
            // 400 = 50, scrolling right by 50 so the point under the cursor stays roughly in
            // place.
            double xa = extrawidth * (p.X / transform.Value.M11 + scv.HorizontalOffset) / RootPanel.ActualWidth;
            double ya = extraheight * (p.Y / transform.Value.M11 + scv.VerticalOffset) / RootPanel.ActualHeight;

            double offset = scv.HorizontalOffset + xa;
            // Offsets are clamped at zero because a ScrollViewer cannot scroll before its start.
            offset = offset < 0 ? 0 : offset;
            scv.ScrollToHorizontalOffset(offset);

            offset = scv.VerticalOffset + ya;
            offset = offset < 0 ? 0 : offset;
            scv.ScrollToVerticalOffset(offset);

            // The inverse of the X factor keeps label text at a steady on-screen size, e.g. 0.4 at
            // scale 2.5.
            double labelScale = 1.0 / scalex;

            // adjust text size with scale
            XmlNode node = _attrib.SelectSingleNode("/Attributes/LabelScale");
            if (node != null)
            {
                // Written with the invariant culture so the decimal separator is always a dot; if
                // the attributes document has no LabelScale node the value is not recorded.
                node.InnerText = labelScale.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
        }

        /// <summary>
        /// Shifts the parent ScrollViewer by the given deltas; every branch ends up adding the
        /// delta on each axis, and when both are zero no scroll call is made.
        /// </summary>
        private void Scroll(double deltax, double deltay)
        {
            ScrollViewer scv = this.Parent as ScrollViewer;
            if (deltax != 0 && deltay != 0)
            {
                scv.ScrollToHorizontalOffset(scv.HorizontalOffset + deltax);
                scv.ScrollToVerticalOffset(scv.VerticalOffset + deltay);
            }
            else if (deltax != 0)
            {
                scv.ScrollToHorizontalOffset(scv.HorizontalOffset + deltax);
                scv.ScrollToVerticalOffset(scv.VerticalOffset + 0);
            }
            else if (deltay != 0)
            {
                scv.ScrollToHorizontalOffset(scv.HorizontalOffset + 0);
                scv.ScrollToVerticalOffset(scv.VerticalOffset + deltay);
            }
        }

        /// <summary>
        /// Redraws the red rulers along the top and left edges of the visible area: origx and origy
        /// are the view's top-left corner mapped back through the inverse render transform into
        /// canvas coordinates, so the rulers sit where the view was at the time of the call.
        /// </summary>
        private void SetupScale()
        {
            ScrollViewer scv = this.Parent as ScrollViewer;
            double origx = 0, origy = 0;
            TransformGroup transGroup = (TransformGroup)this.RootPanel.RenderTransform;

            // When the content is shorter than the viewport it is treated as centred, so the
            // view's corner lies half the spare space before it, e.g. viewport 600 and extent 400
            // give -100.
            if (scv.ExtentHeight != 0 && scv.ExtentHeight < scv.ViewportHeight)
            {
                Point p = new Point(-(scv.ViewportWidth - scv.ExtentWidth) * 0.5, -(scv.ViewportHeight - scv.ExtentHeight) * 0.5);
                Point p2 = transGroup.Inverse.Transform(p);
                origx = p2.X;
                origy = p2.Y;
            }
            else
            {
                // Otherwise the corner is the current content scroll offset.
                Point p = new Point(scv.ContentHorizontalOffset, scv.ContentVerticalOffset);
                Point p2 = transGroup.Inverse.Transform(p);
                origx = p2.X;
                origy = p2.Y;
            }

            {
                // X scale
                double actualHeight = RootPanel.ActualHeight;
                double actualWidth = RootPanel.ActualWidth;
                this.ScalePanel.Children.Clear();
                {
                    // Two short thick ticks mark zero on each ruler: this one at x = 0 on the top
                    // ruler, the next at y = 0 on the left ruler.
                    Shapes.Line line = new Shapes.Line();
                    line.Y1 = origy;
                    line.Y2 = origy + 10;
                    line.X1 = 0;
                    line.X2 = 0;
                    line.Stroke = Brushes.Red;
                    line.StrokeThickness = 2;
                    this.ScalePanel.Children.Add(line);
                }
                {
                    Shapes.Line line = new Shapes.Line();
                    line.Y1 = 0;
                    line.Y2 = 0;
                    line.X1 = origx;
                    line.X2 = origx + 10;
                    line.Stroke = Brushes.Red;
                    line.StrokeThickness = 2;
                    this.ScalePanel.Children.Add(line);
                }
                int linecounter = 0;
                // Ticks every 10 units in both directions from zero, out to the canvas width;
                // every fifth tick, at multiples of 50, is longer (5 instead of 3) and labelled,
                // e.g. x = 50 gives counter 5 and a label, x = 60 counter 6 and none.
                for (double x = 10; x < actualWidth; x += 10)
                {
                    linecounter += 1;
                    double len = (linecounter % 5) == 0 ? 5 : 3;

                    Shapes.Line line = new Shapes.Line();
                    line.X1 = x;
                    line.X2 = x;
                    line.Y1 = origy;
                    line.Y2 = origy + len;
                    line.Stroke = Brushes.Red;
                    line.StrokeThickness = 1;
                    this.ScalePanel.Children.Add(line);

                    line = new Shapes.Line();
                    line.X1 = -x;
                    line.X2 = -x;
                    line.Y1 = origy;
                    line.Y2 = origy + len;
                    line.Stroke = Brushes.Red;
                    line.StrokeThickness = 1;
                    this.ScalePanel.Children.Add(line);

                    if ((linecounter % 5) == 0)
                    {
                        Label label = new Label();
                        label.Content = x.ToString(CultureInfo.InvariantCulture.NumberFormat);
                        label.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                        label.Foreground = Brushes.Red;
                        // A 100-wide label placed at x - 50 with centred content puts the number
                        // under its tick.
                        label.Width = 100;
                        Canvas.SetTop(label, origy);
                        Canvas.SetLeft(label, x - 50);
                        this.ScalePanel.Children.Add(label);

                        label = new Label();
                        label.Content = (-x).ToString(CultureInfo.InvariantCulture.NumberFormat);
                        label.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                        label.Foreground = Brushes.Red;
                        label.Width = 100;
                        Canvas.SetTop(label, origy);
                        Canvas.SetLeft(label, -x - 50);
                        this.ScalePanel.Children.Add(label);

                    }
                }

                linecounter = 0;
                // The left ruler repeats the scheme along the canvas height, with ticks starting
                // at origx.
                for (double x = 10; x < actualHeight; x += 10)
                {
                    linecounter += 1;
                    double len = (linecounter % 5) == 0 ? 5 : 3;

                    Shapes.Line line = new Shapes.Line();
                    line.X1 = origx;
                    line.X2 = origx + len;
                    line.Y1 = x;
                    line.Y2 = x;
                    line.Stroke = Brushes.Red;
                    line.StrokeThickness = 1;
                    this.ScalePanel.Children.Add(line);

                    line = new Shapes.Line();
                    line.X1 = origx;
                    line.X2 = origx + len;
                    line.Y1 = -x;
                    line.Y2 = -x;
                    line.Stroke = Brushes.Red;
                    line.StrokeThickness = 1;
                    this.ScalePanel.Children.Add(line);

                    if ((linecounter % 5) == 0)
                    {
                        Label label = new Label();
                        label.Content = x.ToString(CultureInfo.InvariantCulture.NumberFormat);
                        label.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                        label.Foreground = Brushes.Red;
                        // A 50-high label at x - 25 centres the number vertically on its tick, 5
                        // units right of the ruler edge.
                        label.Height = 50;
                        Canvas.SetTop(label, x - 25);
                        Canvas.SetLeft(label, origx + 5);
                        this.ScalePanel.Children.Add(label);

                        label = new Label();
                        label.Content = (-x).ToString(CultureInfo.InvariantCulture.NumberFormat);
                        label.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                        label.Foreground = Brushes.Red;
                        label.Height = 50;
                        Canvas.SetTop(label, -x - 25);
                        Canvas.SetLeft(label, origx + 5);
                        this.ScalePanel.Children.Add(label);

                    }

                }


            }
        }

        /// <summary>
        /// Redraws the background grid on GridPanel around the origin, with a thicker light blue
        /// axis and lines in both directions out to the canvas size; spacing is _grid but never
        /// below 5.
        /// </summary>
        private void SetupGrid()
        {
            double gridsize = (_grid < 5.0) ? 5.0 : _grid;

            double actualHeight = this.RootPanel.ActualHeight;
            double actualWidth = this.RootPanel.ActualWidth;

            this.GridPanel.Children.Clear();

            // In isometric mode the vertical lines are spaced by the grid times _cosval, while the
            // sloped lines below use the plain spacing.
            if (_isometric)
            {
                gridsize *= _cosval;
            }

            {
                Shapes.Line line = new Shapes.Line();
                line.Y1 = -actualHeight;
                line.Y2 = actualHeight;
                line.X1 = 0;
                line.X2 = 0;
                line.Stroke = Brushes.LightBlue;
                line.StrokeThickness = 2;
                this.GridPanel.Children.Add(line);
            }

            for (double x = gridsize; x < actualWidth; x += gridsize)
            {
                Shapes.Line line = new Shapes.Line();
                line.X1 = x;
                line.X2 = x;
                line.Y1 = -actualHeight;
                line.Y2 = actualHeight;
                // Lines whose truncated position is a multiple of 50 are drawn darker: with
                // spacing 10 that is every fifth line, with spacing 7 the first is at 350.
                if (((int)(Math.Abs(x)) % 50) == 0) { line.Stroke = Brushes.Gray; }
                else { line.Stroke = Brushes.LightGray; }
                line.StrokeThickness = 0.5;
                this.GridPanel.Children.Add(line);

                line = new Shapes.Line();
                line.X1 = -x;
                line.X2 = -x;
                line.Y1 = -actualHeight;
                line.Y2 = actualHeight;
                if (((int)(Math.Abs(x)) % 50) == 0) { line.Stroke = Brushes.Gray; }
                else { line.Stroke = Brushes.LightGray; }
                line.StrokeThickness = 0.5;
                this.GridPanel.Children.Add(line);
            }

            if (_isometric)
            {
                // The sloped axis runs through the origin with slope _tanval across twice the
                // canvas width; the parallel lines after it are copies shifted up and down by
                // multiples of the grid spacing.
                gridsize = (_grid < 5.0) ? 5.0 : _grid;
                Shapes.Line line = new Shapes.Line();
                line.X1 = -actualWidth;
                line.X2 = actualWidth;
                line.Y1 = -actualWidth * _tanval;
                line.Y2 = actualWidth * _tanval;
                line.Stroke = Brushes.LightBlue;
                line.StrokeThickness = 2;
                this.GridPanel.Children.Add(line);

                for (double x = gridsize; x < actualHeight; x += gridsize)
                {
                    line = new Shapes.Line();
                    line.X1 = -actualWidth;
                    line.X2 = actualWidth;
                    line.Y1 = x - actualWidth * _tanval;
                    line.Y2 = x + actualWidth * _tanval;
                    line.Stroke = Brushes.LightGray;
                    line.StrokeThickness = 0.5;
                    this.GridPanel.Children.Add(line);

                    line = new Shapes.Line();
                    line.X1 = -actualWidth;
                    line.X2 = actualWidth;
                    line.Y1 = -x - actualWidth * _tanval;
                    line.Y2 = -x + actualWidth * _tanval;
                    line.Stroke = Brushes.LightGray;
                    line.StrokeThickness = 0.5;
                    this.GridPanel.Children.Add(line);
                }

                // The second family mirrors the first with slope -_tanval.
                gridsize = (_grid < 5.0) ? 5.0 : _grid;
                line = new Shapes.Line();
                line.X1 = -actualWidth;
                line.X2 = actualWidth;
                line.Y1 = actualWidth * _tanval;
                line.Y2 = -actualWidth * _tanval;
                line.Stroke = Brushes.LightBlue;
                line.StrokeThickness = 2;
                this.GridPanel.Children.Add(line);

                for (double x = gridsize; x < actualHeight; x += gridsize)
                {
                    line = new Shapes.Line();
                    line.X1 = -actualWidth;
                    line.X2 = actualWidth;
                    line.Y1 = x + actualWidth * _tanval;
                    line.Y2 = x - actualWidth * _tanval;
                    line.Stroke = Brushes.LightGray;
                    line.StrokeThickness = 0.5;
                    this.GridPanel.Children.Add(line);

                    line = new Shapes.Line();
                    line.X1 = -actualWidth;
                    line.X2 = actualWidth;
                    line.Y1 = -x + actualWidth * _tanval;
                    line.Y2 = -x - actualWidth * _tanval;
                    line.Stroke = Brushes.LightGray;
                    line.StrokeThickness = 0.5;
                    this.GridPanel.Children.Add(line);
                }
            }
            else
            {
                // Without isometric mode the horizontal lines mirror the vertical ones, with the
                // same darker line every 50 units.
                Shapes.Line line = new Shapes.Line();
                line.X1 = -actualWidth;
                line.X2 = actualWidth;
                line.Y1 = 0;
                line.Y2 = 0;
                line.Stroke = Brushes.LightBlue;
                line.StrokeThickness = 2;
                this.GridPanel.Children.Add(line);

                for (double x = gridsize; x < actualHeight; x += gridsize)
                {
                    line = new Shapes.Line();
                    line.X1 = -actualWidth;
                    line.X2 = actualWidth;
                    line.Y1 = x;
                    line.Y2 = x;
                    if (((int)(Math.Abs(x)) % 50) == 0) { line.Stroke = Brushes.Gray; }
                    else { line.Stroke = Brushes.LightGray; }
                    line.StrokeThickness = 0.5;
                    this.GridPanel.Children.Add(line);

                    line = new Shapes.Line();
                    line.X1 = -actualWidth;
                    line.X2 = actualWidth;
                    line.Y1 = -x;
                    line.Y2 = -x;
                    if (((int)(Math.Abs(x)) % 50) == 0) { line.Stroke = Brushes.Gray; }
                    else { line.Stroke = Brushes.LightGray; }
                    line.StrokeThickness = 0.5;
                    this.GridPanel.Children.Add(line);
                }
            }
        }

        /// <summary>
        /// Sets an attribute on node, creating it through the owner document if absent; an existing
        /// value is overwritten.
        /// </summary>
        private void AddAttribute(XmlNode node, string name, string value)
        {
            XmlAttribute attr = node.Attributes[name];
            if (attr == null)
            {
                attr = node.OwnerDocument.CreateAttribute(name);
                node.Attributes.Append(attr);
            }
            attr.Value = value;
        }

        // undo given number of steps
        public void DoUndo(int steps)
        {
            // Each step gets a fresh list of modified names that is then dropped; steps beyond the
            // undo list's length do nothing because Undo returns on an empty list.
            for (int i = 0; i < steps; ++i)
             {
                 List<string> mod = new List<string>();
                 Undo(ref mod);
             }
        }

        // redo given number of steps
        public void DoRedo(int steps)
        {
            // Mirrors DoUndo against the redo list.
            for (int i = 0; i < steps; ++i)
            {
                List<string> mod = new List<string>();
                Redo(ref mod);
            }
        }

        // add history with notification handling
        public void AddToHistory(HistoryCode type, HistorySubcode subcode, BaseObj obj, string description = null, bool append = false)
        {
            // A GroupEnd closes only the innermost open group: nested ends just lower the depth
            // counter, and the outermost one finishes m_historyGroup, so a matching earlier
            // GroupBegin is expected.
            if (type == HistoryCode.Group && subcode == HistorySubcode.GroupEnd)
            {
                if (m_historyGroupDepth > 0)
                {
                    m_historyGroupDepth -= 1;
                    return;
                }

                // An empty group leaves nothing to undo, so its entry is dropped; it is the last
                // on the undo list because entries made while a group is open go into the group
                // instead.
                if (m_historyGroup.Empty)
                {
                    History rr = m_history[m_history.Count-1];
                    m_history.Remove(rr);
                    FireEvent("UndoRemove", rr.Description);
                }
                else
                {
                    // A description given at the end replaces the group's own before the
                    // AddHistory notice, which for groups is held back until now.
                    if (description != null)
                    {
                        m_historyGroup.SetDescription(description);
                    }
                    FireEvent("AddHistory", m_historyGroup.Description);
                }
                m_historyGroup = null;
            }
            else
            {
                // Any new action makes the redo list obsolete, so it is cleared first, even for an
                // appended change.
                ClearHistory(m_redoList);

                History history;
                // Append merges the change into the latest entry, the open group's last one or
                // else the last undo entry, which must then exist.
                if (append)
                {
                    if (m_historyGroup != null)
                    {
                        history = m_historyGroup.GetLast;
                    }
                    else
                    {
                        history = m_history[m_history.Count - 1];
                    }
                }
                else
                {
                    history = new History();
                }

                // If Commit fails the whole undo list is discarded and nothing is added.
                if (!history.Commit(type, subcode, obj, description, this, append))
                {
                    ClearHistory(m_history);
                    return;
                }
                if (!append)
                {
                    if (m_historyGroup != null)
                    {
                        m_historyGroup.Add(history);
                    }
                    else
                    {
                        // UndoSet is announced when the undo list goes from empty to non-empty.
                        if (m_history.Count == 0)
                        {
                            FireEvent("History", "UndoSet");
                        }
                        // A GroupBegin is announced later, at its GroupEnd.
                        if (subcode != HistorySubcode.GroupBegin)
                        {
                            FireEvent("AddHistory", history.Description);
                        }
                        m_history.Add(history);
                    }
                }
                // A Group entry opens a group: the first becomes m_historyGroup, whose Item
                // collects the following entries, while one opened inside it is added to the outer
                // group and only raises the depth.
                if (type == HistoryCode.Group)
                {
                    if (m_historyGroup != null)
                    {
                        m_historyGroupDepth += 1;
                    }
                    else
                    {
                        m_historyGroup = (HistoryGroup)history.Item;
                    }
                }
            }
        }

        // clear the queue and notify it
        public void ClearHistory(List<History> list)
        {
            // Notifies only when something is removed; any list other than m_history is reported
            // as the redo list.
            if (list.Count > 0)
            {
                if (list == m_history)
                {
                    FireEvent("History", "UndoClear");
                }
                else
                {
                    FireEvent("History", "RedoClear");
                }
            }
            list.Clear();
        }

        // size of each queue
        public void HistorySize(out int historysize, out int redosize)
        {
            historysize = m_history.Count;
            redosize = m_redoList.Count;
        }

        // undo
        private void Undo(ref List<string> modified)
        {
            // Takes the newest entry, reverts it (it may add names of modified items to the list),
            // and moves it to the redo list so Redo can reapply it; an empty list does nothing.
            int count = m_history.Count;
            if (count == 0) return;

            History rr = m_history[count - 1];
            rr.Undo(this, ref modified);
            m_history.Remove(rr);

            FireEvent("Undo", rr.Description);

            m_redoList.Add(rr);
        }

        // redo
        private void Redo(ref List<string> modified)
        {
            // The reverse path: the newest redo entry is reapplied and returned to the undo list.
            int count = m_redoList.Count;
            if (count == 0) return;

            History rr = m_redoList[count - 1];
            rr.Redo(this, ref modified);
            m_redoList.Remove(rr);

            FireEvent("Redo", rr.Description);

            m_history.Add(rr);
        }

        // popup menu
        public void ContextMenu_Loaded(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;

            // Items are matched by header text, so these strings must stay equal to the headers
            // set in InitializeComponent; Zoom Fit needs at least one element and Zoom Previous a
            // positive saved scale.
            string ss = (string)item.Header;
            switch (ss)
            {
                case "Zoom Fit":
                    {
                        item.IsEnabled = this.Elements.Count > 0;
                        break;
                    }

                case "Zoom Previous":
                    {
                        item.IsEnabled = this.m_savedScale > 0;
                        break;
                    }
            }
        }

        // popup menu
        public void ContextMenu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;

            // Dispatches on the same header strings as ContextMenu_Loaded.
            string ss = (string)item.Header;
            switch (ss)
            {
                case "Zoom Fit":
                    {
                        this.ZoomFit();
                        break;
                    }

                case "Zoom Previous":
                    {
                        this.ZoomBack();
                        break;
                    }
            }
        }

        /// <summary>
        /// Adds the parsed elements to _elements and the current layer, then appends a schema node
        /// to _elementlist for every element in _elements, not only the new ones, and clears the
        /// current element and port.
        /// </summary>
        public void ImportXaml(string code)
        {
            List<Element> elements = new List<Element>();
            ImportElements(code, ref elements);

            foreach (Element element in elements)
            {
                _elements.Add(element);
                _curLayer.Children.Add(element);
            }

            CleanElementList();

            // create schemma for each element
            foreach (Element element in _elements)
            {
               XmlNode node = element.GetXml(_wholelist);
               _elementlist.AppendChild(node);
            }
            _current = null;
            _curport = null;
        }

        // import XAML to the current rendering
        public void ImportElements(string code, ref List<Element> elements)
        {
            // Wrapping in a root tag lets several sibling fragments load as one XML document,
            // whose child nodes are paired by index with the canvas children.
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml("<root>" + code + "</root>");
            FilterCommentOut(xdoc);
            // num counts the top-level XML nodes after FilterCommentOut and guards the index into
            // them below.
            int num = xdoc.DocumentElement.ChildNodes.Count;
            // The IconCtrl.XamlCanvas prefix is expected to open the Canvas that the appended
            // closing tag ends.
            string xstr = IconCtrl.XamlCanvas;
            xstr += code;
            xstr += "</Canvas>";

            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.WriteLine(xstr);
            writer.Flush();
            // Rewound so XamlReader reads from the start of what was written.
            stream.Position = 0;

            Canvas canvas = XamlReader.Load(stream) as Canvas;

            int max = canvas.Children.Count;
            Element prev = null;
            XmlNode node2 = xdoc.DocumentElement;
            for (int i = 0; i < max; ++i)
            {
                // Children are always taken from index 0 and detached, because a UIElement may
                // have only one visual parent and must leave the temporary canvas before it can be
                // placed elsewhere; max is read beforehand since removal shrinks the collection.
                UIElement child = canvas.Children[0];
                canvas.Children.Remove(child);
                // XmlNodeList indexing past the end gives null rather than throwing.
                XmlNode node = node2.ChildNodes[i];
                Element element = LoadElement(child, prev, node, 2);
                // Null results are skipped and do not become prev for the next element.
                if (element != null)
                {
                    elements.Add(element);
                    prev = element;
                    if (i < num)
                    {
                        element.XmlNode(xdoc.DocumentElement.ChildNodes[i]);
                    }
                }
            }
        }
    }
}

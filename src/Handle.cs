/*
 * Draws a small grip on a canvas for one point of an owning element and turns mouse input on it
 * into calls on that owner, keyed by the grip's ID string. The handle's logical position is the
 * center of its ScaleTransform, and the rectangle or ellipse is laid out around that point. A
 * handle can be tied to an Anchor and keeps its offset from it in _dx/_dy. When the anchor moves,
 * SetPosition, SetPositionDelta or Move become owner HandleMove calls, followed by HandleMoveEnd.
 * Save and GenSvg write that tie out as the owner index, the ID and the offset.
 */
using System.Xml;
using System.Xml.XPath;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Data;
using System.Globalization;
using System.Collections.Generic;

namespace IconCtrl
{
    public class Handle : BaseObj
    {
        /// <summary>
        /// One menu with a single Delete item, built by the first deletable handle and shared by
        /// every later one; item_Click finds the handle it was opened on through PlacementTarget.
        /// </summary>
        static ContextMenu s_contextMenu;

        Element _owner;
        string _id;
        System.Windows.Shapes.Rectangle _rect;
        System.Windows.Shapes.Ellipse _ellipse;
        /// <summary>
        /// CenterX/CenterY of this transform are the handle's position as read by GetPosition and
        /// used by every move method; scaling about that point keeps the grip centered on it at any
        /// scale.
        /// </summary>
        ScaleTransform _sform;
        /// <summary>
        /// When set, this anchor drives the handle; _reversedirection makes delta-based moves go
        /// the opposite way to the anchor.
        /// </summary>
        Anchor _anchor;
        bool _reversedirection;

        /// <summary>
        /// Offset of the handle from its anchor, so SetPosition can turn an anchor coordinate into
        /// a handle coordinate; saved by Save and GenSvg.
        /// </summary>
        double _dx, _dy;

        /// <summary>
        /// _temporary is true only while Highlight has put the handle on the current layer itself,
        /// so switching the highlight off removes only what it added.
        /// </summary>
        bool _insert, _deletable, _resize, _rotate, _center, _hidden, _temporary;

        /// <summary>
        /// For example, mode 5 (1 + 4) gives a deletable scaling handle, drawn as a 12 by 12
        /// forest-green square with the Delete menu attached.
        /// </summary>
        public Handle(Element owner, string ID, double x, double y, bool anchored, int mode = 0)
        { // mode : 1 = deletable, 2 = insert, 4 = scaling, 8 = rotating, 16 = center, 32 = hidden
            _owner = owner;
            _id = ID;
            _deletable = (mode & 1) != 0;
            _insert = (mode & 2) != 0;
            _resize = (mode & 4) != 0;
            _rotate = (mode & 8) != 0;
            _center = (mode & 16) != 0;
            _hidden = (mode & 32) != 0;

            Cursor = Cursors.SizeAll;

            // Both axes bind to the same XPath value, so the grip scales uniformly; with no Source
            // set, the binding reads from the data context the transform inherits.
            _sform = new ScaleTransform();
            Binding binding = new Binding();
            binding.XPath = "/Attributes/LabelScale";
            BindingOperations.SetBinding(_sform, ScaleTransform.ScaleXProperty, binding);
            BindingOperations.SetBinding(_sform, ScaleTransform.ScaleYProperty, binding);

            _sform.CenterX = x;
            _sform.CenterY = y;
            RenderTransform = _sform;

            // Rotate and center handles are 12-pixel circles, green for rotate and red otherwise;
            // every other kind is a square.
            if (_rotate || _center)
            {
                _ellipse = new System.Windows.Shapes.Ellipse();
                Canvas.SetLeft(_ellipse, x - 6);
                Canvas.SetTop(_ellipse, y - 6);
                _ellipse.Width = 12;
                _ellipse.Height = 12;
                _ellipse.Stroke = _rotate ? Brushes.Green : Brushes.Red;
                _ellipse.Fill = Brushes.White;
                Children.Add(_ellipse);
            }
            else
            {
                _rect = new System.Windows.Shapes.Rectangle();
                // Half-size of the square; for example, a scaling handle at x = 100 gets its left
                // edge at 94 and a width of 12.
                int hs = _resize ? 6 : 4;
                Canvas.SetLeft(_rect, x - hs);
                Canvas.SetTop(_rect, y - hs);
                _rect.Width = hs * 2;
                _rect.Height = hs * 2;
                // Pink marks a handle that is tied to an anchor at construction; Update recolors
                // it later.
                _rect.Fill = anchored ? Brushes.Pink : Brushes.White;
                if (_resize)
                {
                    _rect.Stroke = Brushes.ForestGreen;
                }
                else
                {
                    _rect.Stroke = _insert ? Brushes.Blue : Brushes.Red;
                }
                Children.Add(_rect);
            }

            MouseLeftButtonDown += new MouseButtonEventHandler(Handle_MouseLeftButtonDown);
            MouseRightButtonUp += new MouseButtonEventHandler(Handle_MouseRightButtonUp);

            MouseEnter += new MouseEventHandler(Handle_MouseEnter);
            MouseLeave += new MouseEventHandler(Handle_MouseLeave);

            ToolTip = ID;

            // Only deletable handles get the context menu, so only they can trigger item_Click.
            if (_deletable)
            {
                if (s_contextMenu == null)
                {
                    s_contextMenu = new ContextMenu();
                    MenuItem item = new MenuItem();
                    item.Header = "Delete";
                    item.Click += new RoutedEventHandler(item_Click);
                    s_contextMenu.Items.Add(item);
                }
                ContextMenu = s_contextMenu;
            }
        }

        /// <summary>
        /// The cast assumes that a deletable handle belongs to a PolyElement; the point is removed
        /// by the handle's ID, not by its position.
        /// </summary>
        void item_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            Handle h = ((ContextMenu)item.Parent).PlacementTarget as Handle;
            PolyElement pe = (PolyElement)h.Owner;
            pe.DeletePoint(h.ID);
        }

        /// <summary>
        /// Undoes Handle_MouseEnter: clears the anchor highlight and hides the owner's rotate
        /// handle again.
        /// </summary>
        void Handle_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_anchor != null)
            {
                _anchor.Highlight(false);
            }
            if (_rotate && _owner is PolyElement)
            {
                ((PolyElement)_owner).ShowRotateHandle(false);
            }
        }

        /// <summary>
        /// Hovering lights up the tied anchor and, for rotate handles on a PolyElement, asks the
        /// owner to show its rotate handle.
        /// </summary>
        void Handle_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_anchor != null)
            {
                _anchor.Highlight(true);
            }
            if (_rotate && _owner is PolyElement)
            {
                ((PolyElement)_owner).ShowRotateHandle(true);
            }
        }

        /// <summary>
        /// On a PolyElement only the "center" handle sends a query; on any other owner every
        /// non-deletable handle does. Marking the event handled stops it routing further.
        /// </summary>
        void Handle_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_owner is PolyElement)
            {
                if (_id == "center")
                {
                    _owner.HandleQuery(_id);
                    e.Handled = true;
                }
            }
            else if (!_deletable)
            {
                _owner.HandleQuery(_id);
                e.Handled = true;
            }
        }

        public string ID
        {
            get { return _id; }
        }

        public Element Owner
        {
            get { return _owner; }
        }

        void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _owner.HandleSelected(_id);
        }

        public Anchor Anchor
        {
            get { return _anchor; }
        }

        internal bool ReverseDirection
        {
            get { return _reversedirection; }
        }

        public bool Hidden
        {
            get { return _hidden; }
        }

        /// <summary>
        /// Called after the owner has moved the point. Recomputing the offset here keeps the anchor
        /// tie consistent with the new position before the visual is moved.
        /// </summary>
        public void Update(double x, double y, bool anchored)
        {
            if (_anchor != null)
            {
                _dx = x - _anchor.X;
                _dy = y - _anchor.Y;
            }
            _sform.CenterX = x;
            _sform.CenterY = y;

            if (_rect != null)
            {
                int hs = _resize ? 6 : 4;
                Canvas.SetLeft(_rect, x - hs);
                Canvas.SetTop(_rect, y - hs);
                _rect.Fill = anchored ? Brushes.Pink : Brushes.White;
            }
            else if (_ellipse != null)
            {
                Canvas.SetLeft(_ellipse, x - 6);
                Canvas.SetTop(_ellipse, y - 6);
            }
        }

        /// <summary>
        /// Changes one axis only. It positions the square with the 4-pixel half-size and leaves
        /// _dx/_dy unchanged.
        /// </summary>
        public void UpdatePosition(bool yvalue, double value)
        {
            if (yvalue)
            {
                _sform.CenterY = value;
                Canvas.SetTop(_rect, value - 4);
            }
            else
            {
                _sform.CenterX = value;
                Canvas.SetLeft(_rect, value - 4);
            }
        }

        /// <summary>
        /// Untagging from the previous anchor first keeps the handle registered with one anchor at
        /// a time. For example, a handle at (30,40) tied to an anchor at (10,10) stores the offset
        /// (20,30).
        /// </summary>
        public void TagAnchor(Anchor anchor, bool reversedirection)
        {
            if (_anchor != null) { _anchor.UntagHandle(this); }
            anchor.TagHandle(this);
            _anchor = anchor;
            _reversedirection = reversedirection;
            _dx = _sform.CenterX - anchor.X;
            _dy = _sform.CenterY - anchor.Y;
        }

        /// <summary>
        /// Leaves _dx/_dy and the reverse flag as they were, so a later TagAnchor call overwrites
        /// them.
        /// </summary>
        public void UntagAnchor()
        {
            if (_anchor != null)
            {
                _anchor.UntagHandle(this);
            }
            _anchor = null;
        }

        public void GetPosition(out double x, out double y)
        {
            x = _sform.CenterX;
            y = _sform.CenterY;
        }

        /// <summary>
        /// A single complete move: it shifts by the delta, or by its negation when reversed, then
        /// ends the move. For example, a reversed handle at (50,50) given (5,0) moves to (45,50).
        /// </summary>
        public void SetPositionDelta(double dx, double dy)
        {
            if (_reversedirection)
            {
                _owner.HandleMove(_id, _sform.CenterX - dx, _sform.CenterY - dy);
            }
            else
            {
                _owner.HandleMove(_id, _sform.CenterX + dx, _sform.CenterY + dy);
            }
            _owner.HandleMoveEnd(_id);
        }

        /// <summary>
        /// The value is an anchor coordinate, and the stored offset is added to it. For example, an
        /// anchor y of 100 with _dy = -20 puts the handle at y = 80, and the other axis stays where
        /// it is.
        /// </summary>
        public void SetPosition(bool yvalue, double value)
        {
            if (yvalue)
            {
                _owner.HandleMove(_id, _sform.CenterX, value + _dy);
            }
            else
            {
                _owner.HandleMove(_id, value + _dx, _sform.CenterY);
            }
            _owner.HandleMoveEnd(_id);
        }

        /// <summary>
        /// Used during a drag: it moves without ending, so a drag is any number of Move calls
        /// followed by one EndMove.
        /// </summary>
        public void Move(double dx, double dy)
        {
            if (_reversedirection)
            {
                _owner.HandleMove(_id, _sform.CenterX - dx, _sform.CenterY - dy);
            }
            else
            {
                _owner.HandleMove(_id, _sform.CenterX + dx, _sform.CenterY + dy);
            }
        }

        /// <summary>
        /// Ends the drag that Move began, then has the owner rebuild its handles.
        /// </summary>
        public void EndMove()
        {
            _owner.HandleMoveEnd(_id);
            _owner.RefreshHandles();
        }

        /// <summary>
        /// The node goes in the namespace bound to prefix "y". Numbers use the invariant culture so
        /// the decimal point is always '.', and "reverse" is written only when it is true.
        /// </summary>
        public void Save(XmlNode root, string elementindex, XmlNamespaceManager nsmgr)
        {
            XmlNode node = root.OwnerDocument.CreateElement("Handle", nsmgr.LookupNamespace("y"));
            AddAttribute(node, "owner", elementindex);
            AddAttribute(node, "id", _id);
            AddAttribute(node, "dx", _dx.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(node, "dy", _dy.ToString(CultureInfo.InvariantCulture.NumberFormat));
            if (_reversedirection)
            {
                AddAttribute(node, "reverse", "true");
            }
            root.AppendChild(node);
        }

        /// <summary>
        /// Builds a self-closing handle tag as text, with the owner, id and offset, and numbers in
        /// the invariant culture.
        /// </summary>
        public string GenSvg(string elementindex)
        {
            string str = "<handle ";
            str += "owner=\"" + elementindex + "\" ";
            str += "id=\"" + _id + "\" ";
            str += "dx=\"" + _dx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            str += "dy=\"" + _dy.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            str += "/>";
            return str;
        }

        /// <summary>
        /// Sets the offset directly, without looking at any anchor.
        /// </summary>
        public void SetOffset(double dx, double dy)
        {
            _dx = dx;
            _dy = dy;
        }

        public void GetOffset(out double dx, out double dy)
        {
            dx = _dx;
            dy = _dy;
        }

        /// <summary>
        /// Switching on draws a 3-pixel blue outline. A handle with no Parent is added to the
        /// current layer so it can be seen. Switching off removes it only if it was added here,
        /// then restores the constructor's stroke colors and a 1-pixel outline.
        /// </summary>
        public void Highlight(bool bOn)
        {
            if (bOn)
            {
                if (_rect != null)
                {
                    _rect.Stroke = Brushes.Blue;
                    _rect.StrokeThickness = 3;
                }
                else if (_ellipse != null)
                {
                    _ellipse.Stroke = Brushes.Blue;
                    _ellipse.StrokeThickness = 3;
                }
                if (Parent == null)
                {
                    _temporary = true;
                    _owner.Control.CurLayer.Children.Add(this);
                }
            }
            else
            {
                if (_temporary)
                {
                    _temporary = false;
                    _owner.Control.CurLayer.Children.Remove(this);
                }

                if (_rect != null)
                {
                    if (_resize)
                    {
                        _rect.Stroke = Brushes.ForestGreen;
                    }
                    else
                    {
                        _rect.Stroke = _insert ? Brushes.Blue : Brushes.Red;
                    }
                    _rect.StrokeThickness = 1;
                }
                else if (_ellipse != null)
                {
                    _ellipse.Stroke = _center ? Brushes.Red : Brushes.Green;
                    _ellipse.StrokeThickness = 1;
                }
            }
        }
    }
}

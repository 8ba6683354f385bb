/*
 * Represents one text label on an icon canvas and lets it be edited in place, resized, moved and
 * saved. A label is built from a parsed TextBlock (optionally inside a Viewbox), either as an
 * editable TextBox or displayed as-is, or created new from a TextBox or an "(Empty)" placeholder.
 * Its raw text is held in _text, where "@name" tokens stand for parameters; ConvertParam resolves
 * them through Control.GetAttribValue while the box is read-only, and focus switches the box to
 * editing with the raw tokens shown. Position, size and font live in fields that GenXaml,
 * GenXmlText, GenSvg and GetXml serialize, and WcToDvc/DvcToWc map _x/_y to and from world
 * coordinates _wx/_wy. A transparent hit rectangle is swapped on Loaded for a handle Rectangle,
 * which every later move and resize keeps in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Xml;
using System.Globalization;

namespace IconCtrl
{
    public class Text : Element
    {
        /// <summary>
        /// Owning control, used for undo history and stroke setup; it stays null for the
        /// display-only TextBlock constructor, so those history and stroke steps are skipped.
        /// </summary>
        private IconCtrl _parent = null;
        /// <summary>
        /// Viewbox the label was parsed from; when set, the size comes from the Viewbox, the font
        /// is shrunk to fit its height, and GenXaml writes a Viewbox wrapper again.
        /// </summary>
        Viewbox _vb = null;
        TextBox _textbox = null;
        /// <summary>
        /// Transparent hit box behind the text; Text_Loaded builds _rectangle from it and takes it
        /// out of Children, but later code still positions and sizes it.
        /// </summary>
        System.Windows.Shapes.Rectangle _rectbox = null;
        /// <summary>
        /// Handle rectangle created in Text_Loaded; it is null until the element has loaded, which
        /// is why the mouse and sizing code test it first.
        /// </summary>
        Rectangle _rectangle = null;
        /// <summary>
        /// Set only by the new-text constructor; GenXaml then sizes a Viewbox from the text box's
        /// rendered size and writes no render transform.
        /// </summary>
        bool _new = false;

        /// <summary>
        /// Device x of the label's anchor; where the code shifts it for alignment it is the middle
        /// (alignment 1) or right edge (alignment 2), and NormalizeXPosition turns it back into the
        /// left edge.
        /// </summary>
        internal double _x = 0;
        internal double _y = 0;
        /// <summary>
        /// World coordinates of the label, filled by DvcToWc or UpdateXml and mapped back to _x/_y
        /// by WcToDvc.
        /// </summary>
        internal double _wx = 0;
        internal double _wy = 0;
        internal string _text = null;
        internal double _size = 0;
        internal double _width = 0;
        internal double _height = 0;
        /// <summary>
        /// 0 = left, 1 = center, 2 = right, matching TextAlignment Left/Center/Right throughout the
        /// class.
        /// </summary>
        internal int _alignment = 0;
        internal bool _bold = false;
        internal bool _italic = false;
        internal bool _underline = false;
        internal string _font = null;
        /// <summary>
        /// Padding subtracted from the left and top when the text box and hit box are placed, so
        /// the text sits slightly inside its anchor point.
        /// </summary>
        double _xmargin = 2.0;
        double _ymargin = 1.0;
        /// <summary>
        /// Translation added to this element's TransformGroup by Setup; Move writes _x/_y into it
        /// for TextBlock labels without a Viewbox.
        /// </summary>
        TranslateTransform _tform = null;
        /// <summary>
        /// XML node last returned by GetXml; later edits write the new text and font size back into
        /// its attributes.
        /// </summary>
        XmlNode _attribnode = null;
        /// <summary>
        /// True while the "(Empty)" placeholder is shown; the first key press clears it.
        /// </summary>
        bool _empty = false;
        /// <summary>
        /// Parameter names found by the last ConvertParam call; UpdateParam uses it to decide
        /// whether a changed parameter affects this label.
        /// </summary>
        List<string> _params = null;
        /// <summary>
        /// False only for a newly created label until its text first changes; that first change is
        /// not added to history, and until then LostKeyboardFocus returns before re-measuring.
        /// </summary>
        public bool _valueset = false;

        /// <summary>
        /// Builds an editable label from a parsed TextBlock: the text is rebuilt from its inlines,
        /// the position comes from the Viewbox or the TextBlock's translation, and a read-only
        /// TextBox is set up with the same font, colour, alignment and decorations.
        /// </summary>
        public Text(IconCtrl parent, TextBlock tb, bool hysysicon, Viewbox vb = null)
        {
            _parent = parent;
            Control = parent;
            _text = tb.Text;
            _valueset = true;

            // Rebuilds the raw text from the inlines so it matches the format GenXaml parses: a
            // bound Run becomes "@" + XPath + " " and a LineBreak becomes "\r\n"; for example Run
            // "T=" followed by a Run bound to PV_001 gives "T=@PV_001 ".
            if (tb.Inlines != null)
            {
                _text = "";

                foreach (Inline inl in tb.Inlines)
                {
                    if (inl is Run)
                    {
                        Run run = (Run)inl;
                        Binding b = BindingOperations.GetBinding(run, Run.TextProperty);

                        if (b != null)
                        {
                            _text += "@" + b.XPath + " ";
                        }
                        else
                        {
                            _text += run.Text;
                        }
                    }
                    else if (inl is LineBreak)
                    {
                        _text += "\r\n";
                    }
                }
            }

            Loaded += Text_Loaded;
            MouseLeftButtonDown += Text_MouseLeftButtonDown;
            GotKeyboardFocus += Text_GotKeyboardFocus;

            // A Viewbox supplies both size and Canvas position; without one, the text is measured
            // with FormattedText from the TextBlock's font.
            if (vb != null)
            {
                _vb = vb;
                _width = vb.Width;
                _height = vb.Height;
                _x = Canvas.GetLeft(vb);
                _y = Canvas.GetTop(vb);
            }
            else
            {
                GetDimension(tb);
            }

            InitializeAnchored(1);

            {
                // The first transform child must be a TranslateTransform (the cast throws
                // otherwise); its offset overrides any Viewbox position read above, and it is then
                // zeroed so the position lives only in _x/_y.
                if (tb.RenderTransform is TransformGroup)
                {
                    TransformGroup transform = (TransformGroup)tb.RenderTransform;
                    TranslateTransform m1 = (TranslateTransform)transform.Children[0];
                    _x = m1.X;
                    _y = m1.Y;

                    // With hysysicon the stored y is negated, and GenXaml negates it again when
                    // Control.HysysIcon is set.
                    if (hysysicon)
                    {
                        _y = -_y;
                    }

                    m1.X = 0; m1.Y = 0;     // to be added to the end of transform list
                }

                _size = tb.FontSize;

                // Moves _x from the left edge to the anchor, so a centered label 40 wide whose
                // left edge is 10 gets _x = 30 and a right-aligned one gets _x = 50.
                switch (tb.TextAlignment)
                {
                    case TextAlignment.Center:
                        _alignment = 1;
                        _x += _width * 0.5;
                        break;
                    case TextAlignment.Right:
                        _alignment = 2;
                        _x += _width;
                        break;
                    default:
                        _alignment = 0;
                        break;
                }

                Entered = false;

                _rectbox = new System.Windows.Shapes.Rectangle();
                _rectbox.Fill = Brushes.Transparent;
                _rectbox.Height = _height;
                _rectbox.Width = _width;

                // In the Viewbox case the hit box goes at the normalized left edge less the
                // margins; otherwise it is centered on the origin. In both cases the GetDimension
                // call below re-places it, since a fresh TextBox has no explicit Width.
                if (_vb != null)
                {
                    Canvas.SetTop(_rectbox, _y - _ymargin);
                    Canvas.SetLeft(_rectbox, NormalizeXPosition() - _xmargin);
                }
                else
                {
                    Canvas.SetTop(_rectbox, -(double)_height / 2.0);
                    Canvas.SetLeft(_rectbox, -(double)_width / 2.0);
                }

                Children.Add(_rectbox);

                // The text box starts read-only; Text_GotKeyboardFocus makes it editable and
                // _textbox_LostKeyboardFocus makes it read-only again.
                _textbox = new TextBox();
                _textbox.Loaded += _textbox_Loaded;
                _textbox.LostKeyboardFocus += _textbox_LostKeyboardFocus;
                _textbox.KeyUp += _textbox_KeyUp;
                _textbox.FontSize = tb.FontSize;
                _textbox.FontWeight = tb.FontWeight;
                _textbox.FontStyle = tb.FontStyle;
                _textbox.Foreground = tb.Foreground;
                _textbox.TextAlignment = tb.TextAlignment;
                _textbox.TextDecorations = tb.TextDecorations;
                _textbox.Text = _text;
                _textbox.IsReadOnly = true;
                _textbox.Background = Brushes.Transparent;
                _textbox.BorderThickness = new Thickness(0);
                _textbox.AcceptsReturn = true;

                // Measuring may shrink the font so the text fits the Viewbox height, so in that
                // case _size is read back from the text box afterwards.
                GetDimension();

                if (_vb != null)
                {
                    _size = _textbox.FontSize;
                }

                Children.Add(_textbox);
                // _element is what TextStyle and ChangeProperty cast to TextBox when they restyle
                // the label.
                _element = _textbox;

                // font attribute
                if (tb.FontWeight == FontWeights.Bold)
                    _bold = true;
                else
                    _bold = false;

                if (tb.FontStyle == FontStyles.Italic)
                    _italic = true;
                else
                    _italic = false;

                // underline
                _underline = false;

                // Only the first decoration is checked; the label counts as underlined only when
                // that one is an underline.
                if (tb.TextDecorations.Count > 0)
                {
                    TextDecoration td = tb.TextDecorations[0];

                    if (td.Location == TextDecorationLocation.Underline)
                        _underline = true;
                }
            }
        }

        /// <summary>
        /// Builds a display-only label: the TextBlock itself, or its Viewbox, becomes the child,
        /// and no TextBox, hit box or input handlers are created.
        /// </summary>
        public Text(TextBlock tb, bool hysysicon, Viewbox vb = null)
        {
            _text = tb.Text;

            if (tb.Inlines != null)
            {
                _text = "";

                foreach (Inline inl in tb.Inlines)
                {
                    if (inl is Run)
                    {
                        Run run = (Run)inl;
                        Binding b = BindingOperations.GetBinding(run, Run.TextProperty);

                        if (b != null)
                        {
                            _text += "@" + b.XPath + " ";
                        }
                        else
                        {
                            _text += run.Text;
                        }
                    }
                    else if (inl is LineBreak)
                    {
                        _text += "\r\n";
                    }
                }
            }

            // Measures from the TextBlock, so the rebuilt _text above must already be set.
            GetDimension(tb);
            InitializeAnchored(1);

            {
                if (tb.RenderTransform is TransformGroup)
                {
                    TransformGroup transform = (TransformGroup)tb.RenderTransform;
                    TranslateTransform m1 = (TranslateTransform)transform.Children[0];
                    _x = m1.X;
                    _y = m1.Y;

                    if (hysysicon)
                    {
                        _y = - _y;
                    }

                    m1.X = 0; m1.Y = 0;     // to be added to the end of transform list
                }

                _size = tb.FontSize;
                // Setup runs after _x/_y are taken from the TextBlock's translation so that _tform
                // starts at that position.
                Setup(tb, hysysicon);

                if (vb != null)
                {
                    _vb = vb;
                    _width = vb.Width;
                    _height = vb.Height;
                    _x = Canvas.GetLeft(vb);
                    _y = Canvas.GetTop(vb);
                    Children.Add(vb);
                }
                else
                {
                    Children.Add(tb);
                }

                _element = tb;

                // Unlike the editable constructor, alignment here does not shift _x, so _x remains
                // the left edge.
                switch (tb.TextAlignment)
                {
                    case TextAlignment.Center:
                        _alignment = 1;
                        break;
                    case TextAlignment.Right:
                        _alignment = 2;
                        break;
                    default:
                        _alignment = 0;
                        break;
                }

                // font attribute
                if (tb.FontWeight == FontWeights.Bold)
                    _bold = true;
                else
                    _bold = false;

                if (tb.FontStyle == FontStyles.Italic)
                    _italic = true;
                else
                    _italic = false;

                // underline
                _underline = false;

                if (tb.TextDecorations.Count > 0)
                {
                    TextDecoration td = tb.TextDecorations[0];

                    if (td.Location == TextDecorationLocation.Underline)
                        _underline = true;
                }
            }
        }

        public TextBox TextBox
        {
            get
            {
                return _textbox;
            }
        }

        /// <summary>
        /// Flips the TextBlock vertically for hysysicon labels and appends a translation to this
        /// element's RenderTransform, which must already be a TransformGroup or the cast throws.
        /// </summary>
        private void Setup(TextBlock tb, bool hysysicon)
        {
            if (hysysicon)
                tb.RenderTransform = new ScaleTransform(1, -1);

            TransformGroup transformgroup = (TransformGroup)this.RenderTransform;
            _tform = new TranslateTransform(_x, _y);
            transformgroup.Children.Add(_tform);
        }

        /// <summary>
        /// Left edge from the anchor: with _x = 30 and _width = 40, center gives 10, right gives
        /// -10, and left gives 30.
        /// </summary>
        private double NormalizeXPosition()
        {
            if (_alignment == 1)
            {
                return _x - _width * 0.5;
            }
            else if (_alignment == 2)
            {
                return _x - _width;
            }

            return _x;
        }

        public Rectangle Boundary
        {
            get
            {
                return _rectangle;
            }
        }

        /// <summary>
        /// Once the text box is laid out, shows the resolved text and sizes the hit box and handle
        /// rectangle to the rendered size.
        /// </summary>
        private void _textbox_Loaded(object sender, RoutedEventArgs e)
        {
            _textbox.Text = ConvertParam(_text);

            if (_rectbox != null)
            {
                _rectbox.Width = _textbox.ActualWidth;
                _rectbox.Height = _textbox.ActualHeight;
            }

            if (_rectangle != null)
                _rectangle.SetDimension(_textbox.ActualWidth, _textbox.ActualHeight);
        }

        private void vb_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Control.DragElement(this);
        }

        /// <summary>
        /// Effective font size is the TextBlock font scaled by how much the Viewbox stretches it:
        /// Viewbox 60 wide, TextBlock 30 wide, font 12 gives 24, written to the XML node with three
        /// significant digits.
        /// </summary>
        private void tb_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock tb = (TextBlock)_element;
            double ratio = (double)_vb.ActualWidth / tb.ActualWidth;
            _size = tb.FontSize * ratio;

            if (_attribnode != null)
            {
                _attribnode.Attributes["size"].Value = _size.ToString("G3");
            }
        }

        // new text
        public Text(IconCtrl parent, TextBox tb, double x, double y, bool hysysicon, bool centered = false)
        {
            _parent = parent;

            _new = true;
            Loaded += Text_Loaded;
            MouseLeftButtonDown += Text_MouseLeftButtonDown;
            GotKeyboardFocus += Text_GotKeyboardFocus;

            InitializeAnchored(1);
            _x = x;
            _y = y;
            _bold = _italic = _underline = false;

            if (tb != null)
            {
                // Colour, size, family and styles are captured from the given box so that GenXaml
                // and GenXmlText can write them.
                _stroke = tb.Foreground.ToString();
                _size = tb.FontSize;
                _font = tb.FontFamily.ToString();
                if (tb.FontWeight == FontWeights.Bold) _bold = true;
                if (tb.FontStyle == FontStyles.Italic) _italic = true;

                if (tb.TextDecorations.Count > 0)
                {
                    TextDecoration td = tb.TextDecorations[0];
                    if (td.Location == TextDecorationLocation.Underline) _underline = true;
                }
            }

            Entered = false;

            _rectbox = new System.Windows.Shapes.Rectangle();
            _rectbox.Fill = Brushes.Transparent;
            _rectbox.Height = 30;
            _rectbox.Width = 30;
            _width = _rectbox.Width;
            _height = _rectbox.Height;

            Canvas.SetTop(_rectbox, -15);
            Canvas.SetLeft(_rectbox, -5);

            Children.Add(_rectbox);

            if (tb == null)
            {
                _text = "(Empty)";
                _textbox = new TextBox();
                _textbox.Text = "(Empty)";
                _textbox.Foreground = Brushes.Gray;
                _textbox.Background = Brushes.Beige;
                _empty = true;
            }
            else
            {
                // The given TextBox is used directly and gets this label's handlers, not a copy.
                _textbox = tb;
                _text = tb.Text;
                _textbox.Background = Brushes.Transparent;
            }

            _textbox.LostKeyboardFocus += _textbox_LostKeyboardFocus;
            _textbox.PreviewKeyDown += _textbox_PreviewKeyDown;
            _textbox.KeyUp += _textbox_KeyUp;
            _textbox.BorderThickness = new Thickness(0);
            _textbox.TextAlignment = centered ? TextAlignment.Center : TextAlignment.Left;

            _textbox.AcceptsReturn = true;
            _size = _textbox.FontSize;

            Children.Add(_textbox);
            _element = _textbox;
            // centered sets both the box alignment and _alignment, so the anchor logic in
            // ShiftPosition and ResetPosition agrees with what is shown.
            _alignment = centered ? 1 : 0;

            GetDimension();
        }

        /// <summary>
        /// While typing, a centered or right-aligned label is re-anchored as its width changes;
        /// left-aligned text keeps its left edge without work.
        /// </summary>
        private void _textbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (_alignment != 0)
                ShiftPosition();
        }

        /// <summary>
        /// Runs before the key's text is inserted, so the first typed character replaces "(Empty)"
        /// instead of being appended to it.
        /// </summary>
        private void _textbox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_empty == true)
            {
                _textbox.Foreground = Brushes.Black;
                _textbox.Text = "";
                _empty = false;
            }
        }

        public void SetFocus()
        {
            _textbox.Focus();
        }

        /// <summary>
        /// Leaving edit mode: the box goes read-only, a changed text is stored (with a history
        /// entry when allowed), parameters are resolved for display, and the hit box, handle
        /// rectangle and XML node are updated.
        /// </summary>
        private void _textbox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // if NewFocus is EditorContextMenu (or alike), then, don't switch to Read Only
            if (e.NewFocus != null)
            {
                // Focus moving to a context menu of that type name keeps the box editable, so menu
                // commands can act on the text being edited.
                if (e.NewFocus.GetType().Name == "EditorContextMenu")
                    return;
            }

            _textbox.IsReadOnly = true;
            _textbox.Background = Brushes.Transparent;

            // The history entry is added before _text is overwritten.
            if (_text != _textbox.Text)
            {
                if (_valueset == true && _parent != null)
                    _parent.AddToHistory(HistoryCode.Change, HistorySubcode.TextContents, this, null);

                _valueset = true;
                _text = _textbox.Text;
            }

            // The raw text is always re-resolved, so "@name" tokens show as values whenever the
            // box is read-only.
            _textbox.Text = ConvertParam(_text);

            if (_valueset == false)
                return;

            // The sizes come from ActualWidth/ActualHeight as laid out at this moment.
            if (_rectbox != null)
            {
                _rectbox.Width = _textbox.ActualWidth;
                _rectbox.Height = _textbox.ActualHeight;
                _width = _rectbox.Width;
                _height = _rectbox.Height;
            }

            if (_rectangle != null)
                _rectangle.SetDimension(_textbox.ActualWidth, _textbox.ActualHeight);

            if (_attribnode != null)
                _attribnode.Attributes["text"].Value = _text;
        }

        private void Text_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (Locked == true)
                return;

            if (_textbox != null && _textbox.IsReadOnly == true)
            {
                _textbox.IsReadOnly = false;
                _textbox.Background = Brushes.Beige;
                _textbox.Text = _text;
            }
        }

        private void Text_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        public bool Entered { get; set; }
        public bool Locked { get; set; }

        /// <summary>
        /// Highlights the label: through the handle rectangle once it exists, otherwise by filling
        /// the child second from the end gold, which in the editable constructors is the hit box
        /// added just before the text box.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            if (Locked == true)
                return;

            Entered = true;

            if (_rectangle != null)
            {
                _rectangle.Highlight(true, null);
                return;
            }

            int count = Children.Count;

            if (count > 1)
            {
                UIElement uie = Children[count - 2];

                if (uie is System.Windows.Shapes.Rectangle)
                {
                    System.Windows.Shapes.Rectangle rc = (System.Windows.Shapes.Rectangle)uie;
                    rc.Fill = Brushes.Gold;
                }
            }
        }

        /// <summary>
        /// Undoes OnMouseEnter by clearing the highlight or returning the hit box fill to
        /// transparent.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (Locked == true)
                return;

            Entered = false;

            if (_rectangle != null)
            {
                _rectangle.Highlight(false, null);
                return;
            }

            int count = Children.Count;

            if (count > 1)
            {
                UIElement uie = Children[count - 2];

                if (uie is System.Windows.Shapes.Rectangle)
                {
                    System.Windows.Shapes.Rectangle rc = (System.Windows.Shapes.Rectangle)uie;
                    rc.Fill = Brushes.Transparent;
                }
            }
        }

        /// <summary>
        /// On load, literal two-character "\n" sequences in the text become real line breaks, then
        /// the hit box is swapped for a handle Rectangle.
        /// </summary>
        private void Text_Loaded(object sender, RoutedEventArgs e)
        {
            // replace \n with newline
            if (_text.Contains(@"\n") == true)
            {
                _textbox.Text = "";
                string text = _text;

                for (;;)
                {
                    // For "A\nB" this appends "A", a newline and then "B"; _text is then read back
                    // from the box, so the conversion happens only once.
                    int index = text.IndexOf(@"\n");

                    if (index < 0)
                        break;

                    string str = text.Substring(0, index);
                    _textbox.AppendText(str);
                    _textbox.AppendText(Environment.NewLine);
                    text = text.Substring(index + 2);
                }

                _textbox.AppendText(text);

                // Layout is forced so the box holds the new text before GetDimension re-measures
                // it.
                _textbox.UpdateLayout();
                _text = _textbox.Text;
                GetDimension();
            }

            // The Rectangle is inserted at the hit box's old index to keep the z-order that
            // OnMouseEnter and OnMouseLeave rely on; the _rectangle null check makes this a
            // one-time swap.
            if (_rectbox != null && _rectangle == null)
            {
                int index = Children.IndexOf(_rectbox);
                Children.Remove(_rectbox);

                _rectangle = new Rectangle(_rectbox, true);
                _rectangle.Control = Control;
                _rectangle.OnLabel = true;
                _rectangle.OnPfs = OnPfs;
                _rectangle.AddHandles();
                Children.Insert(index, _rectangle);
            }
        }

        /// <summary>
        /// Stores font attributes only; Refresh applies them to the text box.
        /// </summary>
        public void ChangeAttrib(string color, double size, string font, bool bold, bool italic, bool underscore)
        {
            _stroke = color;
            _size = size;
            _font = font;
            _bold = bold;
            _italic = italic;
            _underline = underscore;
        }

        /// <summary>
        /// Writes a &lt;Text&gt; element with world coordinates and font size in invariant culture;
        /// UpdateXml reads the same attribute names back, including lower-case "underline".
        /// </summary>
        public override string GenXmlText()
        {
            string str = "<Text " + "x=\"" + _wx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" y=\"" + _wy.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";

            if (_stroke != null)
                str += "Foreground=\"" + _stroke + "\" ";

            str += "FontSize=\"" + _size.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";

            if (_font != null)
                str += "FontFamily=\"" + _font + "\" ";

            if (_bold == true)
                str += "FontWeight=\"Bold\" ";

            if (_italic == true)
                str += "FontStyle=\"Italic\" ";

            if (_underline == true)
                str += "TextDecorations=\"underline\" ";

            str += ">";
            str += _text;
            str += "</Text>";

            return str;
        }

        /// <summary>
        /// With no explicit box width, measures the resolved text with FormattedText and then
        /// re-places the label through ResetPosition; otherwise the explicit width and height are
        /// used.
        /// </summary>
        private void GetDimension()
        {
            if (double.IsNaN(_textbox.Width) || _textbox.Width == 0)
            {
                string text = _text;
                if (_text.Contains('@'))
                    text = ConvertParam(_text);
                var formattedText = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(_textbox.FontFamily, _textbox.FontStyle, _textbox.FontWeight, _textbox.FontStretch), _textbox.FontSize, Brushes.Black);

                // A Viewbox label taller than its box has its font scaled down to fit: box height
                // 20, measured height 25, font 15 gives ratio 0.8 and font 12, and the text is
                // then measured again.
                if (_vb != null)
                {
                    if (formattedText.Height > _height && _height != 0)
                    {
                        double ratio = _height / formattedText.Height;
                        _textbox.FontSize = _textbox.FontSize * ratio;
                        formattedText = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(_textbox.FontFamily, _textbox.FontStyle, _textbox.FontWeight, _textbox.FontStretch), _textbox.FontSize, Brushes.Black);
                    }
                }

                _width = formattedText.Width;
                _height = formattedText.Height;

                ResetPosition();
            }
            else
            {
                _width = _textbox.Width;
                _height = _textbox.Height;
            }
        }

        /// <summary>
        /// Places the text box and hit box at the left edge derived from the anchor, less the
        /// margins, and gives the handle rectangle the unmargined position and the current size.
        /// </summary>
        public void ResetPosition()
        {
            double x = NormalizeXPosition();

            Canvas.SetLeft(_textbox, x - _xmargin);
            Canvas.SetTop(_textbox, _y - _ymargin);

            Canvas.SetLeft(_rectbox, x - _xmargin);
            Canvas.SetTop(_rectbox, _y - _ymargin);
            _rectbox.Width = _width;
            _rectbox.Height = _height;

            if (_rectangle != null)
            {
                _rectangle.SetPosition(x, _y);
                _rectangle.SetDimension(_width, _height);
            }
        }

        /// <summary>
        /// Measures unsized TextBlock text with its own font; an explicit Width is used together
        /// with the TextBlock's Height as it stands.
        /// </summary>
        private void GetDimension(TextBlock tb)
        {
            if (double.IsNaN(tb.Width) || tb.Width == 0)
            {
                var formattedText = new FormattedText(_text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, Brushes.Black);
                _width = formattedText.Width;
                _height = formattedText.Height;
                return;
            }

            _width = tb.Width;
            _height = tb.Height;
        }

        /// <summary>
        /// Sets the raw text; a read-only box shows it with parameters resolved, while a box being
        /// edited shows the raw tokens.
        /// </summary>
        public void TextContent(string content)
        {
            _text = content;

            if (_textbox.IsReadOnly == true)
            {
                _textbox.Text = ConvertParam(_text);
            }
            else
            {
                _textbox.Text = _text;
            }

            GetDimension();
        }

        /// <summary>
        /// The size string is parsed in invariant culture, so an invalid string makes double.Parse
        /// throw; zero or negative sizes are ignored.
        /// </summary>
        public void TextSize(string size)
        {
            double newsize = double.Parse(size, CultureInfo.InvariantCulture.NumberFormat);

            if (newsize <= 0)
                return;

            // A Viewbox label scales by the ratio of new to old size: size 10 to 15 gives factor
            // 1.5, so a Viewbox 40 wide becomes 60 and the box font is multiplied by 1.5.
            if (_vb != null)
            {
                double factor = (double)newsize / _size;
                _width = _vb.Width *= factor;
                _height = _vb.Height *= factor;
                _size = newsize;
                _textbox.FontSize *= factor;
            }
            else
            {
                _size = newsize;
                _textbox.FontSize = _size;
            }

            GetDimension();
        }

        /// <summary>
        /// Recognises "BoldText", "ItalicText" and "UnderText"; any other name changes nothing.
        /// </summary>
        public void TextStyle(string name, bool bOn)
        {
            TextBox tb = (TextBox)_element;

            if (name == "BoldText")
            {
                _bold = bOn;

                if (_bold == true)
                    tb.FontWeight = FontWeights.Bold;
                else
                    tb.FontWeight = FontWeights.Regular;
            }
            else if (name == "ItalicText")
            {
                _italic = bOn;

                if (_italic == true)
                    tb.FontStyle = FontStyles.Italic;
                else
                    tb.FontStyle = FontStyles.Normal;
            }
            else if (name == "UnderText")
            {
                _underline = bOn;

                if (_underline == true)
                    tb.TextDecorations = TextDecorations.Underline;
                else
                    tb.TextDecorations = null;
            }
        }

        /// <summary>
        /// Ends a drag. The drag offset sits in the first TranslateTransform of this element's
        /// transform group, and it is folded into _x/_y, the box's Canvas position and the handle
        /// rectangle.
        /// </summary>
        public void EndMove(IconCtrl ctrl)
        {
            TransformGroup transformgroup = (TransformGroup)this.RenderTransform;
            TranslateTransform m1 = (TranslateTransform)transformgroup.Children[0];

            // A zero offset means no move happened, so no history entry is added.
            if (m1.X == 0 && m1.Y == 0)
                return;

            if (ctrl != null)
                ctrl.AddToHistory(HistoryCode.Move, HistorySubcode.Move, this, null);

            _x += m1.X;
            _y += m1.Y;

            double x = Canvas.GetLeft(_textbox);
            double y = Canvas.GetTop(_textbox);

            Canvas.SetLeft(_textbox, x + m1.X);
            Canvas.SetTop(_textbox, y + m1.Y);

            _rectangle.Move(m1.X, m1.Y);
            m1.X = 0; m1.Y = 0;     // to be concatenated to the end of transform list
        }

        /// <summary>
        /// Moves by (dx, dy) in stored position, while the visuals move by an extra (ddx, ddy);
        /// WcToDvc passes that extra to keep a re-measured label in place.
        /// </summary>
        public void EndMove(double dx, double dy, double ddx, double ddy)
        {
            _x += dx;
            _y += dy;

            double x = Canvas.GetLeft(_textbox);
            double y = Canvas.GetTop(_textbox);

            Canvas.SetLeft(_textbox, x + dx + ddx);
            Canvas.SetTop(_textbox, y + dy + ddy);

            _rectangle.Move(dx + ddx, dy + ddy);
        }

        /// <summary>
        /// After a handle resize, takes the rectangle's base point and size, and scales the font by
        /// the width ratio: width 50 to 75 gives 1.5, so font 12 becomes 18 and height 20 becomes
        /// 30. The height follows the same ratio, not the rectangle's height.
        /// </summary>
        public void Resized()
        {
            double x, y;
            _rectangle.GetBasePoint(out x, out y);
            Canvas.SetLeft(_rectbox, x);
            Canvas.SetTop(_rectbox, y);
            Canvas.SetLeft(_textbox, x);
            Canvas.SetTop(_textbox, y);

            double cx, cy;
            _rectangle.GetDimension(out cx, out cy);
            _rectbox.Width = cx;
            _rectbox.Height = cy;
            double ratio = cx / _width;
            _textbox.FontSize *= ratio;
            _width = cx;
            _height *= ratio;

            // The anchor is rebuilt from the new left edge according to the alignment.
            _x = x;

            if (_alignment == 1)
                _x = x + (_width * 0.5);
            else if (_alignment == 2)
                _x = x + _width;

            _y = y;

            if (_vb != null)
                GetDimension();

            _size = _textbox.FontSize;

            if (_attribnode != null)
            {
                _attribnode.Attributes["size"].Value = _size.ToString("G3");
            }
        }

        /// <summary>
        /// Keeps the anchor fixed as the text width changes: with _x = 100 and a width of 40,
        /// right-aligned text starts at 60 and centered text at 80.
        /// </summary>
        private void ShiftPosition()
        {
            double cx = _textbox.ActualWidth;

            if (_alignment == 1)
                cx *= 0.5;

            Canvas.SetLeft(_textbox, _x - cx);
            Canvas.SetLeft(_rectbox, _x - cx);
            _rectangle.SetPosition(_x - cx, _y);
        }

        /// <summary>
        /// A Viewbox label is wrapped in the XML, so its first child node is passed to the base
        /// class.
        /// </summary>
        public override void XmlNode(XmlNode node)
        {
            if (_vb == null)
                base.XmlNode(node);
            else
                base.XmlNode(node.FirstChild);

            // When the node gave no stroke, GetStroke is called and the resulting _stroke is
            // applied through ChangeProperty.
            if (_stroke == null && _parent != null)
            {
                GetStroke();  // text model
                ChangeProperty("Stroke", _stroke, null, null);
            }
        }

        /// <summary>
        /// Adds the text, size, alignment and style attributes to the base node, stores the stroke
        /// as the index returned by MatchProperty, and writes X/Y into the position node. The node
        /// is kept in _attribnode for later write-backs.
        /// </summary>
        public override XmlNode GetXml(XmlDocument doc)
        {
            string sPrevious = GetStroke();   // text model

            XmlNode node = base.GetXml(doc);
            AddAttribute(node, "type", "Text");
            AddAttribute(node, "text", _text);
            AddAttribute(node, "size", _size.ToString());

            int index = MatchProperty(doc, "Stroke", sPrevious);
            AddAttribute(node, "stroke", index.ToString());
            AddAttribute(node, "align", _alignment.ToString());
            AddAttribute(node, "bold", _bold.ToString());
            AddAttribute(node, "italic", _italic.ToString());
            AddAttribute(node, "underline", _underline.ToString());

            AddPositionNode();

            AddAttribute(_positionnode, "var1", "X");
            AddAttribute(_positionnode, "value1", _x.ToString());
            AddAttribute(_positionnode, "var2", "Y");
            AddAttribute(_positionnode, "value2", _y.ToString());

            _attribnode = node;

            return node;
        }

        /// <summary>
        /// The x used for the TextBlock transform and the Viewbox is the left edge. A read-only
        /// label with a Viewbox keeps the left edge in _x and writes it as it is.
        /// </summary>
        public override string GenXaml(bool bCurrent, bool ResolveAnchor, double offx = 0, double offy = 0, bool independent = false)
        {
            double x = _x;
            string text = _text;

            // Text is escaped for '&' only, because it goes into XAML element content.
            if (text.Contains('&'))
            {
                text = text.Replace("&", "&amp;");
            }

            // x becomes the left edge of the label; for example, centered text with _x 30 and
            // width 40 is written at 10.
            string alignment = "Left";

            if (_alignment == 1)
            {
                alignment = "Center";
                x = _x - _width * 0.5;
            }
            else if (_alignment == 2)
            {
                alignment = "Right";
                x = _x - _width;
            }

            string str = "";

            // Three layouts are written: a Viewbox with its stored size, a Viewbox sized from the
            // rendered box for new text, or a bare TextBlock with explicit size and a render
            // transform.
            if (_vb != null)
            {
                str += "<Viewbox";
                str += " StretchDirection=\"Both\" Stretch=\"Uniform\"";
                str += " Canvas.Left=\"" + (_textbox != null ? x : _x).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
                str += " Canvas.Top=\"" + _y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
                str += " Width=\"" + _width.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
                str += " Height=\"" + _height.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
                str += ">";
                str += "<TextBlock";
                str += " FontSize=\"" + _size.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            }
            else if (_new == true && _textbox != null)
            {
                str += "<Viewbox";
                str += " StretchDirection=\"Both\" Stretch=\"Uniform\"";
                str += " Canvas.Left=\"" + x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
                str += " Canvas.Top=\"" + _y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
                str += " Width=\"" + _textbox.ActualWidth.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
                str += " Height=\"" + _textbox.ActualHeight.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
                str += ">";
                str += "<TextBlock";
                str += " FontSize=\"" + _size.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            }
            else
            {
                str += "<TextBlock";
                str += " Width=\"" + _width.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
                str += " Height=\"" + _height.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
                str += " FontSize=\"" + _size.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            }

            // The "----" and "None" stroke values write no Foreground, so the default brush
            // applies.
            if (_stroke != "----" && _stroke != "None")
                str += " Foreground=\"" + PropertyXaml(_stroke) + "\"";

            str += " TextAlignment=\"" + alignment + "\"";

            if (_bold == true)
                str += " FontWeight=\"Bold\"";

            if (_italic == true)
                str += " FontStyle=\"Italic\"";

            if (_underline == true)
                str += " TextDecorations=\"Underline\"";

            str += ">";

            if (_vb == null)
            {
                // Only TextBlock labels that are not new carry their position as a translation;
                // Viewbox labels use Canvas.Left/Top instead.
                if (_textbox == null || _new == false)
                {
                    str += "<TextBlock.RenderTransform>";
                    str += "<TransformGroup>";
                    str += "<TranslateTransform X=\"" + x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" " + "Y=\"" + (Control.HysysIcon ? -_y : _y).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" />";
                    str += "</TransformGroup>";
                    str += "</TextBlock.RenderTransform>";
                }
            }


            // Plain single-line text is written directly; any "@" or CRLF switches to explicit
            // inlines.
            if (text.Contains('@') == false && text.Contains("\r\n") == false)
            {
                str += text;
            }
            else
            {
                bool bMulti = false;

                str += "<TextBlock.Inlines>";

                // "T=@PV_001 degC" with bCurrent false becomes <Run>T=</Run>, a Run bound to XPath
                // PV_001, and <Run> degC</Run>. With bCurrent true the bound Run is replaced by
                // the current value.
                for (;;)
                {
                    int index = text.IndexOf('@');

                    if (index < 0)
                        break;

                    bMulti = true;

                    string front = text.Substring(0, index);
                    front = EmbedLineBreak(ref str, front);
                    str += "<Run>" + front + "</Run>";
                    text = text.Substring(index + 1);

                    // A parameter name ends at the first space or at the end of the text; the
                    // space is kept in what remains.
                    index = text.IndexOf(' ');
                    string param;

                    if (index < 0)
                    {
                        param = text;
                    }
                    else
                    {
                        param = text.Substring(0, index);
                    }

                    if (bCurrent)
                    {
                        string val = Control.GetAttribValue(param, null);
                        str += "<Run>" + val + "</Run>";
                    }
                    else
                    {
                        str += "<Run Text=\"{Binding XPath=" + param + "}\" />";
                    }

                    if (index < 0)
                    {
                        text = "";
                        break;
                    }

                    text = text.Substring(index);
                }

                // Trailing text goes into a Run when parameters were present; otherwise, for
                // CRLF-only text, it is written bare after its LineBreaks.
                if (text.Length > 0)
                {
                    text = EmbedLineBreak(ref str, text);

                    if (bMulti)
                    {
                        str += "<Run>" + text + "</Run>";
                    }
                    else
                    {
                        str += text;
                    }
                }

                str += "</TextBlock.Inlines>";
            }

            str += "</TextBlock>";

            if (_vb != null || (_textbox != null && _new == true))
            {
                str += "</Viewbox>";
            }

            return str;
        }

        private string ConvertParam(string text)
        {
            _params = new List<string>();
            string str = "";

            for (;;)
            {
                int index = text.IndexOf('@');

                if (index < 0)
                {
                    str += text;
                    break;
                }

                string front = text.Substring(0, index);
                str += front;

                text = text.Substring(index + 1);
                index = text.IndexOf(' ');
                string param;

                if (index < 0)
                {
                    param = text;
                }
                else
                {
                    param = text.Substring(0, index);
                }

                _params.Add(param);
                string val = Control.GetAttribValue(param, null);
                str += val;

                if (index < 0)
                {
                    text = "";
                    break;
                }

                text = text.Substring(index);
            }

            return str;
        }

        /// <summary>
        /// Refreshes the shown text only when the changed parameter is used by this label and the
        /// box is not being edited.
        /// </summary>
        public void UpdateParam(string param)
        {
            if (_params != null && _params.Contains(param) && _textbox.IsReadOnly == true)
            {
                _textbox.Text = ConvertParam(_text);
                GetDimension();
            }
        }

        /// <summary>
        /// Appends each segment before a CRLF to code, each followed by &lt;LineBreak /&gt;, and
        /// returns the tail after the last break: "a\r\nb" adds "a&lt;LineBreak /&gt;" and returns
        /// "b".
        /// </summary>
        private string EmbedLineBreak(ref string code, string str)
        {
            while (str.Contains("\r\n"))
            {
                int index = str.IndexOf("\r\n");

                string front = str.Substring(0, index);
                code += front;

                code += "<LineBreak />";
                str = str.Substring(index + 2);
            }

            return str;
        }

        public override string GenSvg()
        {
            string fragment = "";
            string text = _text;

            if (text.Contains('&'))
            {
                text = text.Replace("&", "&amp;");
            }

            // when _text contains a parameter of '@PV_001 TW_010'...
            if (text.Contains('@'))
            {
                fragment += "<g>";

                fragment += "<metadata>";
                string str = text;

                for (;;)
                {
                    int index = str.IndexOf('@');

                    if (index < 0)
                        break;

                    str = str.Substring(index + 1);
                    index = str.IndexOf(' ');
                    string param = index < 0 ? str : str.Substring(0, index);
                    fragment += "<text context=\"" + param + "\"/>";

                    if (index < 0)
                        break;

                    str = str.Substring(index);
                }

                fragment += "</metadata>";
            }
 
            fragment += "<text fill=\"black\" " + "x=\"" + _x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" " + "y=\"" + _y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\">";
            fragment += text;
            fragment += "</text>";

            if (text.Contains('@'))
            {
                fragment += "</g>";
            }

            return fragment;
        }

        /// <summary>
        /// Widens the running bounding box by the rectangle from (_x, _y) to (_x + _width, _y +
        /// _height).
        /// </summary>
        public override void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
        {
            if (_x < minx)
                minx = _x;

            if (_y < miny)
                miny = _y;

            if (_x + _width > maxx)
                maxx = _x + _width;

            if (_y + _height > maxy)
                maxy = _y + _height;
        }

        /// <summary>
        /// TextBlock labels are moved through their Viewbox's Canvas position or through _tform;
        /// the base class then handles its own part.
        /// </summary>
        public override void Move(double dx, double dy)
        {
            _x += dx;
            _y += dy;

            if (_vb != null)
            {
                Canvas.SetLeft(_vb, _x);
                Canvas.SetTop(_vb, _y);
            }
            else
            {
                if (_tform != null)
                {
                    _tform.X = _x;
                    _tform.Y = _y;
                }
            }

            base.Move(dx, dy);
        }

        public override void ChangeProperty(string property, string value, XmlNode gradientsnode, XmlNamespaceManager nsmgr)
        {
            if (value == null)
                return;

            if (property == "Stroke" || property == "TextColor")
            {
                _stroke = value;

                TextBox tb = (TextBox)_element;

                if (value[0] == '@')
                {
                    tb.Foreground = MappedBrush(value.Substring(1));
                }
                else if (value == "Default")
                {
                    tb.Foreground = MappedBrush("Color");
                }
                else if (value != "None")
                {
                    SolidColorBrush brush = new SolidColorBrush();
                    brush.Color = ColorFromString(value);
                    tb.Foreground = brush;
                }
            }
            else if (property == "Alignment")
            {
                TextBox tb = (TextBox)_element;

                if (value == "Left")
                {
                    if (_alignment != 0)
                        Control.AddToHistory(HistoryCode.Change, HistorySubcode.Align, this, null);

                    _alignment = 0;
                    tb.TextAlignment = TextAlignment.Left;
                }
                else if (value == "Center")
                {
                    if (_alignment != 1)
                        Control.AddToHistory(HistoryCode.Change, HistorySubcode.Align, this, null);

                    _alignment = 1;
                    tb.TextAlignment = TextAlignment.Center;
                }
                else if (value == "Right")
                {
                    if (_alignment != 2)
                        Control.AddToHistory(HistoryCode.Change, HistorySubcode.Align, this, null);

                    _alignment = 2;
                    tb.TextAlignment = TextAlignment.Right;
                }

                ResetPosition();
            }
        }

        /// <summary>
        /// Reads back the attributes GenXmlText writes; a missing attribute comes from
        /// GetString/GetDouble as they define it.
        /// </summary>
        public void UpdateXml(XmlNode node)
        {
            _wx = GetDouble(node, "x");
            _wy = GetDouble(node, "y");
            _text = node.InnerText;

            _stroke = GetString(node, "Foreground");
            _size = GetDouble(node, "FontSize");
            _font = GetString(node, "FontFamily");
            _bold = GetString(node, "FontWeight") == "Bold";
            _italic = GetString(node, "FontStyle") == "Italic";
            _underline = GetString(node, "TextDecorations") == "underline";
        }

        /// <summary>
        /// Applies the stored attributes to the text box; _stroke must be a string ColorFromString
        /// accepts.
        /// </summary>
        public void Refresh()
        {
            _textbox.Foreground = new SolidColorBrush(ColorFromString(_stroke));
            _textbox.FontSize = _size;
            if (_font != null) _textbox.FontFamily = new FontFamily(_font);
            _textbox.FontWeight = _bold ? FontWeights.Bold : FontWeights.Normal;
            _textbox.FontStyle = _italic ? FontStyles.Italic : FontStyles.Normal;
            _textbox.TextDecorations = _underline ? TextDecorations.Underline : null;
        }

        /// <summary>
        /// Writes an offset position into the position node without moving the label.
        /// </summary>
        public override void UpdateValues(double dx, double dy)
        {
            if (_positionnode == null)
                return;

            _positionnode.Attributes["value1"].Value = (_x + dx).ToString();
            _positionnode.Attributes["value2"].Value = (_y + dy).ToString();
        }

        /// <summary>
        /// An unparsable value becomes 0, because TryParse sets its out value on failure; names
        /// other than Value1 and Value2 only re-measure and refresh handles.
        /// </summary>
        public override string ChangeValue(string name, string value)
        {
            double val = 0;
            double.TryParse(value, out val);

            if (name == "Value1")
            {
                _x = val;
            }
            else if (name == "Value2")
            {
                _y = val;
            }

            GetDimension();
            RefreshHandles();
            return "";
        }

        /// <summary>
        /// Copies the box's rendered size into the handle rectangle and hit box, and its width into
        /// _width; nothing happens before _rectangle exists.
        /// </summary>
        public void SizeChange()
        {
            if (_rectangle != null)
            {
                _rectangle.SetDimension(_textbox.ActualWidth, _textbox.ActualHeight);
                _rectbox.Width = _textbox.ActualWidth;
                _rectbox.Height = _textbox.ActualHeight;
                _width = _rectbox.Width;
            }
        }

        /// <summary>
        /// Converts world to device coordinates. If the shown text differed from the text it should
        /// show (parameters resolved while read-only), the box is re-measured first, and the size
        /// difference is split for centered text so the anchor stays put.
        /// </summary>
        public override void WcToDvc(ViewCoeff coeff)
        {
            // Device position of the world point, later turned into a move of dx - _x, dy - _y.
            double dx, dy;
            coeff.WcToDvc(_wx, _wy, out dx, out dy);

            bool bChange = false;
            string text = _textbox.IsReadOnly ? ConvertParam(_text) : _text;

            if (_textbox.Text != text)
            {
                _textbox.Text = text;
                bChange = true;
            }

            double ddx = 0;
            double ddy = 0;

            // After re-layout, the size change is turned into an extra shift: for centered text
            // that went from width 40 to 30, ddx = (40 - 30) * 0.5 = 5.
            if (bChange)
            {
                _textbox.UpdateLayout();

                // width, height
                _rectbox.Width = _textbox.ActualWidth;
                _rectbox.Height = _textbox.ActualHeight;
                _rectangle.SetDimension(_textbox.ActualWidth, _textbox.ActualHeight);

                // left, _top
                ddx = _width - _rectbox.Width;
                _width = _rectbox.Width;

                if (_alignment == 1)
                    ddx *= 0.5;

                ddy = _height - _rectbox.Height;

                if (_alignment == 1)
                    ddy *= 0.5;

                _height = _rectbox.Height;
            }
            
            EndMove(dx - _x, dy - _y, ddx, ddy);
        }

        public override void DvcToWc(ViewCoeff coeff)
        {
            coeff.DvcToWc(_x, _y, out _wx, out _wy);
        }
    }
}

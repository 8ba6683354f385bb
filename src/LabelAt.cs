/*
 * A small draggable marker on the icon canvas that shows where a label goes. Its position lives in
 * _x and _y and is shown through the last translate of the transform built in Render. A drag
 * copies the position to _x0 and _y0, Move shifts that copy, and EndMove makes it the new
 * position. Loading and Save convert between stored units and canvas units, scaling by 100 or,
 * with KBase, by 2500, and flipping y unless HysysIcon is set.
 */
using System;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Globalization;

namespace IconCtrl
{
    /// <summary>
    /// 레이블 위치를 표시하는 심벌
    /// </summary>
    public class LabelAt : BaseObj
    {
        private double _x; //심벌 위치
        private double _y;
        private TranslateTransform _tform;
        private IconCtrl _parent;
        private System.Windows.Shapes.Rectangle _back;

        //드래그 관련
        private bool _indrag;
        /// <summary>
        /// Working position during a drag; EndMove resets it to zero.
        /// </summary>
        private double _x0; //드래그 시작 임시 위치
        private double _y0;

        /// <summary>
        /// XmlNode를 이용한 생성자
        /// </summary>
        public LabelAt(XmlNode node, IconCtrl parent)
        {
            _parent = parent;
            double unit = 100.0;
            // With x 1.5 and y 2 stored, the position becomes (150, -200), or (3750, -5000) with
            // KBase; HysysIcon keeps y positive.
            if (_parent.KBase) unit = 2500.0;
            _x = GetDouble(node, "x") * unit;
            _y = GetDouble(node, "y") * unit;
            if (!_parent.HysysIcon) _y = -_y;

            this.MouseDown += new MouseButtonEventHandler(LabelAt_MouseDown);
        }

        /// <summary>
        /// 위치를 지정하는 생성자
        /// </summary>
        public LabelAt(double x, double y, IconCtrl parent)
        {
            _parent = parent;

            _x = x;
            _y = y;

            this.MouseDown += new MouseButtonEventHandler(LabelAt_MouseDown);
        }

        #region Mouse handling

        private void LabelAt_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_indrag) return; //드래그 중

            // A drag starts only if the parent accepts it; a press during a drag is ignored above.
            if (_parent.DragLabelAt(this))
            { //드래그 기능 설정된 상태, 레이블 이동 중
                _x0 = _x;
                _y0 = _y;
                _indrag = true;
            }
        }

        #endregion

        /// <summary>
        /// 낱개 observable 부재 표시 초기화
        /// </summary>
        public void Render(bool visible)
        {
            this.ToolTip = "Label Position";

            //변환 정의
            TransformGroup group = new TransformGroup();
            group.Children.Add(new TranslateTransform(0, 0));
            group.Children.Add(new ScaleTransform(1, 1));
            // Only this translate carries the position. Move and SetLocation change it, so Render
            // must run before either of them.
            group.Children.Add(_tform = new TranslateTransform(_x, _y));
            this.RenderTransform = group;

            //클릭 가능 부분 설정
            _back = new System.Windows.Shapes.Rectangle();
            Canvas.SetTop(_back, -6);
            Canvas.SetLeft(_back, -6);
            _back.Width = 12;
            _back.Height = 12;
            // The transparent fill keeps the whole 12 by 12 square around the centre clickable,
            // not just the thin outline.
            _back.Fill = Brushes.Transparent;
            this.Children.Add(_back);

            // Draws a diamond with a cross through its centre.
            System.Windows.Shapes.Polyline polyline = new System.Windows.Shapes.Polyline();
            polyline.Stroke = Brushes.Blue;
            polyline.StrokeThickness = 0.5;
            polyline.Points.Add(new Point(-6, 0));
            polyline.Points.Add(new Point(0, -6));
            polyline.Points.Add(new Point(6, 0));
            polyline.Points.Add(new Point(0, 6));
            polyline.Points.Add(new Point(-6, 0));
            polyline.Points.Add(new Point(6, 0));
            polyline.Points.Add(new Point(0, -6));
            polyline.Points.Add(new Point(0, 6));
            this.Children.Add(polyline);
            if (!visible) this.Visibility = System.Windows.Visibility.Hidden;
            Panel.SetZIndex(this, 100);
        }

        /// <summary>
        /// 위치 이동
        /// </summary>
        public override void Move(double dx, double dy)
        {
            // Offsets add up on the drag copy; _x and _y change only at EndMove.
            _x0 += dx;
            _y0 += dy;
            _tform.X = _x0;
            _tform.Y = _y0;
            base.Move(dx, dy);
        }

        /// <summary>
        /// 부재 이동 종료
        /// </summary>
        public void EndMove()
        {
            _indrag = false;
            _x = _x0;
            _y = _y0;
            _x0 = 0;
            _y0 = 0;
        }

        /// <summary>
        /// 저장 상태로 변환
        /// </summary>
        public void Save(XmlNode root, XmlNamespaceManager nsmgr)
        {
            // Any existing LabelAt node is removed first, so the file holds only one.
            XmlNode node = root.SelectSingleNode("y:LabelAt", nsmgr);
            if (node != null)
                node.ParentNode.RemoveChild(node); //기존 LabelAt 제거(다중정의 방지)
            node = root.OwnerDocument.CreateElement("LabelAt", nsmgr.LookupNamespace("y"));
            root.AppendChild(node);
            double unit = 100.0;
            if (_parent.KBase) unit = 2500.0;
            // Inverse of the loading constructor: 150 saves as 1.5 with unit 100, and y -200 saves
            // as 2 unless HysysIcon.
            AddAttribute(node, "x", (_x / unit).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            if (!_parent.HysysIcon)
                AddAttribute(node, "y", (-_y / unit).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            else AddAttribute(node, "y", (_y / unit).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
        }

        /// <summary>
        /// 위치값 구하기
        /// </summary>
        public void GetLocation(out double x, out double y)
        {
            x = _x;
            y = _y;
        }

        /// <summary>
        /// 위치 설정
        /// </summary>
        public void SetLocation(double x, double y)
        {
            // Sets the position at once, without the drag copy; HistoryLabel uses this to swap
            // positions on undo and redo.
            _x = x;
            _y = y;

            _tform.X = _x;
            _tform.Y = _y;
        }
    }
}

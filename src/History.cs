/*
 * Undo and redo records for the icon editor, each derived from HistoryItem or HistoryObj and tied
 * to the editing action it reverses. Records for a property change mostly keep the value from
 * before the action and swap it with the live value on each Undo or Redo, so one record toggles
 * back and forth. HistoryMove does the same with whole geometry snapshots held in HistoryLine,
 * HistoryRectangle, HistoryEllipse, HistoryPolygon, HistoryPath, HistoryText and HistoryGroupObj.
 * Records that add, remove, group or reorder keep the element and its position, and redo the
 * change on the in-memory lists, the WPF children and the XML data nodes together so the three
 * stay in the same order. HistoryGroup bundles several records into one step. Commit captures
 * state when a record is made, and Append, where used, adds context such as the owning group.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Xml;

namespace IconCtrl
{
    /// <summary>
    /// 이력 보관 클래스(그룹화)
    /// </summary>
    public class HistoryGrouping : HistoryItem
    {
        /// <summary>
        /// Selects which action the record reverses: Group, Ungroup, or Delete of a single member
        /// from a group.
        /// </summary>
        private HistorySubcode m_subcode;
        /// <summary>
        /// Members of the group at Commit time; DoGroup moves exactly these back into the group
        /// when it rebuilds it.
        /// </summary>
        private List<Element> m_members;
        /// <summary>
        /// Null when the group sits directly on the current layer, and DoGroup then works on the
        /// layer lists instead.
        /// </summary>
        private Group m_parent; //그룹 부재의 소속 그룹
        /// <summary>
        /// Position of the deleted member among the parent's visual children, taken by Append
        /// before the removal so Undo can put it back at the same index.
        /// </summary>
        private int m_childindex;
        /// <summary>
        /// Position among the parent's Members; Undo also uses it as the position among the
        /// parent's XML child nodes.
        /// </summary>
        private int m_memberindex;
        /// <summary>
        /// Deep copy of the deleted member's data node, held in a separate XmlDocument so later
        /// edits to the live node do not change it.
        /// </summary>
        private XmlNode m_savednode;

        public HistoryGrouping(BaseObj obj, HistorySubcode subcode)
            : base(obj)
        {
            m_subcode = subcode;
            m_members = new List<Element>();
        }

        public override string Description
        {
            get
            {
                // Any other subcode gives an empty description.
                string s = "";
                switch (m_subcode)
                {
                    case HistorySubcode.Group:
                        s = "Group";
                        break;
                    case HistorySubcode.Ungroup:
                        s = "Ungroup";
                        break;
                    case HistorySubcode.Delete:
                        s = "Delete Group Member";
                        break;
                }
                return s;
            }
        }

        /// <summary>
        /// For Delete nothing more is stored here, because Append supplies the parent and
        /// positions. For Group and Ungroup the parent and the member list are captured at the
        /// moment Commit runs.
        /// </summary>
        public override void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
        {
            base.Commit(iconctrl, obj, subcode);
            if (subcode == HistorySubcode.Delete) return;
            Group o = (Group)m_obj;
            m_parent = o.Parent;
            // References are copied into a separate list, so later changes to o.Members do not
            // alter what DoGroup restores.
            foreach (Element e in o.Members)
                m_members.Add(e);
        }

        public override void Append(BaseObj obj, HistorySubcode subcode)
        {
            // Here obj is the group that owns the member being deleted, and m_obj is the member
            // itself. Append must run before the member is removed, otherwise both indexes come
            // back as -1.
            m_parent = (Group)obj;
            m_childindex = m_parent.Children.IndexOf((Element)m_obj);
            m_memberindex = m_parent.Members.IndexOf((Element)m_obj);
            // Importing into a fresh document detaches the copy from the live document.
            XmlDocument doc = new XmlDocument();
            m_savednode = doc.ImportNode(((Element)m_obj).DataNode, true);
        }

        public override void Undo(IconCtrl iconctrl, ref List<string> modified)
        {
            if (m_subcode == HistorySubcode.Delete)
            {
                Element e = (Element)m_obj;
                // Visual child and member list are restored first, so CalcSize sees the member
                // again.
                m_parent.Children.Insert(m_childindex, e); //UIElement
                m_parent.Members.Insert(m_memberindex, e);
                m_parent.CalcSize(false, false); //부재에 의해 그룹크기 영역 확장/축소 적용
                // The saved copy is imported back into the document that owns the element's node
                // so it can be inserted there; the element's DataNode then refers to this new
                // node.
                e.DataNode = e.DataNode.OwnerDocument.ImportNode(m_savednode, true);
                int i = 0;
                bool inserted = false;
                // Counts every child node of the parent's XML, not only member nodes. With
                // m_memberindex 2 the node goes before the third child; if the index is past the
                // last child, the loop ends without inserting and the node is appended.
                foreach (XmlNode n in m_parent.DataNode.ChildNodes)
                {
                    if (m_memberindex == i)
                    {
                        m_parent.DataNode.InsertBefore(e.DataNode, n);
                        inserted = true;
                        break;
                    }
                    i++;
                }
                if (!inserted) m_parent.DataNode.AppendChild(e.DataNode);
                return;
            }
            // For Group and Ungroup, DoGroup receives the action to reverse: an undone Group
            // dissolves the group, an undone Ungroup rebuilds it.
            DoGroup(iconctrl, m_subcode);
        }

        public override void Redo(IconCtrl iconctrl, ref List<string> modified)
        {
            if (m_subcode == HistorySubcode.Delete)
            {
                // Redo of a Delete takes the member out of the visual children, the member list
                // and the parent's XML, then recomputes the group bounds.
                Element e = (Element)m_obj;
                m_parent.Children.Remove(e); //UIElement
                m_parent.Members.Remove(e);
                m_parent.DataNode.RemoveChild(e.DataNode);
                m_parent.CalcSize(false, false); //부재에 의해 그룹크기 영역 확장/축소 적용
                return;
            }
            // The subcode is flipped, so redoing a Group rebuilds the group and redoing an Ungroup
            // dissolves it again.
            DoGroup(iconctrl, m_subcode == HistorySubcode.Group ? HistorySubcode.Ungroup : HistorySubcode.Group);
        }

        /// <summary>
        /// The subcode names the action to reverse. Group dissolves o through Group.Ungroup;
        /// Ungroup rebuilds it from m_members. The container is the parent group when m_parent is
        /// set, otherwise the current layer with its children, element list and XML element list.
        /// </summary>
        private void DoGroup(IconCtrl iconctrl, HistorySubcode subcode)
        {
            Group o = (Group)m_obj;
            if (subcode == HistorySubcode.Group)
            {
                // Passes the container, its element list and the group's data node to
                // Group.Ungroup.
                if (m_parent == null)
                    o.Ungroup(iconctrl.CurLayer, iconctrl.CurLayer.Elements, o.DataNode);
                else o.Ungroup(m_parent, m_parent.Members, o.DataNode);
            }
            else if (subcode == HistorySubcode.Ungroup)
            {
                // Each saved member leaves the container's visuals, element list and XML and is
                // added to o again.
                foreach (Element e in m_members)
                {
                    if (m_parent == null)
                        iconctrl.CurLayer.Children.Remove(e);
                    else m_parent.Children.Remove(e);
                    // Move gets the negated group offset, so with _bx 40 and _by 10 it receives
                    // (-40, -10) before o.Add.
                    e.Move(-o._bx, -o._by); //초기 offset 보정
                    o.Add(e);
                    if (m_parent == null)
                    {
                        iconctrl.CurLayer.Elements.Remove(e);
                        iconctrl.ElementList.RemoveChild(e.DataNode);
                    }
                    else
                    {
                        m_parent.Members.Remove(e);
                        m_parent.DataNode.RemoveChild(e.DataNode);
                    }
                }
                // The group's XML is regenerated after all members were added, so it includes
                // them, and it is created in the document of the old node.
                XmlNode n = o.GetXml(o.DataNode.OwnerDocument);
                if (m_parent == null)
                {
                    iconctrl.CurLayer.Children.Add(o);
                    // The group goes to index 0 of the element list and becomes the first XML
                    // child, so both orders stay matched.
                    iconctrl.CurLayer.Elements.Insert(0, o); //undo시 index값 갖도록(편집순서 보장)
                    iconctrl.ElementList.InsertBefore(n, iconctrl.ElementList.FirstChild);
                }
                else
                {
                    m_parent.Children.Add(o);
                    m_parent.Members.Insert(0, o);
                    m_parent.DataNode.InsertBefore(n, m_parent.DataNode.FirstChild);
                }
            }
        }
    }

    /// <summary>
    /// Z 편집 순서 변경 이력 보관 클래스
    /// </summary>
    public class HistoryZIndex : HistoryItem
    {
        private HistorySubcode m_subcode;
        /// <summary>
        /// Null for a layer element; Append sets it for a group member and DoMove then reorders
        /// inside that group.
        /// </summary>
        private Group m_group; //그룹 부재의 경우 지정, 레이어 부재의 경우 미지정

        public HistoryZIndex(BaseObj obj, HistorySubcode subcode)
            : base(obj)
        {
            m_subcode = subcode;
            m_group = null;
        }

        public override string Description
        {
            get
            {
                string s = "";
                switch (m_subcode)
                {
                    case HistorySubcode.Raise:
                        s = "Raise";
                        break;
                    case HistorySubcode.Lower:
                        s = "Lower";
                        break;
                }
                // Raise on a record with _type Rectangle gives "Raise Rectangle"; any other
                // subcode gives a leading space and the type.
                return s + " " + _type;
            }
        }

        /// <summary>
        /// Does not call the base Commit; it keeps only the element and a short type name for
        /// Description.
        /// </summary>
        public override void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
        {
            m_obj = obj;
            _type = obj.GetType().ToString();
            // Strips the nine-character namespace prefix, so IconCtrl.Rectangle becomes Rectangle.
            if (_type.StartsWith("IconCtrl.")) _type = _type.Substring(9);
        }

        public override void Append(BaseObj obj, HistorySubcode subcode)
        {
            m_group = (Group)obj;
        }

        public override void Undo(IconCtrl iconctrl, ref List<string> modified)
        {
            // Undo moves one step in the direction named by m_subcode, and Redo moves one step the
            // other way.
            DoMove(iconctrl, m_subcode);
        }

        public override void Redo(IconCtrl iconctrl, ref List<string> modified)
        {
            DoMove(iconctrl, m_subcode == HistorySubcode.Lower ? HistorySubcode.Raise : HistorySubcode.Lower);
        }

        /// <summary>
        /// Moves the element by one position in both the member or element list and the XML,
        /// swapping it with its neighbour. For Lower the element must not be first and for Raise it
        /// must not be last, or the Insert call throws.
        /// </summary>
        private void DoMove(IconCtrl iconctrl, HistorySubcode subcode)
        {
            Element element = (Element)m_obj;
            if (m_group != null)
            { //그룹 소속 부재
                int i = m_group.Members.IndexOf(element);
                m_group.Members.RemoveAt(i);
                // The XML sibling is read before the node is removed, because a removed node has
                // no siblings.
                XmlNode node = element.DataNode.ParentNode;
                XmlNode sibling;
                if (subcode == HistorySubcode.Raise)
                {
                    m_group.Members.Insert(i + 1, element);
                    sibling = element.DataNode.NextSibling;
                }
                else
                {
                    m_group.Members.Insert(i - 1, element);
                    sibling = element.DataNode.PreviousSibling;
                }
                node.RemoveChild(element.DataNode);
                // A new node is built from the element instead of reinserting the old one. Raise
                // puts it after the former next sibling and Lower before the former previous one,
                // so the two adjacent nodes trade places.
                XmlNode memberNode = element.GetXml(iconctrl.WholeList);
                if (subcode == HistorySubcode.Raise)
                    node.InsertAfter(memberNode, sibling);
                else node.InsertBefore(memberNode, sibling);
                m_group.RefreshMembers();
            }
            else
            { //레이어 소속 부재
                int i = iconctrl.CurLayer.Elements.IndexOf(element);
                iconctrl.CurLayer.Elements.RemoveAt(i);
                XmlNode sibling;
                if (subcode == HistorySubcode.Raise)
                {
                    iconctrl.CurLayer.Elements.Insert(i + 1, element);
                    // The neighbouring element node comes from the iconctrl helpers rather than
                    // the raw sibling, and it is read before the node is removed.
                    sibling = iconctrl.NextElementNode(element.DataNode);
                }
                else
                {
                    iconctrl.CurLayer.Elements.Insert(i - 1, element);
                    sibling = iconctrl.PreviousElementNode(element.DataNode);
                }
                iconctrl.ElementList.RemoveChild(element.DataNode);
                XmlNode iconNode = element.GetXml(iconctrl.WholeList);
                if (subcode == HistorySubcode.Raise)
                    iconctrl.ElementList.InsertAfter(iconNode, sibling);
                else iconctrl.ElementList.InsertBefore(iconNode, sibling);
                // Refreshes the layer after both the list and the XML have changed.
                iconctrl.RefreshElements();
            }
        }
    }

    /// <summary>
    /// 이력 보관 클래스(여러 이력 항목 묶음 처리)
    /// </summary>
    public class HistoryGroup : HistoryItem
    {
        /// <summary>
        /// Records in the order they were added.
        /// </summary>
        private List<History> m_list;
        private bool m_reverse;  //undo/redo 처리 순서(true=정순,false=처리순)

        /// <summary>
        /// No object is passed; the given name is the Description.
        /// </summary>
        public HistoryGroup(string name, bool reverse)
        {
            _type = name;
            m_reverse = reverse;
            m_list = new List<History>();
        }

        public override string Description
        {
            get
            {
                return _type;
            }
        }

        public bool Empty
        {
            get
            {
                return m_list.Count == 0;
            }
        }

        public History GetLast
        {
            get
            {
                // Null when the group holds no records.
                if (m_list.Count == 0) return null;
                return m_list[m_list.Count - 1];
            }
        }

        public void SetDescription(string description)
        {
            _type = description;
        }

        public void Add(History history)
        {
            m_list.Add(history);
        }

        public override void Undo(IconCtrl iconctrl, ref List<string> modified)
        {
            // With records A, B, C: when m_reverse is true, Undo runs A, B, C and Redo runs C, B,
            // A; when false, Undo runs C, B, A and Redo runs A, B, C.
            if (m_reverse)
            {
                foreach (History h in m_list)
                    h.Undo(iconctrl, ref modified);
            }
            else
            {
                int n = m_list.Count;
                for (int i = n - 1; i >= 0; i--)
                {
                    History h = m_list[i];
                    h.Undo(iconctrl, ref modified);
                }
            }
        }

        /// <summary>
        /// Replays in the order opposite to Undo's.
        /// </summary>
        public override void Redo(IconCtrl iconctrl, ref List<string> modified)
        { //undo순서와 역순으로 처리
            if (m_reverse)
            {
                for (int i = m_list.Count - 1; i >= 0; i--)
                    m_list[i].Redo(iconctrl, ref modified);
            }
            else
            {
                foreach (History h in m_list)
                    h.Redo(iconctrl, ref modified);
            }
        }
    }

    /// <summary>
    /// 이력 보관 클래스(레이블 위치 표시/감춤)
    /// </summary>
    public class HistoryLabel : HistoryItem
    {
        private HistorySubcode m_subcode;
        /// <summary>
        /// Stored label position; after each Move undo or redo it holds the position from before
        /// that call.
        /// </summary>
        private double m_x;
        private double m_y;

        public HistoryLabel(BaseObj obj, HistorySubcode subcode)
            : base(obj)
        {
            m_subcode = subcode;
        }

        public override string Description
        {
            get
            {
                string s = "";
                switch (m_subcode)
                {
                    case HistorySubcode.Add:
                        s = "Add LabelAt";
                        break;
                    case HistorySubcode.Move:
                        s = "Move LabelAt";
                        break;
                }
                return s;
            }
        }

        /// <summary>
        /// Commit records the label's current position, which a Move undo restores later.
        /// </summary>
        public override void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
        {
            m_obj = obj;
            LabelAt o = (LabelAt)m_obj;
            o.GetLocation(out m_x, out m_y);
        }

        public override void Undo(IconCtrl iconctrl, ref List<string> modified)
        {
            LabelAt o = (LabelAt)m_obj;
            switch (m_subcode)
            {
                case HistorySubcode.Add://제거
                    // Undoing an Add removes the label through iconctrl; no position is used.
                    iconctrl.RemoveLabel();
                    break;
                case HistorySubcode.Move://위치
                    // The live and stored positions swap, so repeated Undo and Redo alternate
                    // between them. For example, stored (10, 20) and live (50, 60): after Undo the
                    // label is at (10, 20) and (50, 60) is stored.
                    double x0, y0;
                    o.GetLocation(out x0, out y0);
                    o.SetLocation(m_x, m_y);
                    m_x = x0;
                    m_y = y0;
                    break;
            }
        }

        public override void Redo(IconCtrl iconctrl, ref List<string> modified)
        {
            LabelAt o = (LabelAt)m_obj;
            switch (m_subcode)
            {
                case HistorySubcode.Add://보이기
                    // Redoing an Add hands the same LabelAt object back to iconctrl.
                    iconctrl.RestoreLabel(o);
                    break;
                case HistorySubcode.Move://위치
                    double x0, y0;
                    o.GetLocation(out x0, out y0);
                    // Same swap as in Undo, which is what lets Redo step forward again.
                    o.SetLocation(m_x, m_y);
                    m_x = x0;
                    m_y = y0;
                    break;
            }
        }
    }

    /// <summary>
    /// 이력 보관 클래스(이동/크기조정/회전/뒤집기)
    /// </summary>
    public class HistoryMove : HistoryItem
    {
        private HistorySubcode m_subcode;
        private float m_x;
        private float m_y;
        /// <summary>
        /// When not null, it replaces the word Resize in Description.
        /// </summary>
        private string m_description; //크기조절용

        public HistoryMove(BaseObj obj, HistorySubcode subcode, string description)
            : base(obj)
        {
            m_subcode = subcode;
            m_x = m_y = 0;
            m_description = description;
        }

        public override string Description
        {
            get
            {
                string desc = "Move";
                switch (m_subcode)
                {
                    case HistorySubcode.Resize:
                        if (m_description != null)
                            desc = m_description;
                        else desc = "Resize";
                        break;
                    case HistorySubcode.Scale:
                        desc = "Scale";
                        break;
                    case HistorySubcode.FlipX:
                        desc = "Flip X";
                        break;
                    case HistorySubcode.FlipY:
                        desc = "Flip Y";
                        break;
                    case HistorySubcode.RotateLeft:
                        desc = "Rotate Left";
                        break;
                    case HistorySubcode.RotateRight:
                        desc = "Rotate Right";
                        break;
                    case HistorySubcode.Rotate180:
                        desc = "Rotate 180 Degrees";
                        break;
                }

                // Flip Y on a record whose _type is Group gives "Flip Y Group".
                return desc + " " + _type;
            }
        }

        /// <summary>
        /// Only the base Commit runs. Undo casts m_supplement to the snapshot type matching m_obj
        /// without a check, so a snapshot of that type must be in place.
        /// </summary>
        public override void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
        {
            base.Commit(iconctrl, obj, subcode);
        }

        /// <summary>
        /// Each branch snapshots the current geometry, restores the stored snapshot, and keeps the
        /// new snapshot in m_supplement. The record therefore swaps two states, and Redo can call
        /// Undo again. Only the first matching type is handled.
        /// </summary>
        public override void Undo(IconCtrl iconctrl, ref List<string> modified)
        {
            if (m_obj is Line)
            {
                HistoryLine hist = new HistoryLine();
                hist.Save((Line)m_obj);
                HistoryLine h = (HistoryLine)m_supplement;
                h.Restore((Line)m_obj);
                m_supplement = hist;
                ((Line)m_obj).Move(0, 0);
            }
            else if (m_obj is Rectangle)
            {
                HistoryRectangle hist = new HistoryRectangle();
                hist.Save((Rectangle)m_obj);
                HistoryRectangle h = (HistoryRectangle)m_supplement;
                h.Restore((Rectangle)m_obj);
                m_supplement = hist;
                ((Rectangle)m_obj).Move(0, 0);
            }
            else if (m_obj is Ellipse)
            {
                HistoryEllipse hist = new HistoryEllipse();
                hist.Save((Ellipse)m_obj);
                HistoryEllipse h = (HistoryEllipse)m_supplement;
                h.Restore((Ellipse)m_obj);
                m_supplement = hist;
                ((Ellipse)m_obj).Move(0, 0);
            }
            else if (m_obj is PolyElement)
            {
                HistoryPolygon hist = new HistoryPolygon();
                hist.Save((PolyElement)m_obj);
                HistoryPolygon h = (HistoryPolygon)m_supplement;
                h.Restore((PolyElement)m_obj);
                m_supplement = hist;
                ((PolyElement)m_obj).Move(0, 0);
            }
            else if (m_obj is Path)
            {
                HistoryPath hist = new HistoryPath();
                hist.Save((Path)m_obj);
                HistoryPath h = (HistoryPath)m_supplement;
                h.Restore((Path)m_obj);
                m_supplement = hist;
                ((Path)m_obj).Move(0, 0);
            }
            else if (m_obj is Text) RestoreText();
            else if (m_obj is Group)
            {
                Group g = (Group)m_obj;
                HistoryGroupObj hist = new HistoryGroupObj();
                hist.Save(g);
                HistoryGroupObj h = (HistoryGroupObj)m_supplement;
                h.Restore(g);
                m_supplement = hist;
                g.Move(0, 0);

                // Only for changes other than Move are the rotate and scale transforms reset from
                // the restored angle and scale and the handles added again; a plain Move leaves
                // them as they are.
                if (m_subcode != HistorySubcode.Move)
                {
                    g._rform.Angle = g._angle;
                    g._sform.ScaleX = g._scalex;
                    g._sform.ScaleY = g._scaley;
                    g.AddHandles();
                }
            }

            // A member of a group makes that group recompute its bounds after the change.
            if (m_obj.Parent is Group)
                ((Group)m_obj.Parent).CalcSize(false, false);
        }

        public override void Redo(IconCtrl iconctrl, ref List<string> modified)
        {
            // Undo swaps the two states, so calling it again performs the redo.
            Undo(iconctrl, ref modified);
        }
    }

    /// <summary>
    /// 선 이력 보관 클래스
    /// </summary>
    public class HistoryLine : HistoryObj
    {
        private double _x1;
        private double _y1;
        private double _x2;
        private double _y2;

        /// <summary>
        /// Plain value copy of the two end points; Restore writes them back without redrawing, and
        /// HistoryMove redraws through its later Move call.
        /// </summary>
        public void Save(Line line)
        {
            _x1 = line._x1;
            _y1 = line._y1;
            _x2 = line._x2;
            _y2 = line._y2;
        }

        public void Restore(Line line)
        {
            line._x1 = _x1;
            line._y1 = _y1;
            line._x2 = _x2;
            line._y2 = _y2;
        }
    }

    /// <summary>
    /// 사각형 이력 보관 클래스
    /// </summary>
    public class HistoryRectangle : HistoryObj
    {
        private double _x;
        private double _y;
        private double _width;
        private double _height;

        /// <summary>
        /// Keeps position and size as plain values.
        /// </summary>
        public void Save(Rectangle rect)
        {
            _x = rect._x;
            _y = rect._y;
            _width = rect._width;
            _height = rect._height;
        }

        public void Restore(Rectangle rect)
        {
            rect._x = _x;
            rect._y = _y;
            rect._width = _width;
            rect._height = _height;
        }
    }

    /// <summary>
    /// 타원 이력 보관 클래스
    /// </summary>
    public class HistoryEllipse : HistoryObj
    {
        private double _cx;
        private double _cy;
        private double _rx;
        private double _ry;

        /// <summary>
        /// Keeps centre and both radii as plain values.
        /// </summary>
        public void Save(Ellipse ellipse)
        {
            _cx = ellipse._cx;
            _cy = ellipse._cy;
            _rx = ellipse._rx;
            _ry = ellipse._ry;
        }

        public void Restore(Ellipse ellipse)
        {
            ellipse._cx = _cx;
            ellipse._cy = _cy;
            ellipse._rx = _rx;
            ellipse._ry = _ry;
        }
    }

    /// <summary>
    /// 다각형 이력 보관 클래스
    /// </summary>
    public class HistoryPolygon : HistoryObj
    {
        /// <summary>
        /// Separate copies of the vertices, so later edits to the polygon do not alter the
        /// snapshot.
        /// </summary>
        private List<Point> _points;

        public void Save(PolyElement polygon)
        {
            _points = new List<Point>();
            for (int i = 0; i < polygon._points.Count; i++)
                _points.Add(new Point(polygon._points[i].X, polygon._points[i].Y));
        }

        /// <summary>
        /// Brings the vertex count to the saved count, then writes positions. Saved 3, live 5: the
        /// last vertex is deleted twice, three positions are written, and the point nodes are
        /// refreshed. Saved 5, live 3: three positions are written and two vertices are added with
        /// AddPoint, with no RefreshPointNodes call on that path.
        /// </summary>
        public void Restore(PolyElement polygon)
        {
            int nold = polygon._points.Count;
            for (int i = _points.Count; i < nold; i++) //이전 부재 정점보다 많으면
                polygon.DeletePoint(polygon._points[polygon._points.Count - 1]);

            for (int i = 0; i < _points.Count; i++)
            {
                if (i < polygon._points.Count) //이전 부재 정점보다 적으면 이전 정점위치 설정
                {
                    // Point is a struct, so the copy is changed and written back into the list.
                    Point point = polygon._points[i];
                    point.X = _points[i].X;
                    point.Y = _points[i].Y;
                    polygon._points[i] = point;
                }
            }
            if (_points.Count > nold)
            {
                for (int i = nold; i < _points.Count; i++) //이전 부재 정점보다 부족하면
                    polygon.AddPoint(_points[i]);
            }
            else polygon.RefreshPointNodes();
        }
    }

    /// <summary>
    /// 경로 이력 보관 클래스
    /// </summary>
    public class HistoryPath : HistoryObj
    {
        private Point[] _points;
        private double _rx;
        private double _ry;
        private double _angle;
        private int _startangle;
        private int _endangle;

        public void Save(Path path)
        {
            _points = new Point[path._points.Length];
            for (int i = 0; i < path._points.Length; i++)
                _points[i] = new Point(path._points[i].X, path._points[i].Y);

            _rx = path._rx;
            _ry = path._ry;
            _angle = path._angle;
            _startangle = path._startangle;
            _endangle = path._endangle;
        }

        public void Restore(Path path)
        {
            // The loop runs over the live point count and indexes the snapshot with it, so the
            // path must not have more points than when it was saved.
            for (int i = 0; i < path._points.Length; i++)
            {
                // Array elements are written in place, so their Point fields can be set directly.
                path._points[i].X = _points[i].X;
                path._points[i].Y = _points[i].Y;
            }
            path._rx = _rx;
            path._ry = _ry;
            path._angle = _angle;
            path._startangle = _startangle;
            path._endangle = _endangle;
        }
    }

    /// <summary>
    /// 문자열 이력 보관 클래스
    /// </summary>
    public class HistoryText : HistoryObj
    {
        private double _x;
        private double _y;
        private string _text;
        private double _size;
        private double _width;
        private double _height;
        private int _alignment;
        private bool _bold;
        private bool _italic;
        private bool _underline;

        public void Save(Text text)
        {
            _x = text._x;
            _y = text._y;

            _text = text._text;
            _size = text._size;
            _width = text._width;
            _height = text._height;
            _alignment = text._alignment;
            _bold = text._bold;
            _italic = text._italic;
            _underline = text._underline;
        }

        public void Restore(Text text)
        {
            text._x = _x;
            text._y = _y;

            // Content, size, alignment and styles go through the Text methods only when they
            // differ, so unchanged settings are not applied again; position and box size are plain
            // field writes.
            if (text._text != _text) text.TextContent(_text);
            // The invariant culture formats 12.5 as 12.5, not in a culture form such as 12,5.
            if (text._size != _size) text.TextSize(_size.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            text._width = _width;
            text._height = _height;
            if (text._alignment != _alignment)
            {
                text._alignment = _alignment;
                string str = "Left";
                // 1 maps to Center, 2 to Right, and any other value to Left; _alignment is already
                // set before ChangeProperty runs.
                if (_alignment == 1) str = "Center";
                else if (_alignment == 2) str = "Right";
                text.ChangeProperty("Alignment", str, null, null);
            }
            if (text._bold != _bold) text.TextStyle("BoldText", _bold);
            if (text._italic != _italic) text.TextStyle("ItalicText", _italic);
            if (text._underline != _underline) text.TextStyle("UnderText", _underline);
        }
    }

    /// <summary>
    /// 그룹 이력 보관 클래스
    /// </summary>
    public class HistoryGroupObj : HistoryObj
    {
        /// <summary>
        /// Snapshot of the group's bounds, offsets, centre, scale and angle; HistoryMove writes the
        /// angle and scale back into the group's transforms.
        /// </summary>
        private double _minx;
        private double _miny;
        private double _maxx;
        private double _maxy;
        private double _bx;
        private double _by;
        private double _cx;
        private double _cy;
        private double _scalex;
        private double _scaley;
        private double _angle;

        public void Save(Group group)
        {
            _minx = group._minx;
            _miny = group._miny;
            _maxx = group._maxx;
            _maxy = group._maxy;
            _bx = group._bx;
            _by = group._by;
            _cx = group._cx;
            _cy = group._cy;
            _scalex = group._scalex;
            _scaley = group._scaley;
            _angle = group._angle;
        }

        public void Restore(Group group)
        {
            group._minx = _minx;
            group._miny = _miny;
            group._maxx = _maxx;
            group._maxy = _maxy;
            group._bx = _bx;
            group._by = _by;
            group._cx = _cx;
            group._cy = _cy;
            group._scalex = _scalex;
            group._scaley = _scaley;
            group._angle = _angle;
        }
    }

    /// <summary>
    /// 포트 이력 보관 클래스
    /// </summary>
    public class HistoryPort : HistoryItem
    {
        private HistorySubcode m_subcode;
        private double m_x;
        private double m_y;
        private int m_side;
        private string m_name;
        private string m_type;
        private string m_porttype;
        private int m_direction; 

        public HistoryPort(BaseObj obj, HistorySubcode subcode)
            : base(obj)
        {
            m_subcode = subcode;
        }

        public override string Description
        {
            get
            {
                string s = "";
                switch (m_subcode)
                {
                    case HistorySubcode.Add: //추가된 포트 제거
                        s = "Add Port";
                        break;
                    case HistorySubcode.Delete: //지워진 포트 추가
                        s = "Delete Port";
                        break;
                    case HistorySubcode.Move: //이전위치로 이동
                        s = "Move Port";
                        break;
                    case HistorySubcode.Rename: //이전이름으로 변경
                        s = "Rename Port";
                        break;
                    case HistorySubcode.IOtype: //이전IO type으로 변경
                        s = "Port IOtype Change";
                        break;
                    case HistorySubcode.PortType: //이전 porttype으로 변경
                        s = "Port Type Change";
                        break;
                    case HistorySubcode.AutoStream:
                        s = "Port Auto Stream Set";
                        break;
                }
                return s;
            }
        }

        /// <summary>
        /// Only the field for the given subcode is captured; Add and Delete store nothing here,
        /// because the Port object itself is kept.
        /// </summary>
        public override void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
        {
            m_obj = obj;
            Port o = (Port)m_obj;
            if (subcode == HistorySubcode.Move)
                o.GetLocation(out m_x, out m_y, out m_side);
            else if (subcode == HistorySubcode.Rename)
                m_name = o.Name;
            else if (subcode == HistorySubcode.IOtype)
                m_type = o.IOtype;
            else if (subcode == HistorySubcode.PortType)
                m_porttype = o.PortType;
            else if (subcode == HistorySubcode.AutoStream)
                m_direction = o.StreamDirection;
        }

        public override void Undo(IconCtrl iconctrl, ref List<string> modified)
        {
            DoPort(iconctrl, m_subcode);
        }

        /// <summary>
        /// Add and Delete are swapped for Redo. The other subcodes swap stored and live values in
        /// DoPort, so the same case serves both directions.
        /// </summary>
        public override void Redo(IconCtrl iconctrl, ref List<string> modified)
        {
            HistorySubcode subcode = m_subcode;
            if (m_subcode == HistorySubcode.Add)
                subcode = HistorySubcode.Delete;
            else if (m_subcode == HistorySubcode.Delete)
                subcode = HistorySubcode.Add;
            DoPort(iconctrl, subcode);
        }

        private void DoPort(IconCtrl iconctrl, HistorySubcode subcode)
        {
            Port o = (Port)m_obj;
            switch (subcode)
            {
                case HistorySubcode.Add: //추가된 포트 제거
                    // Reached by undoing an Add or redoing a Delete.
                    iconctrl.Ports.Remove(o);
                    iconctrl.PortList.RemoveChild(o.DataNode);
                    iconctrl.IconPanel.Children.Remove(o);
                    o.UpdateData("autostreaminit", "false");
                    break;
                case HistorySubcode.Delete: //지워진 포트 추가
                    iconctrl.Ports.Add(o);
                    // The node is appended, so it ends up last in the XML port list whatever its
                    // earlier place.
                    iconctrl.PortList.AppendChild(o.DataNode);
                    iconctrl.IconPanel.Children.Add(o);
                    break;
                case HistorySubcode.Move: //이전위치로 이동
                    double x0, y0;
                    int side;
                    // Position and access side swap with the stored ones; stored (0, 30, side 1)
                    // and live (40, 30, side 2) trade places on each call.
                    o.GetLocation(out x0, out y0, out side);
                    o.Move(m_x, m_y);
                    o.AccessSide = m_side;
                    // The attribute list follows the side, as after a drag.
                    o.SetAttrib();
                    m_x = x0;
                    m_y = y0;
                    m_side = side;
                    break;
                case HistorySubcode.Rename: //이전이름으로 변경
                    string name = o.Name;
                    // Object and data both get the stored name, and the current name is kept for
                    // the next call.
                    o.ChangeName(m_name, false);
                    o.UpdateData("name", m_name);
                    m_name = name;
                    break;
                case HistorySubcode.IOtype: //이전IO type으로 변경
                    string type = o.IOtype;
                    o.ChangeIOType(m_type);
                    // inport is True for "0", outport for "1" and biport for "-1"; "1", for
                    // example, writes False, True, False, and any other value writes False to all
                    // three.
                    o.UpdateData("inport", m_type == "0" ? "True" : "False");
                    o.UpdateData("outport", m_type == "1" ? "True" : "False");
                    o.UpdateData("biport", m_type == "-1" ? "True" : "False");
                    // Taken out and put back in place, so a bound list shows the row in the
                    // template of the IO type, as the forward change does.
                    XmlNode next = o.DataNode.NextSibling;
                    iconctrl.PortList.RemoveChild(o.DataNode);
                    iconctrl.PortList.InsertBefore(o.DataNode, next);
                    m_type = type;
                    break;
                case HistorySubcode.PortType: //이전 porttype으로 변경
                    string porttype = o.PortType;
                    o.ChangePortType(m_porttype, false);
                    // ChangePortType gets the raw value, while the data gets the display name from
                    // iconctrl.
                    o.UpdateData("porttype", iconctrl.PortTypeDisplayName(m_porttype));
                    m_porttype = porttype;
                    break;
                case HistorySubcode.AutoStream: //수동/자동연결 복구
                    // The current direction is read from the XML attribute, not from
                    // StreamDirection; the attribute must exist and hold an integer, or this line
                    // or the parse throws.
                    string direction = o.DataNode.Attributes["direction"].Value;
                    o.StreamDirection = m_direction;
                    o.UpdateData("autostreaminit", "false");
                    o.UpdateData("direction", m_direction.ToString());
                    m_direction = Int32.Parse(direction);
                    break;
                default:
                    break;
            }
        }
    }
}

/*
 * Records edits to icon elements and anchors so they can be undone and redone. History holds one
 * HistoryItem, chosen by HistoryCode in Commit, and passes Undo and Redo on to it. Each Commit
 * captures the state it needs from the object being edited. Most Undo/Redo steps swap that stored
 * state with the live state, so one item can flip back and forth any number of times. HistoryAdd
 * reinserts or removes an element in the layer's Children, the layer's Elements and the XML
 * ElementList together. HistoryAnchor does the same for anchors, and HistoryChange rewrites the
 * element's XML node after restoring a property.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Windows.Media.Effects;

namespace IconCtrl
{ // History Interface
    /// <summary>
    /// Undo and Redo do nothing and Description is empty until a Commit has created an item.
    /// </summary>
    public class History
    {
        private HistoryCode m_type;
        private bool m_bHidden;
        private HistoryItem m_item;

        public History()
        {
            m_item = null;
        }

        public HistoryItem Item
        {
            get { return m_item; }
        }

        /// <summary>
        /// A type with no case leaves m_item as it was, so the call returns false only when no item
        /// exists at all. Appending assumes an earlier Commit has already created m_item.
        /// </summary>
        public bool Commit(HistoryCode type, HistorySubcode subcode, BaseObj obj, string description, IconCtrl iconctrl, bool append = false)
        {
            if (append)
            { // append to the last history item
                m_item.Append(obj, subcode);
                return true;
            }

            m_type = type;
            switch (type)
            {
                case HistoryCode.Group: m_item = new HistoryGroup(description, false); break;
                case HistoryCode.Grouping: m_item = new HistoryGrouping(obj, subcode); break;
                // Add and Delete share one record class; the subcode decides which way Undo and
                // Redo act.
                case HistoryCode.Add:
                case HistoryCode.Delete: m_item = new HistoryAdd(obj, subcode, description); break;
                case HistoryCode.Move: m_item = new HistoryMove(obj, subcode, description); break;
                case HistoryCode.Change: m_item = new HistoryChange(obj, subcode, description); break;
                case HistoryCode.ZIndex: m_item = new HistoryZIndex(obj, subcode); break;
                case HistoryCode.Port: m_item = new HistoryPort(obj, subcode); break;
                case HistoryCode.Label: m_item = new HistoryLabel(obj, subcode); break;
                case HistoryCode.Anchor: m_item = new HistoryAnchor(obj, subcode, description); break;
            }
            // The item captures its state at commit time, which is the state an undo returns to.
            if (m_item != null)
            {
                m_item.Commit(iconctrl, obj, subcode);
            }
            return m_item == null ? false : true;
        }

        public void Undo(IconCtrl iconctrl, ref List<string> modified)
        {
            if (m_item == null)
            {
                return;
            }
            m_item.Undo(iconctrl, ref modified);
        }

        public void Redo(IconCtrl iconctrl, ref List<string> modified)
        {
            if (m_item == null)
            {
                return;
            }
            m_item.Redo(iconctrl, ref modified);
        }

        public string Description
        {
            get
            {
                if (m_item != null)
                {
                    return m_item.Description;
                }
                return "";
            }
        }
    }

    /// <summary>
    /// Common base for history items and for the per-shape snapshots kept in m_supplement.
    /// AddToModified keeps the modified list free of duplicates.
    /// </summary>
    public class HistoryObj
    {
        protected void AddToModified(ref List<string> modified, string spec)
        { // add filespec to the modified list
            if (!modified.Contains(spec))
            {
                modified.Add(spec);
            }
        }
    }

    /// <summary>
    /// m_obj is the edited object, _type its class name without the namespace, and m_supplement a
    /// snapshot of that object's shape data.
    /// </summary>
    public class HistoryItem : HistoryObj
    {
        protected int m_class;
        protected string _type;
        protected BaseObj m_obj;

        protected HistoryObj m_supplement;

        public HistoryItem()
        {
        }

        /// <summary>
        /// The object is not stored here; Commit sets m_obj.
        /// </summary>
        public HistoryItem(BaseObj obj)
        {
            m_class = 0;
        }

        public virtual string Description
        {
            get { return null; }
        }

        /// <summary>
        /// A null object records nothing. The name prefix is 9 characters long, so "IconCtrl.Line"
        /// becomes "Line". The first matching type test picks the snapshot class, and types not
        /// listed get no snapshot.
        /// </summary>
        public virtual void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
        {
            if (obj == null)
            {
                return;
            }
            m_obj = obj;
            _type = obj.GetType().ToString();
            if (_type.StartsWith("IconCtrl."))
            {
                _type = _type.Substring(9);
            }
            if (obj is Line)
            {
                HistoryLine supplement = new HistoryLine();
                supplement.Save((Line)obj);
                m_supplement = supplement;
            }
            else if (obj is Rectangle)
            {
                HistoryRectangle supplement = new HistoryRectangle();
                supplement.Save((Rectangle)obj);
                m_supplement = supplement;
            }
            else if (obj is Ellipse)
            {
                HistoryEllipse supplement = new HistoryEllipse();
                supplement.Save((Ellipse)obj);
                m_supplement = supplement;
            }
            else if (obj is PolyElement)
            {
                HistoryPolygon supplement = new HistoryPolygon();
                supplement.Save((PolyElement)obj);
                m_supplement = supplement;
            }
            else if (obj is Path)
            {
                HistoryPath supplement = new HistoryPath();
                supplement.Save((Path)obj);
                m_supplement = supplement;
            }
            else if (obj is Text)
            {
                HistoryText supplement = new HistoryText();
                supplement.Save((Text)obj);
                m_supplement = supplement;
            }
            else if (obj is Group)
            {
                HistoryGroupObj supplement = new HistoryGroupObj();
                supplement.Save((Group)obj);
                m_supplement = supplement;
            }
        }

        public virtual void Append(BaseObj obj, HistorySubcode subcode)
        {
        }

        public virtual void Undo(IconCtrl iconctrl, ref List<string> modified)
        {
        }

        public virtual void Redo(IconCtrl iconctrl, ref List<string> modified)
        {
        }

        /// <summary>
        /// Swaps the live text with the snapshot: the current state is saved, the stored one is
        /// applied, and the saved current state becomes the new snapshot, so each call reverses the
        /// previous one. m_supplement must hold a HistoryText.
        /// </summary>
        protected void RestoreText()
        {
            Text obj = (Text)m_obj;
            HistoryText currentobj = new HistoryText();
            currentobj.Save(obj);
            HistoryText saveobj = (HistoryText)m_supplement;
            saveobj.Restore(obj);
            m_supplement = currentobj;
            obj.ResetPosition();
        }

        /// <summary>
        /// Exchanges two floats in place.
        /// </summary>
        protected void Swap(ref float x, ref float y)
        {
            float tmp = x;
            x = y;
            y = tmp;
        }
    }

    /// <summary>
    /// Records adding, inserting or deleting one element on the current layer.
    /// </summary>
    public class HistoryAdd : HistoryItem
    {
        HistorySubcode m_subcode;
        string m_description;

        HistoryObj m_supplement2;
        BaseObj m_obj2;

        int m_childindex;// for only Delete.
        int m_elementindex;// for only Delete.
        int m_elementlistindex;// for only Delete.
        XmlNode m_savednode;// for only Delete.

        public HistoryAdd(BaseObj obj, HistorySubcode subcode, string description)
            : base(obj)
        {
            m_subcode = subcode;
            m_description = description;
        }

        /// <summary>
        /// For example, deleting a rectangle reads "Delete Rectangle", while Insert shows the
        /// committed description instead of the type.
        /// </summary>
        public override string Description
        {
            get
            {
                string run = "Add";
                string detail = _type;
                switch (m_subcode)
                {
                    case HistorySubcode.Add: run = "Add"; break;
                    case HistorySubcode.Insert: run = "Insert"; detail = m_description; break;
                    case HistorySubcode.Delete: run = "Delete"; break;
                }
                return run + " " + detail;// detail is "Line", "Rectangle". etc.
            }
        }

        /// <summary>
        /// For Delete this must run while the element is still present, because the three positions
        /// are read with IndexOf. The data node is deep-copied into a separate document, so later
        /// edits to the live node don't change the saved copy.
        /// </summary>
        public override void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
        {
            base.Commit(iconctrl, obj, subcode);
            if (m_subcode == HistorySubcode.Delete)
            {
                Element elm = (Element)obj;
                m_childindex = iconctrl.CurLayer.Children.IndexOf(elm);
                m_elementindex = iconctrl.CurLayer.Elements.IndexOf(elm);
                int index = 0;
                // If the node is not found in ElementList, the index stays 0 and Undo reinserts
                // the node at the front.
                m_elementlistindex = index;
                XmlDocument doc = new System.Xml.XmlDocument();
                m_savednode = doc.ImportNode(elm.DataNode,true);

                foreach (XmlNode node in iconctrl.ElementList.ChildNodes)
                {
                    if (node == elm.DataNode)
                    {
                        m_elementlistindex = index;
                        break;
                    }
                    index++;
                }
            }
        }

        public override void Append(BaseObj obj, HistorySubcode subcode)
        {
        }

        /// <summary>
        /// Undoing an Add removes the element from all three collections. Undoing a Delete puts it
        /// back at the recorded positions and imports a fresh copy of the saved node into the live
        /// document.
        /// </summary>
        public override void Undo(IconCtrl iconctrl, ref List<string> modified)
        {
            Element obj = (Element)m_obj;
            if (m_subcode == HistorySubcode.Add)
            {
                iconctrl.CurLayer.Children.Remove(obj);
                iconctrl.CurLayer.Elements.Remove(obj);
                iconctrl.ElementList.RemoveChild(obj.DataNode);
            }
            else if (m_subcode == HistorySubcode.Delete)
            {
                iconctrl.CurLayer.Children.Insert(m_childindex, obj);
                iconctrl.CurLayer.Elements.Insert(m_elementindex, obj);
                obj.DataNode = obj.DataNode.OwnerDocument.ImportNode(m_savednode, true);
                // A group's members take the rows under the restored one, so their rows stay live.
                if (obj is Group)
                    ((Group)obj).SetMemberNodes(obj.DataNode);
                // The node goes before whichever node now sits at the recorded index. For example,
                // with index 2 and only two nodes left, the loop finishes and the node is
                // appended.
                int index = 0;
                foreach (XmlNode node in iconctrl.ElementList.ChildNodes)
                {
                    if (m_elementlistindex == index)
                    {
                        iconctrl.ElementList.InsertBefore(obj.DataNode, node);
                        return;
                    }
                    index++;
                }
                iconctrl.ElementList.AppendChild(obj.DataNode);
            }
        }

        /// <summary>
        /// Redoing an Add appends the element at the end of each collection rather than at its
        /// first position.
        /// </summary>
        public override void Redo(IconCtrl iconctrl, ref List<string> modified)
        {
            Element obj = (Element)m_obj;
            if (m_subcode == HistorySubcode.Add)
            {
                iconctrl.CurLayer.Children.Add(obj);
                iconctrl.CurLayer.Elements.Add(obj);
                iconctrl.ElementList.AppendChild(obj.DataNode);
            }
            else if (m_subcode == HistorySubcode.Delete)
            {
                iconctrl.CurLayer.Children.Remove(obj);
                iconctrl.CurLayer.Elements.Remove(obj);
                iconctrl.ElementList.RemoveChild(obj.DataNode);
            }
        }
    }

    /// <summary>
    /// Records one change to an anchor. For Move, Motion, Handle and Param the stored value is the
    /// other state, and each call swaps it with the live one.
    /// </summary>
    public class HistoryAnchor : HistoryItem
    {
        HistorySubcode m_subcode;
        double m_x, m_y;
        int    m_direction;
        bool   m_ashandle;
        /// <summary>
        /// The committed description, used as the parameter name for the Param subcode.
        /// </summary>
        string m_param;
        string m_value;
        // For Delete: the handles and ports that the anchor moved, tagged again on undo.
        List<Handle> m_handles = new List<Handle>();
        List<Port> m_ports = new List<Port>();

        public HistoryAnchor(BaseObj obj, HistorySubcode subcode, string description)
            : base(obj)
        {
            m_subcode = subcode;
            m_param = description;
        }

        public override string Description
        {
            get
            {
                string name = "";
                switch (m_subcode)
                {
                    case HistorySubcode.Add: name = "Add Anchor"; break;
                    case HistorySubcode.Delete: name = "Delete Anchor"; break;
                    case HistorySubcode.Move: name = "Move Anchor"; break;
                    case HistorySubcode.Motion: name = "Set Anchor Direction"; break;
                    case HistorySubcode.Handle: name = "Set Anchor Handle"; break;
                    case HistorySubcode.Param: name = "Change Anchor " + m_param; break;
                    case HistorySubcode.Insert: name = ""; break;
                }
                return name;
            }
        }

        /// <summary>
        /// Does not call the base Commit, so _type and m_supplement stay unset. Only the state for
        /// the given subcode is captured, and Add and Insert capture nothing.
        /// </summary>
        public override void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
        {
            m_obj = obj;
            Anchor arrow = (Anchor)m_obj;
            if (subcode == HistorySubcode.Move)
            {
                m_x = arrow.X;
                m_y = arrow.Y;
            }
            else if (subcode == HistorySubcode.Motion)
            {
                m_direction = arrow.Direction;
            }
            else if (subcode == HistorySubcode.Handle)
            {
                m_ashandle = arrow.AsHandle;
            }
            else if (subcode == HistorySubcode.Param)
            {
                m_value = arrow.GetParam(m_param);
            }
            else if (subcode == HistorySubcode.Delete)
            {
                m_handles.AddRange(arrow.Handles);
                m_ports.AddRange(arrow.Ports);
            }
        }

        public override void Undo(IconCtrl iconctrl, ref List<string> modified)
        {
            DoAnchor(iconctrl, m_subcode);
        }

        /// <summary>
        /// DoAnchor's Add branch removes the anchor and its Delete branch restores it, so redo
        /// swaps the two; the other subcodes are toggles and repeat the same call.
        /// </summary>
        public override void Redo(IconCtrl iconctrl, ref List<string> modified)
        {
            HistorySubcode redo = m_subcode;
            if (m_subcode == HistorySubcode.Add)
            {
                redo = HistorySubcode.Delete;
            }
            else if (m_subcode == HistorySubcode.Delete)
            {
                redo = HistorySubcode.Add;
            }
            DoAnchor(iconctrl, redo);
        }

        /// <summary>
        /// The subcode names the action being reversed: for Add the anchor is taken out, and for
        /// Delete it is put back.
        /// </summary>
        private void DoAnchor(IconCtrl iconctrl, HistorySubcode subcode)
        {
            Anchor arrow = (Anchor)m_obj;
            if (subcode == HistorySubcode.Add)
            {
                iconctrl.Anchors.Remove(arrow);
                iconctrl.AnchorList.RemoveChild(arrow.DataNode);
                iconctrl.IconPanel.Children.Remove(arrow);
                arrow.UpdateData("directinit", "false");
                arrow.Delete();
            }
            else if (subcode == HistorySubcode.Delete)
            {
                // As in the Add branch, the row's first direction event is not taken as an edit.
                arrow.UpdateData("directinit", "false");
                iconctrl.Anchors.Add(arrow);
                iconctrl.AnchorList.AppendChild(arrow.DataNode);
                iconctrl.IconPanel.Children.Add(arrow);
                // Each handle keeps the reverse flag it had before, because untagging leaves
                // ReverseDirection unchanged.
                foreach (Handle h in m_handles)
                    h.TagAnchor(arrow, h.ReverseDirection);
                foreach (Port p in m_ports)
                    p.TagAnchor(null, arrow, false);
            }
            else if (subcode == HistorySubcode.Move)
            {
                // For example, with a stored point of (10,10) and an anchor now at (25,10), the
                // anchor moves by (-15,0) and (25,10) is stored for the next call.
                double x = arrow.X;
                double y = arrow.Y;
                arrow.Move(m_x - x, m_y - y);// relative to current position
                arrow.Drag(m_x - x, m_y - y);
                arrow.EndMove();
                m_x = x;
                m_y = y;
            }
            else if (subcode == HistorySubcode.Motion)
            {
                // Both the live property and the data node are updated, and the old direction is
                // kept for the reverse step.
                int dir = arrow.Direction;
                arrow.Direction = m_direction;
                arrow.UpdateData("directinit", "false");
                arrow.UpdateData("direction", m_direction.ToString());
                m_direction = dir;
            }
            else if (subcode == HistorySubcode.Handle)
            {
                bool hnd = arrow.AsHandle;
                arrow.AsHandle = m_ashandle;
                arrow.UpdateData("handle", m_ashandle.ToString());
                m_ashandle = hnd;
            }
            else if (subcode == HistorySubcode.Param)
            {
                // The current value is read before SetParam so the next undo or redo can restore
                // it.
                string currentvalue = arrow.GetParam(m_param);
                arrow.SetParam(m_param, m_value);
                arrow.UpdateData(m_param, m_value);
                m_value = currentvalue;
            }
        }
    }

    /// <summary>
    /// Records a style, text or arrow change on one element. Undo swaps the stored value with the
    /// live one and then replaces the element's XML node.
    /// </summary>
    public class HistoryChange : HistoryItem
    {
        HistorySubcode m_subcode;
        string m_property;
        string m_value;
        string m_description;
        bool m_combo;

        public HistoryChange(BaseObj obj, HistorySubcode subcode, string description)
            : base(obj)
        {
            m_subcode = subcode;
            m_description = description;
            m_combo = false;
        }

        /// <summary>
        /// For example, a fill change on a rectangle reads "Change Fill Rectangle".
        /// </summary>
        public override string Description
        {
            get
            {
                string run = "Change";
                switch (m_subcode)
                {
                    case HistorySubcode.Stroke: run = "Change Stroke"; m_combo = true; break;
                    case HistorySubcode.Thickness: run = "Change Thickness"; m_combo = true; break;
                    case HistorySubcode.Dash: run = "Change Dash"; break;
                    case HistorySubcode.Fill: run = "Change Fill"; m_combo = true; break;
                    case HistorySubcode.Align: run = "Change Alignment"; m_combo = true; break;
                    case HistorySubcode.TextType: run = "Change Type"; break;
                    case HistorySubcode.TextContents: run = "Change Contents"; break;
                    case HistorySubcode.TextSize: run = "Change Size"; break;
                    case HistorySubcode.ArrowAdd: run = "Add Arrow"; break;
                    case HistorySubcode.ArrowRemove: run = "Remove Arrow"; break;
                    case HistorySubcode.ArrowSize: run = "Change Arrow Size"; break;
                }
                return run + " " + _type;// _type = Line, Rectangle,...
            }
        }

        /// <summary>
        /// Text edits other than Stroke snapshot the whole text. Arrow add and remove store nothing
        /// because their reverse is implied by the subcode. Arrow size stores the size of the
        /// "Start" end, or of the other end for any other description. Every other subcode is
        /// mapped to a property name, and the current value of that property is stored.
        /// </summary>
        public override void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
        {
            m_obj = obj;
            _type = obj.GetType().ToString();
            if (_type.StartsWith("IconCtrl."))
            {
                _type = _type.Substring(9);
            }
            if (obj is Text && subcode != HistorySubcode.Stroke)
            {
                HistoryText t = new HistoryText();
                t.Save((Text)obj);
                m_supplement = t;
            }
            else
            {
                Element ee = (Element)obj;
                if (subcode == HistorySubcode.ArrowAdd || subcode == HistorySubcode.ArrowRemove)
                {
                    return;
                }
                if (subcode == HistorySubcode.ArrowSize)
                {
                    m_property = ((Element)m_obj).GetArrowSize(m_description == "Start" ? true : false);
                    return;
                }
                switch (m_subcode)
                {
                    case HistorySubcode.Stroke: m_property = "Stroke"; break;
                    case HistorySubcode.Thickness: m_property = "StrokeThickness"; break;
                    case HistorySubcode.Dash: m_property = "StrokeDash"; break;
                    case HistorySubcode.Fill: m_property = "Fill"; break;
                }
                m_value = ee.GetProperty(m_property);
            }
        }

        /// <summary>
        /// Every branch swaps the stored state with the live one. The element's XML is then
        /// regenerated against WholeList and put in place of its old node, so the data node must
        /// already have a parent.
        /// </summary>
        public override void Undo(IconCtrl iconctrl, ref List<string> modified)
        {
            Element e = (Element)m_obj;
            if (e is Text && m_subcode != HistorySubcode.Stroke)
            {
                RestoreText();
            }
            else if (m_subcode == HistorySubcode.ArrowAdd || m_subcode == HistorySubcode.ArrowRemove)
            {
                // Undoing a removal adds the arrow back and undoing an add removes it; the named
                // end is passed through unchanged.
                e.AddArrow(m_description, m_subcode == HistorySubcode.ArrowRemove ? true : false, true);
            }
            else if (m_subcode == HistorySubcode.ArrowSize)
            {
                string current = e.GetArrowSize(m_description == "Start" ? true : false);
                e.ChangeArrowSize(m_description == "Start" ? true : false, m_property, true);
                m_property = current;
            }
            else
            {
                string current = e.GetProperty(m_property);
                e.ChangeProperty(m_property, m_value, iconctrl.GradientsNode, iconctrl.NSMGR);
                m_value = current;
            }
            XmlNode datanode = e.DataNode;
            XmlNode value = e.GetXml(iconctrl.WholeList);
            datanode.ParentNode.ReplaceChild(value, datanode);
        }

        /// <summary>
        /// Arrow add and remove are applied again in their original direction. Every other change
        /// is a swap, so calling Undo again restores the newer state.
        /// </summary>
        public override void Redo(IconCtrl iconctrl, ref List<string> modified)
        {
            if (m_subcode == HistorySubcode.ArrowAdd || m_subcode == HistorySubcode.ArrowRemove)
            {
                Element e = (Element)m_obj;
                e.AddArrow(m_description, m_subcode == HistorySubcode.ArrowRemove ? false : true, true);
                XmlNode datanode = e.DataNode;
                XmlNode value = e.GetXml(iconctrl.WholeList);
                datanode.ParentNode.ReplaceChild(value, datanode);
            }
            else
            {
                Undo(iconctrl, ref modified);
            }
        }
    }
}

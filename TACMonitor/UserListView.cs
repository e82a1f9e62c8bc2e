using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace TACMonitor
{
    public enum TYPE_REG
    {
        INT16,
        INT32,
        BIT
    }

    public class ListItemWrittenEventArgs : EventArgs
    {
        public int IndexWritten { get; set; }
        public int SubIndexWritten { get; set; }
    }

    /// <summary>
    /// Register list of one Visu tab. The check boxes choose the logged rows. A double-click on a
    /// writable sub-item of an item named "RW" edits it in place.
    /// </summary>
    public class UserListView : ListView
    {
        public event EventHandler<ListItemWrittenEventArgs> RaiseListItemWrittenEvent;

        protected int[] m_arSubIndexWritable = new int[0];

        public UserListView()
        {
            this.CheckBoxes = true;
            this.FullRowSelect = true;
        }

        public void SetSubIndexWritable(int[] arSubIndexWritable)
        {
            m_arSubIndexWritable = arSubIndexWritable;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            ListViewHitTestInfo hitTest = this.HitTest(e.Location);
            if (hitTest.Item == null || hitTest.SubItem == null)
            {
                return;
            }
            this.EditSubItem(hitTest.Item, hitTest.Item.SubItems.IndexOf(hitTest.SubItem));
        }

        /// <summary>
        /// Opens the in-place editor over the cell; Enter puts the text in the cell and raises
        /// RaiseListItemWrittenEvent, Escape leaves it.
        /// </summary>
        public void EditSubItem(ListViewItem item, int nSubIndex)
        {
            if (item.Name != "RW" || Array.IndexOf(m_arSubIndexWritable, nSubIndex) < 0)
            {
                return;
            }
            Rectangle rectBound = this.RectangleToScreen(item.SubItems[nSubIndex].Bounds);
            FormInPlaceEdit formEdit = new FormInPlaceEdit(rectBound, item.SubItems[nSubIndex].Text);
            if (formEdit.ShowDialog(this) == DialogResult.OK)
            {
                item.SubItems[nSubIndex].Text = formEdit.m_sText;
                RaiseListItemWrittenEvent?.Invoke(this, new ListItemWrittenEventArgs { IndexWritten = item.Index, SubIndexWritten = nSubIndex });
            }
        }

        /// <summary>
        /// Shares the width between the columns, the description taking half.
        /// </summary>
        public void SizeColumns()
        {
            int nWidth = this.ClientSize.Width;
            for (int nIndex = 0; nIndex < this.Columns.Count; nIndex++)
            {
                this.Columns[nIndex].Width = this.Columns.Count == 3 ? (nIndex == 1 ? nWidth / 2 : nWidth / 4) : nWidth / this.Columns.Count;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            this.SizeColumns();
        }

        /// <summary>
        /// Writes the Value of an item: signed 16-bit, or signed 32-bit high:low for INT32. An item
        /// whose Tag is the bit-label list gets, below it, one BIT row per label holding that bit.
        /// </summary>
        public void SetItemValue(ListViewItem item, ushort nLow, ushort nHigh)
        {
            TYPE_REG typeReg = GetItemType(item);
            if (typeReg == TYPE_REG.BIT)
            {
                return;
            }
            int nValue = typeReg == TYPE_REG.INT32 ? (int)(((uint)nHigh << 16) | nLow) : (short)nLow;
            item.SubItems[2].Text = nValue.ToString();

            ArrayList arBitLabels = item.Tag as ArrayList;
            for (int nBit = 0; arBitLabels != null && nBit < arBitLabels.Count; nBit++)
            {
                int nIndexRow = item.Index + 1 + nBit;
                if (nIndexRow >= this.Items.Count || GetItemType(this.Items[nIndexRow]) != TYPE_REG.BIT)
                {
                    ListViewItem itemBit = new ListViewItem(string.Format("bit{0}", nBit));
                    itemBit.Tag = TYPE_REG.BIT;
                    itemBit.SubItems.Add((string)arBitLabels[nBit]);
                    itemBit.SubItems.Add("");
                    this.Items.Insert(nIndexRow, itemBit);
                }
                this.Items[nIndexRow].SubItems[2].Text = ((nLow >> nBit) & 1).ToString();
            }
        }

        /// <summary>
        /// INT32 for Tag 1 (Type_32), BIT for the rows SetItemValue adds, else INT16.
        /// </summary>
        public static TYPE_REG GetItemType(ListViewItem item)
        {
            if (item.Tag is TYPE_REG)
            {
                return (TYPE_REG)item.Tag;
            }
            return (item.Tag is int && (int)item.Tag == 1) ? TYPE_REG.INT32 : TYPE_REG.INT16;
        }
    }
}

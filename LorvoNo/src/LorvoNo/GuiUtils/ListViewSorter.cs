/*
 * Sorts the rows of a WinForms ListView by one column at a time. The constructor registers itself
 * as the list's comparer and reads optional pairs of column header and value type. `Sort` picks
 * the column or flips the direction, then asks the list to re-sort. The list calls back into
 * `Compare` for each pair of rows. The column and direction live in instance fields that `Sort`
 * changes and `Compare` reads. A column with no registered type is compared as text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace LorvoNo.GuiUtils
{
    public class ListViewSorter : IComparer
    {
        /// <summary>
        /// Index of the column being sorted; it starts at the first column, in ascending order.
        /// </summary>
        private int Col = 0;
        private bool Ascending = true;
        private ListView Ctl;
        /// <summary>
        /// Maps a column index to the type its text is parsed as; stays null when no pairs were
        /// given.
        /// </summary>
        private Dictionary<int, Type> SortSpecs;

        public ListViewSorter(ListView ctl, params object[] sortSpecs)
        {
            Ctl = ctl;
            Ctl.ListViewItemSorter = this;

            if (sortSpecs.Length > 0)
            {
                SortSpecs = new Dictionary<int, Type>();
                // The arguments alternate header and type, so for (nameHeader, typeof(string),
                // dateHeader, typeof(DateTime)) the map becomes {0: string, 1: DateTime} by header
                // index.
                for (int i = 0; i < sortSpecs.Length; i += 2)
                {
                    var header = (ColumnHeader) sortSpecs[i];
                    var colType = (Type) sortSpecs[i + 1];
                    SortSpecs.Add(header.Index, colType);
                }
            }
        }

        public virtual int Compare(object a_, object b_)
        {
            // Descending order is done by swapping the two rows instead of negating each result.
            var a = (ListViewItem)(Ascending ? a_ : b_);
            var b = (ListViewItem)(Ascending ? b_ : a_);

            Type colType;
            if (SortSpecs == null || !SortSpecs.TryGetValue(Col, out colType)) colType = typeof(string);

            if (colType == typeof(DateTime))
            {
                // An empty cell sorts as the earliest possible date.
                var adateval = (a.SubItems[Col].Text == "" ? DateTime.MinValue : DateTime.Parse(a.SubItems[Col].Text));
                var bdateval = (b.SubItems[Col].Text == "" ? DateTime.MinValue : DateTime.Parse(b.SubItems[Col].Text));
                return DateTime.Compare(adateval, bdateval);
            }
            else if (colType == typeof(string))
            {
                // A culture-aware, case-sensitive comparison of the cell text.
                return string.Compare(a.SubItems[Col].Text, b.SubItems[Col].Text);
            }
            else if (colType == typeof(int) || colType == typeof(float) || colType == typeof(double) || colType == typeof(decimal))
            {
                // Every numeric type is parsed as decimal, and an empty cell counts as 0; for
                // example "10" sorts after "9" here, where a text compare would put it first.
                var adval = (a.SubItems[Col].Text == "" ? 0 : decimal.Parse(a.SubItems[Col].Text));
                var bdval = (b.SubItems[Col].Text == "" ? 0 : decimal.Parse(b.SubItems[Col].Text));
                if (adval < bdval) return -1;
                else if (adval > bdval) return 1;
                else return 0;
            }
            
            // Any registered type other than string, DateTime or the four numeric types reaches
            // this line and throws during sorting.
            throw new NotImplementedException($"ListViewSorter - Unhandled type {colType.ToString()}");
        }

        public void Sort(int col)
        {
            // Clicking the same column again flips the direction; a new column always starts
            // ascending.
            if (col == Col) Ascending = !Ascending;
            else
            {
                Ascending = true;
                Col = col;
            }
            Ctl.Sort();
        }
    }
}

/*
 * Static helpers that size ListView columns and height to fit their contents. `ResizeCol` widens
 * one column to the larger of its header and its widest cell text. `ResizeCols` applies that to
 * every column in order. `SizeHeightToFitItems` sets the client height from the row height and the
 * number of rows.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LorvoNo.GuiUtils
{
    public static class ListViewUtil
    {
        public static void ResizeCol(ListView lv, int colNo, bool fillLast)
        {
            // With fillLast, the last column is auto-sized by header, which for the last column
            // fills the remaining width. The result is then narrowed by 2 pixels.
            if (fillLast && (colNo == (lv.Columns.Count - 1)))
            {
                lv.AutoResizeColumn(colNo, ColumnHeaderAutoResizeStyle.HeaderSize);
                lv.Columns[colNo].Width -= 2;
                return;
            }

            // Header-size auto-sizing of the last column would stretch it to fill the view. A
            // temporary extra column makes this column not-last, so it gets just its header width,
            // and the extra column is then removed.
            bool phonyCol = (colNo == (lv.Columns.Count - 1));
            if (phonyCol) lv.Columns.Add("");
            lv.AutoResizeColumn(colNo, ColumnHeaderAutoResizeStyle.HeaderSize);
            if (phonyCol) lv.Columns.RemoveAt(lv.Columns.Count - 1);

            // Starts from the header width plus 4 pixels of padding.
            int wd = lv.Columns[colNo].Width + 4;

            for (int i = 0; i < lv.Items.Count; i++)
            {
                if (colNo >= lv.Items[i].SubItems.Count) continue;  // an item without this column's sub-item
                // Measured in each item's own font, so larger fonts give wider columns.
                int wd1 = TextRenderer.MeasureText(lv.Items[i].SubItems[colNo].Text, lv.Items[i].Font).Width;
                // Bold text gets 6 extra pixels on top of its measured width.
                if (lv.Items[i].Font.Bold) wd1 += 6;
                wd = Math.Max(wd, wd1);
            }

            // Only assigns when the width changes, which avoids a needless column relayout.
            if (lv.Columns[colNo].Width != wd) lv.Columns[colNo].Width = wd;
        }

        public static void ResizeCols(ListView lv, bool fillLast)
        {
            for (int col = 0; col < lv.Columns.Count; col++)
                ListViewUtil.ResizeCol(lv, col, fillLast);
        }

        public static void SizeHeightToFitItems(ListView lv, int emptyClientHeight = 0, int maxItems = int.MaxValue)
        {
            int itemsInHeight = Math.Min(maxItems, lv.Items.Count);
            // Rows are assumed to share the first row's height, and the first row's top covers the
            // header. For example, rows of 17 pixels whose first row starts at 25 give 17*3+25 =
            // 76 for three rows. An empty list uses emptyClientHeight.
            int lvHeight = (lv.Items.Count == 0 ? emptyClientHeight : (lv.GetItemRect(0).Height * itemsInHeight + lv.GetItemRect(0).Top));

            if (lv.Items.Count > 0)
            {
                // A first row wider than the client area means a horizontal scrollbar, whose
                // height is added so the last row is not hidden.
                bool hasHorizScrollbar = (lv.GetItemRect(0).Width > lv.ClientSize.Width);
                if (hasHorizScrollbar)
                    lvHeight += SystemInformation.HorizontalScrollBarHeight;
            }
            lv.ClientSize = new Size(lv.ClientSize.Width, lvHeight);
        }
    }
}

/*
 * Sorts restore list-view rows by a chosen column and order. Each comparison applies three tiers
 * in turn: the special "..." row against ordinary rows, then folders against files, then the
 * column's key. That key is compared as an unsigned number when both sides parse and as
 * case-insensitive text otherwise. The default comparer sorts column 0 ascending.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using DalvoniaListViewLib;
using QuavaNix.BrowserManage;
using QuavaNix;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        private class ListViewItemComparer : IComparer
        {
            private int col;
            private SortOrder order;
            private CaseInsensitiveComparer ObjectCompare = new CaseInsensitiveComparer();

            public ListViewItemComparer()
            {
                col = 0;
                order = SortOrder.Ascending;
            }

            public ListViewItemComparer(int column, SortOrder order)
            {
                col = column;
                this.order = order;
            }

            public int Compare(object x, object y)
            {
                int compareResult = 0;
                MyListViewItem ListItemX = (MyListViewItem)x;
                MyListViewItem ListItemY = (MyListViewItem)y;


                //Just to check whether both are "..." Item or not
                if (ListItemX.IsSpecial != ListItemY.IsSpecial)
                {
                    // Exactly one item is special here: it sorts first in ascending order, last in
                    // descending order, and ties under SortOrder.None.
                    if (ListItemX.IsSpecial)
                    {
                        if (order == SortOrder.Ascending)
                            return -1;
                        else if (order == SortOrder.Descending)
                            return 1;
                        else
                            return 0;
                    }
                    else if (ListItemY.IsSpecial)
                    {
                        if (order == SortOrder.Ascending)
                            return 1;
                        else if (order == SortOrder.Descending)
                            return -1;
                        else
                            return 0;
                    }
                    else
                        return 0; // Should never happen.
                }

                // Folders precede files in ascending order and follow them in descending order,
                // because this group rule flips with the order too.
                if (ListItemX.IsFolder != ListItemY.IsFolder)
                {
                    if (ListItemX.IsFolder)
                    {
                        if (order == SortOrder.Ascending)
                            return -1;
                        else if (order == SortOrder.Descending)
                            return 1;
                        else
                            return 0;
                    }
                    else if (ListItemY.IsFolder)
                    {
                        if (order == SortOrder.Ascending)
                            return 1;
                        else if (order == SortOrder.Descending)
                            return -1;
                        else
                            return 0;
                    }
                    else
                        return 0; // Should never happen.
                }
                


                // A Tag, when set, is the sort key; otherwise the visible text is. For this cast,
                // Tag must hold a string or null.
                string xString = (string)ListItemX.SubItems[col].Tag;
                if (xString == null)
                    xString = ListItemX.SubItems[col].Text;
                
                string yString = (string)ListItemY.SubItems[col].Tag;
                if (yString == null)
                    yString = ListItemY.SubItems[col].Text;

                ulong xLong;
                ulong yLong;
                bool xLongParsed = UInt64.TryParse(xString, out xLong);
                bool yLongParsed = UInt64.TryParse(yString, out yLong);
                // Values compare numerically only when both sides parse as UInt64, so "9" sorts
                // before "10". A pair such as "10" against "abc", or any negative value, falls
                // back to case-insensitive text.
                if (xLongParsed && (xLongParsed == yLongParsed))
                {
                    compareResult = ObjectCompare.Compare(xLong, yLong);
                }
                else
                {
                    compareResult = ObjectCompare.Compare(xString, yString);
                }

                // Descending order negates the result, and SortOrder.None makes every pair equal.
                if (order == SortOrder.Ascending)
                    return compareResult;
                else if (order == SortOrder.Descending)
                    return (-compareResult);
                else
                    return 0;
            }
        }
    }
}

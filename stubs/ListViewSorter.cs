// Stand-in for the outside FormUtils library: sorts a list view by the column that is clicked, with a
// comparer per column; a second click on the same column reverses the order.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FormUtils
{
    public class ListViewSorter : IComparer
    {
        private readonly ListView listView;
        private int column;
        private SortOrder order = SortOrder.Ascending;

        public ListViewSorter(ListView listView)
        {
            this.listView = listView;
            listView.ColumnClick += OnColumnClick;
        }

        public Dictionary<int, System.Comparison<string>> Comparers { get; } = new Dictionary<int, System.Comparison<string>>();

        public static int CompareStrings(string x, string y)
        {
            return string.Compare(x, y, System.StringComparison.CurrentCultureIgnoreCase);
        }

        private void OnColumnClick(object sender, ColumnClickEventArgs e)
        {
            order = e.Column == column && order == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            column = e.Column;
            listView.ListViewItemSorter = this;
            listView.Sort();
        }

        public int Compare(object x, object y)
        {
            System.Comparison<string> comparer;
            if (!Comparers.TryGetValue(column, out comparer))
                comparer = CompareStrings;
            int result = comparer(Text((ListViewItem)x), Text((ListViewItem)y));
            return order == SortOrder.Descending ? -result : result;
        }

        private string Text(ListViewItem item)
        {
            return column < item.SubItems.Count ? item.SubItems[column].Text : string.Empty;
        }
    }
}

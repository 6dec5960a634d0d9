using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GUILib.Controls.LogListView
{
    /// <summary>
    /// ListView that sorts its items by a GridView column when that column's header is clicked;
    /// a second click on the same header reverses the order.
    /// </summary>
    public class SortableListView : ListView
    {
        private string __SortProperty;
        private ListSortDirection __SortDirection;

        public SortableListView()
        {
            AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
        }

        private void ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            var header = e.OriginalSource as GridViewColumnHeader;
            if (header == null || header.Column == null)
                return;

            var binding = header.Column.DisplayMemberBinding as Binding;
            string property = binding != null ? binding.Path.Path : header.Column.Header as string;
            if (string.IsNullOrEmpty(property))
                return;

            __SortDirection = (property == __SortProperty && __SortDirection == ListSortDirection.Ascending)
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            __SortProperty = property;

            Items.SortDescriptions.Clear();
            Items.SortDescriptions.Add(new SortDescription(property, __SortDirection));
        }
    }
}

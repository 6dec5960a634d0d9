/*
 * Wraps a sortable list view of log lines with toggle buttons that show or hide errors, warnings
 * and messages. A bit mask of shown types is shared by the Filter property, the check handlers and
 * the collection-view predicate. Each handler changes one bit and then reapplies the filter, which
 * installs a predicate on the default view of the list's items and scrolls. Scrolling picks the
 * first or last item by comparing the list's height with the summed item heights, estimating items
 * that have no container yet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;

namespace GUILib.Controls.LogListView
{
    /// <summary>
    /// Interaction logic for LogListView.xaml
    /// </summary>
    public partial class LogListView : System.Windows.Controls.UserControl
    {
        #region Private Helper Variables
        /// <summary>
        /// Bit mask of the log line types currently shown, read by the filter predicate for every
        /// item it tests.
        /// </summary>
        private LogLineType   __Filter;
        /// <summary>
        /// Height in pixels of the first generated item container, cached once and used for items
        /// without a container; zero until a container has been measured.
        /// </summary>
        private int           __AppoximateItemHeight;
        #endregion

        #region Ctor
        public LogListView()
        {
            InitializeComponent();
            
            __Filter = LogLineType.Error | LogLineType.Warning | LogLineType.Message;
        }
        #endregion

        #region Attribute Properties (SelectionMode, ItemContainerStyle)
        public bool IsFilteringEnabled
        {
            // No separate field: filtering counts as enabled exactly when the filter panel is
            // visible, so a hidden panel also skips the item type check and refiltering in
            // ItemsSource.
            get { return FilterPanel.Visibility == Visibility.Visible; }
            set 
            {
                Visibility v = value ? Visibility.Visible : Visibility.Collapsed;
                FilterPanel.Visibility = v;
                FilterPanelBorder.Visibility = v;
            }
        }

        public System.Windows.Controls.SelectionMode SelectionMode
        {
            get { return Log.SelectionMode; }
            set { Log.SelectionMode = value; }
        }

        public Style ItemContainerStyle
        {
            get { return Log.ItemContainerStyle; }
            set { Log.ItemContainerStyle = value; }
        }

        public SortableListView ChildListView
        {
            get { return Log; }
        }
        #endregion

        #region Dependency Properties (View, ContextMenu, ItemsSource)
        /// <summary>
        /// AddOwner reuses the existing ListView, FrameworkElement and ItemsControl properties with
        /// their metadata, so XAML can set them on the wrapper under the familiar names.
        /// </summary>
        public static DependencyProperty ViewProperty = ListView.ViewProperty.AddOwner(typeof(LogListView));
        public System.Windows.Controls.ViewBase View
        {
            get { return (ViewBase)GetValue(LogListView.ViewProperty); }
            set { SetValue(LogListView.ViewProperty, value); }
        }

        public static DependencyProperty ContextMenuProperty = FrameworkElement.ContextMenuProperty.AddOwner(typeof(LogListView));
        public System.Windows.Controls.ContextMenu ContextMenu
        {
            get { return (ContextMenu)GetValue(LogListView.ContextMenuProperty); }
            set { SetValue(LogListView.ContextMenuProperty, value); }
        }

        public static DependencyProperty ItemsSourceProperty = ItemsControl.ItemsSourceProperty.AddOwner(typeof(LogListView));
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)(GetValue(LogListView.ItemsSourceProperty)); }
            set
            {
                // With filtering on, every element is checked up front because the filter
                // predicate casts each item to ITypedLogLine; this enumerates the whole source
                // once per assignment. A null source skips the check.
                if (value != null && this.IsFilteringEnabled)
                    foreach (object elem in value)
                        if (!(elem is ITypedLogLine))
                            throw new NotSupportedException("ItemsSource: !(elem is ITypedLogLine)");

                SetValue(LogListView.ItemsSourceProperty, value);

                if (this.IsFilteringEnabled)
                    FilterListView();
            }
        }
        #endregion
        #region Public Filter
        public LogLineType Filter
        {
            get { return __Filter; }
            // Stores the mask and syncs the toggle buttons to it; the view itself is refiltered by
            // FilterListView, which this setter does not call.
            set { __Filter = value; UpdateButtons(); }
        }
        #endregion

        #region Private Helper Methodes (UpdateButtons, FilterListView)
        private void UpdateButtons()
        {
            // Invoke runs the update synchronously on the control's UI thread, so Filter can be
            // assigned from another thread.
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                new System.Windows.Forms.MethodInvoker(() =>
                {
                    Errors.IsChecked = (__Filter & LogLineType.Error) == LogLineType.Error;
                    Warnings.IsChecked = (__Filter & LogLineType.Warning) == LogLineType.Warning;
                    Information.IsChecked = (__Filter & LogLineType.Message) == LogLineType.Message;
                }));
        }

        private void FilterListView()
        {
            if (this.Log == null || this.Log.ItemsSource == null)
                return;

            // this is one of those ugly default-ways in the WPF-framework
            ICollectionView view = CollectionViewSource.GetDefaultView(this.Log.ItemsSource);
            view.Filter = delegate(object i)
            {
                // An item passes when every bit of its Type is also in the mask: with
                // Error|Message, an Error line passes, while a Warning line gives Warning & mask =
                // 0, which differs from Warning, so it is hidden.
                return (((ITypedLogLine)i).Type & __Filter) == ((ITypedLogLine)i).Type;
            };

            ScrollToBottom();
        }
        #endregion
        #region Public ScrollToBottom
        public void ScrollToBottom()
        {
            if (this.Log.Items.Count <= 0)
                return;

            int TotalListHeight = CalculateTotalHeightOfItems();
            // If all items fit inside the list's visible height, scroll to the first item;
            // otherwise scroll to the last.
            if (this.Log.ActualHeight > TotalListHeight)
                this.Log.ScrollIntoView(this.Log.Items[0]);
            else
            {
                int LastIndex = this.Log.Items.Count - 1 >= 0 
                              ? this.Log.Items.Count - 1 
                              : 0;
                this.Log.ScrollIntoView(this.Log.Items[LastIndex]);
            }
        }
        #endregion

        #region Private Helper Methodes (CalculateTotalHeightOfItems, Errors_Checked/_Unchecked, Warnings_Checked/_Unchecked, Information_Checked/_Unchecked)
        /// <summary>
        /// Sums container heights truncated to whole pixels; items whose container is null, as when
        /// virtualized, add the cached height. Example: two generated rows of 18.6 px then two
        /// ungenerated rows give 18 + 18 + 18 + 18 = 72, while ungenerated rows before any
        /// generated one add 0.
        /// </summary>
        public int CalculateTotalHeightOfItems()
        {
            int totalHeight = 0;
            foreach (object item in this.Log.Items)
            {
                ListViewItem lvItem = this.Log.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                if (lvItem == null)
                {
                    totalHeight += __AppoximateItemHeight;
                    continue;
                }

                // calculate the height of the item just once, because its constant after the UI
                // has been created. we thus prevent having to call this part every time the control updates.
                if (__AppoximateItemHeight == 0)
                    __AppoximateItemHeight = (int)lvItem.ActualHeight;
                totalHeight += (int)lvItem.ActualHeight;
            }

            return totalHeight;
        }

        private void Errors_Checked(object sender, RoutedEventArgs e)
        {
            __Filter |= LogLineType.Error;
            FilterListView();
        }

        private void Warnings_Checked(object sender, RoutedEventArgs e)
        {
            __Filter |= LogLineType.Warning;
            FilterListView();
        }

        private void Information_Checked(object sender, RoutedEventArgs e)
        {
            __Filter |= LogLineType.Message;
            FilterListView();
        }

        private void Errors_Unchecked(object sender, RoutedEventArgs e)
        {
            // ANDing with the other two types clears this type's bit, so Error|Warning becomes
            // Warning; any bits outside the three types are cleared as well.
            __Filter &= LogLineType.Warning | LogLineType.Message;
            FilterListView();
        }

        private void Warnings_Unchecked(object sender, RoutedEventArgs e)
        {
            __Filter &= LogLineType.Error | LogLineType.Message;
            FilterListView();
        }

        private void Information_Unchecked(object sender, RoutedEventArgs e)
        {
            __Filter &= LogLineType.Error | LogLineType.Warning;
            FilterListView();
        }
        #endregion
    }
}

/*
 * Removes the selected tab of a TabControl through a routed command, and never removes the first
 * tab (index 0). The constructor ties the shared command to this control's handlers. Each
 * selection change updates a bool dependency property telling whether the current tab may be
 * closed, so bindings can follow it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace GUILib
{
    public class ClosableTabControl : TabControl
    {
        /// <summary>
        /// Starts as true until the first selection change sets it.
        /// </summary>
        public static DependencyProperty CloseCurrentTabEnabledProperty =
          DependencyProperty.Register("CloseCurrentTabEnabled", typeof(bool), typeof(ClosableTabControl),
           new PropertyMetadata(true));

        public static RoutedCommand CloseCurrentTabCommand = new RoutedCommand();

        public ClosableTabControl()
        {
            CommandBinding commandBinding = new CommandBinding(CloseCurrentTabCommand);
            commandBinding.CanExecute += CloseTab_CanExecute;
            commandBinding.Executed += CloseTab;
            // Binding on this control handles the command when it is raised from this control or
            // routed up from inside it.
            CommandBindings.Add(commandBinding);
        }

        private void CloseTab(object sender, ExecutedRoutedEventArgs e)
        {
            // With no selection the index is -1 and nothing is removed, as for the first tab.
            // Index 2 removes the third item.
            if (SelectedIndex > 0)
            {
                Items.RemoveAt(SelectedIndex);
            }
            
        }

        private void CloseTab_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // Only index 0 gives false; any other index, including -1, gives true.
            if (this.SelectedIndex == 0)
            {
                this.CloseCurrentTabEnabled = false;
                return;
            }

            this.CloseCurrentTabEnabled = true;
        }

        public Boolean CloseCurrentTabEnabled
        {
            get
            {
                return (Boolean)GetValue(CloseCurrentTabEnabledProperty);
            }
            set
            {
                SetValue(CloseCurrentTabEnabledProperty, value);
            }
        }

    }
}

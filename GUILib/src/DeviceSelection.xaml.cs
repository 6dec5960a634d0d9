using System.Windows;
using System.Windows.Controls;
using ATADevices;
using NetFSTools;

namespace GUILib
{
    /// <summary>
    /// Interaction logic for DeviceSelection.xaml
    /// </summary>
    public partial class DeviceSelectionWindow : Window
    {
        #region Private Memebers
        /// <summary>
        /// Null until SelectDriveClick runs with an item selected; until then SelectedDevice
        /// throws.
        /// </summary>
        HDDInfo _selected_hdd;
        #endregion
        #region Ctor
        public DeviceSelectionWindow()
        {
            this.InitializeComponent();
        }
        #endregion
        #region Public Properties
        public HDDInfo SelectedHDD
        {
            get { return _selected_hdd; }
        }

        public ATADevice SelectedDevice
        {
            get { return _selected_hdd.Device; }
        }
        #endregion
        #region Public Methodes (OnLoad, SelectionChanged, AddChannel)

        public void OnLoad(object sender, RoutedEventArgs e)
        {
            Activate();
        }

        // if something is selected, enable the 'next'-button, else disable it
        public void SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (ListView.SelectedItem == null)
            {
                btnOk.IsEnabled = false;
                return;
            }

            btnOk.IsEnabled = true;
        }

        public void SelectDriveClick(object sender, RoutedEventArgs e)
        {
            if (ListView.SelectedItem == null)
                return;

            // if the user has selected an item, close the dialog...
            this.DialogResult = true;
            // ... and assign the selected device to a private var
            _selected_hdd = (HDDInfo)ListView.SelectedItem;
        }

        public void AddChannel(ATAChannel channel)
        {
            // Always adds two entries per channel, so channel.Devices must hold at least two
            // elements.
            for (int i = 0;i < 2;i++)
                this.ListView.Items.Add(new HDDInfo(channel.Devices[i]));
        }
        #endregion
    }
}

/*
 * Mirrors an ATAStatus onto a row of indicator controls, using IsEnabled as the lit state: a set
 * flag enables its control and a clear flag disables it.
 */
using System.Windows;
using System.Windows.Controls;
using ATADevices;

namespace GUILib
{
    /// <summary>
    /// Логика взаимодействия для ButtonsFrame.xaml
    /// </summary>
    public partial class ButtonsFrame : UserControl
    {
        public ButtonsFrame() : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Overwrites all fourteen indicators from the one status on each call, so nothing from an
        /// earlier status survives.
        /// </summary>
        public void UpdateButtons(ATAStatus status)
        {
            Busy.IsEnabled = status.busy;
            Abrt.IsEnabled = status.erabrt;
            Amnf.IsEnabled = status.eramnf;
            Bbk.IsEnabled = status.erbbk;
            Idnf.IsEnabled = status.eridnf;
            Err.IsEnabled = status.error;
            Tonf.IsEnabled = status.ert0nf;
            Unc.IsEnabled = status.erunc;
            Corr.IsEnabled = status.corr;
            Dreq.IsEnabled = status.dreq;
            Drsc.IsEnabled = status.drsc;
            Indx.IsEnabled = status.index;
            Drdy.IsEnabled = status.ready;
            Fault.IsEnabled = status.fault;
        }

        /// <summary>
        /// Touches only the busy indicator, leaving the other thirteen as the last UpdateButtons
        /// left them.
        /// </summary>
        public void UpdateBusy(bool isOn)
        {
            Busy.IsEnabled = isOn;
        }
    }
}

/*
 * Result codes match MessageBoxExtendedButton values one for one, plus None as zero.
 */
namespace GUILib.Windows
{
    public enum MessageBoxExtendedResult
    {
        None = 0x00,
        Yes = 0x01,
        No = 0x02,
        Cancel = 0x03,
        OK = 0x04,
        YesToAll = 0x05,
        NoToAll = 0x06
    }
}

/*
 * Icon choices for the extended message box; None is zero, and values are sequential, not flags.
 */
namespace GUILib.Windows
{
    public enum MessageBoxExtendedImage
    { 
        None = 0x00,
        Error = 0x01,
        Hand = 0x02,
        Shield = 0x03,
        Question = 0x04,
        Exclamation = 0x05,
        Warning = 0x06,
        Information = 0x07,
        Asterisk = 0x08
    }
}

/*
 * Cursor movement direction; None is declared last, so the default value is Forward, not None.
 */
namespace GUILib
{
    public enum CursorDirection
    { 
        Forward,
        Backward,
        None
    }
}

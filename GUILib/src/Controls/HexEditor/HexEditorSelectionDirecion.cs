/*
 * Names the ways a hex editor selection can move; None is zero, so a default value means no
 * movement.
 */
namespace GUILib.Controls.HexEditor
{
    public enum HexEditorSelectionDirecion
    { 
        None = 0,
        Right,
        Left,
        Up,
        Down,
        PageUp,
        PageDown,
        Home,
        End,
        CtrlHome,
        CtrlEnd
    }
}

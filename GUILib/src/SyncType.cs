/*
 * Timing relative to painting; stBeforePaint is zero, so it is the default.
 */
namespace GUILib
{
    public enum SyncType
    { 
        stBeforePaint = 0,
        stAfterPaint
    }
}

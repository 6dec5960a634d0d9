/*
 * Why navigation leaves a page; PageChange is zero, so it is the default.
 */
namespace GUILib
{
    public enum NavigateOutReason
    {
        PageChange = 0,
        DeviceChangeRequest,
        ApplicationClosing
    }
}

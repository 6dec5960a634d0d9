/*
 * Re-identification modes; Normal is zero, so it is the default value.
 */
namespace GUILib
{
    public enum ReIdentifyType
    { 
        Normal = 0,
        AutoPowerOn_AutoApproveCaseChange
    }
}

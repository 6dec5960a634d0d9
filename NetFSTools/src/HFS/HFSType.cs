/*
 * Enum naming the HFS, HFS Plus and HFSX volume kinds, valued 0 to 2.
 */
namespace NetFSTools.HFS
{
    public enum HFSType
    {
        HFS,
        HFSPlus,
        HFSX
    }
}

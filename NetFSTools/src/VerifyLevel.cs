/*
 * Declares VerifyLevel as an enum with no named values.
 */
namespace NetFSTools
{
    public enum VerifyLevel
    {
    }
}

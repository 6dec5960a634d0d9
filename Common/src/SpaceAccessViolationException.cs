/*
 * Exception for an out-of-range space read, with address, read size and space size in its message.
 */
namespace Common
{
    public class SpaceAccessViolationException : SpaceException
    {
        public SpaceAccessViolationException(ulong Address, uint BulkSize, ulong SpaceSize) :
            base("Space access error: read of [" + Address + ", " + BulkSize + "] on space with size " + SpaceSize)
        {

        }
    }
}

/*
 * Byte-backed command where Ignore is zero, so a default value means Ignore.
 */
namespace BrireNex.Core.Types
{
    public enum ProcessingCommand : byte
    {
        Ignore = 0,
        Socksificate = 1
    }
}

/*
 * Two-way switch; ProcessFolowing has implicit value zero, making it the default.
 */
namespace BrireNex.Core.Types
{
    public enum ProcessingMethod
    {
        ProcessFolowing,
        ProcessExceptFolowing
    }
}

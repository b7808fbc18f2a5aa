/*
 * Selects whether MSpirometry asks MIRSpiro.Run to perform a test or review one.
 */
namespace BraraTix.MIRSpiroInterface
{
    public enum CommandTypeEnum
    {
        Perform,
        Review
    }
}

/*
 * Tells PopulateFromStream which kind of result file it is reading.
 */
namespace BraraTix.MIRSpiroInterface
{
    public enum MIRSpiroXPTestTypeEnum
    {
        Pre,Post,Results
    }

}

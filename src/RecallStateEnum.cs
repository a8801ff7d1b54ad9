/*
 * Unknown is zero, the state of a BatteryInfo before anything sets it.
 */
namespace IXVEVO.BRCU
{
    public enum RecallStateEnum
    {
        Unknown,
        Recall,
        NoRecall,
        Recalled
    }
}

/*
 * Names two rotation senses; ClockWise is 0, so an unset value reads as ClockWise.
 */
namespace HandHeldApp
{
    public enum RotationDirection
    {
        ClockWise,
        AntiClockWise
    }
}

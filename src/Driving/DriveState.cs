/*
 * Lists the states an assisted drive can be in, Off first.
 */
namespace Yesla.Driving;

internal enum DriveState
{
    Off,
    Ready,
    Driving,
    Parking,
    Arrived,
    Aborted
}

/*
 * Lists the states of a summon, Off first, then Coming, Arrived, Failed, Parking, Going.
 */
namespace Yesla.Driving;

internal enum SummonState
{
    Off,
    Coming,
    Arrived,
    Failed,
    Parking,
    Going
}

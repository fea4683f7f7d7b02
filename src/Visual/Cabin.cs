using Il2CppScheduleOne.Vehicles;

namespace Yesla.Visual;

internal static class Cabin
{
    internal static void Show(LandVehicle car) =>
        throw new System.NotImplementedException("Cabin comes with the issue 'The driving visualisation'.");

    internal static void Reset() =>
        throw new System.NotImplementedException("Cabin comes with the issue 'The driving visualisation'.");
}

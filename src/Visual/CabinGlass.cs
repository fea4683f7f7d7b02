using Il2CppScheduleOne.Vehicles;

namespace Yesla.Visual;

internal static class CabinGlass
{
    internal static void Show(LandVehicle car, bool firstPerson) =>
        throw new System.NotImplementedException("CabinGlass comes with the issue 'The driving visualisation'.");

    internal static void Reset() =>
        throw new System.NotImplementedException("CabinGlass comes with the issue 'The driving visualisation'.");
}

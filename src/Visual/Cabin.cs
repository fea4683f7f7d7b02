using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Yesla.Visual;

/// <summary>
/// The detailed cabin for the one sitting in the car: the model's <c>Cabin_HI</c>, built switched
/// off, stands in for the plain <c>Cabin_LOD0</c> while the car is shown.
/// </summary>
internal static class Cabin
{
    private static Transform _model;

    /// <summary>The car's detailed cabin on, or, with no car, the last car's plain one back.</summary>
    internal static void Show(LandVehicle car)
    {
        var model = car != null ? VizScene.FindDeep(car.transform, "YeslaModel") : null;
        if (model == _model) return;
        Switch(_model, false);
        _model = model;
        if (Switch(model, true)) Core.Log.Msg($"[Viz] detailed cabin on in {car.VehicleName}.");
    }

    private static bool Switch(Transform model, bool detailed)
    {
        var hi = model != null ? model.Find("Cabin_HI") : null;
        var plain = model != null ? model.Find("Cabin_LOD0") : null;
        if (hi == null) return false;
        hi.gameObject.SetActive(detailed);
        if (plain != null) plain.gameObject.SetActive(!detailed);
        return true;
    }

    /// <summary>Forgets the car; its objects went with the world.</summary>
    internal static void Reset() => _model = null;
}

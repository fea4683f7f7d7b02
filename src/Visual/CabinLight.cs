using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Yesla.Vehicle;

namespace Yesla.Visual;

/// <summary>
/// The cabin lamp in first person: the lamp parts of the detailed cabin glow, and a soft point
/// light hangs at them.
/// </summary>
internal static class CabinLight
{
    private const string LightName = "YeslaCabinLight";
    private static readonly Color Warm = new(1f, 0.9f, 0.75f);

    private static LandVehicle _car;
    private static Light _light;
    private static MeshRenderer[] _lamps = new MeshRenderer[0];
    private static Material _off, _on;

    /// <summary>On in first person in the car; off otherwise, and off for no car.</summary>
    internal static void Show(LandVehicle car, bool firstPerson)
    {
        // A car is looked at once, when it is first shown.
        if (car != null && car != _car) { _car = car; Fit(car); }
        bool on = car != null && firstPerson && _light != null;
        if (_light == null || _light.enabled == on) return;
        _light.enabled = on;
        foreach (var lamp in _lamps) if (lamp != null) lamp.sharedMaterial = on ? _on : _off;
        Core.Log.Msg($"[Viz] cabin light {(on ? "on" : "off")}.");
    }

    private static void Fit(LandVehicle car)
    {
        var lamps = new System.Collections.Generic.List<MeshRenderer>();
        foreach (var r in car.GetComponentsInChildren<MeshRenderer>(true))
            if (GlbModel.InGroup(r.gameObject.name, "Light_Cabin")) lamps.Add(r);
        if (_light != null) _light.enabled = false;
        _light = null;
        if (lamps.Count == 0 || lamps[0].sharedMaterial == null)
        {
            Core.Log.Warning("[Viz] the Yesla has no cabin lamp - no cabin light.");
            return;
        }
        _lamps = lamps.ToArray();
        _off = lamps[0].sharedMaterial;
        _on = GlbModel.Emissive(_off, Warm, "Yesla_Light_Cabin_On", false);
        var go = new GameObject(LightName) { layer = lamps[0].gameObject.layer };
        go.transform.SetParent(lamps[0].transform.parent, false);
        go.transform.position = lamps[0].bounds.center + Vector3.down * 0.05f;
        _light = go.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = Warm;
        _light.intensity = 0.6f;
        _light.range = 2.5f;
        _light.shadows = LightShadows.None;
        _light.enabled = false;
    }

    /// <summary>Forgets the light; it went with the world.</summary>
    internal static void Reset()
    {
        _car = null;
        _light = null;
        _lamps = new MeshRenderer[0];
    }
}

using System.Collections.Generic;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Yesla.Vehicle;

namespace Yesla.Visual;

/// <summary>
/// The glass seen from the driver's seat: in first person every glass part of the car takes a
/// see-through copy of its material, and gets its own back otherwise.
/// </summary>
internal static class CabinGlass
{
    private const float Alpha = 0.08f;

    private static LandVehicle _car;
    private static bool _on;
    private static readonly Dictionary<MeshRenderer, Material> Own = new();
    private static readonly Dictionary<Material, Material> Clear = new();

    internal static void Show(LandVehicle car, bool firstPerson)
    {
        bool on = car != null && firstPerson;
        if (car == _car && on == _on) return;
        Restore();
        _car = car;
        _on = on;
        if (!on) return;
        foreach (var r in car.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (!GlbModel.InGroup(r.gameObject.name, "Glass") || r.sharedMaterial == null) continue;
            Own[r] = r.sharedMaterial;
            r.sharedMaterial = SeeThrough(r.sharedMaterial);
        }
        Core.Log.Msg($"[Viz] {Own.Count} glass part(s) see-through in first person.");
    }

    private static Material SeeThrough(Material glass)
    {
        if (Clear.TryGetValue(glass, out var made)) return made;
        made = new Material(glass) { name = glass.name + "_SeeThrough" };
        GlbModel.MakeTransparent(made);
        var c = made.GetColor("_BaseColor");
        made.SetColor("_BaseColor", new Color(c.r, c.g, c.b, Alpha));
        return Clear[glass] = made;
    }

    private static void Restore()
    {
        foreach (var pair in Own) if (pair.Key != null) pair.Key.sharedMaterial = pair.Value;
        Own.Clear();
    }

    /// <summary>Forgets the car and its glass; they went with the world.</summary>
    internal static void Reset()
    {
        Own.Clear();
        _car = null;
        _on = false;
    }
}

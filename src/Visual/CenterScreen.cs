/*
 * Fits an unlit quad into a Yesla's dashboard model as a child named YeslaScreen, and shows the
 * visualisation's texture on it. One material and one mesh are created on first need and shared by
 * every screen, so setting the texture on the material updates whichever screen is active. Show
 * keeps track of the single screen currently shown and switches it off when the car changes or is
 * null. Reset forgets that screen without switching it off.
 */
using Chassis.Api;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Yesla.Visual;

/// <summary>
/// The centre screen of the Yesla: an unlit quad fitted into the model's dashboard, just in front
/// of the glass it sits on.
/// </summary>
internal static class CenterScreen
{
    private const string Name = "YeslaScreen";

    private const float LcdWidth = 0.338f;
    private const float LcdHeight = 0.265f;

    /// <summary>
    /// Position and facing of the screen in YeslaModel's local space; the normal is normalised
    /// before use.
    /// </summary>
    private static readonly Vector3 LcdCentre = new(0.0002f, 0.8113f, 0.5063f);
    private static readonly Vector3 LcdNormal = new(0f, 0.2264f, -0.9740f);

    private static Material _mat;
    private static Mesh _mesh;

    private static GameObject _shown;

    private static GameObject ScreenOf(LandVehicle car)
    {
        var model = VizScene.FindDeep(car.transform, "YeslaModel");
        if (model == null) { Core.Log.Warning("[Viz] the Yesla has no YeslaModel - no centre screen."); return null; }

        // Reusing an existing child keeps repeated calls from stacking duplicate screens.
        var existing = model.Find(Name);
        if (existing != null) return existing.gameObject;

        if (_mat == null)
        {
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) { Core.Log.Error("[Viz] URP/Unlit missing - no centre screen."); return null; }
            _mat = new Material(shader) { name = "Yesla_CenterScreen" };
            _mat.hideFlags = HideFlags.DontSave;
            _mat.SetColor("_BaseColor", new Color(0.9f, 0.9f, 0.9f));
        }

        if (_mesh == null)
        {
            // Half extents of 0.169 by 0.1325, centred on the origin in the XY plane.
            var half = new Vector3(LcdWidth * 0.5f, LcdHeight * 0.5f, 0f);
            _mesh = new Mesh { name = "Yesla_CenterScreen" };
            _mesh.vertices = new Il2CppStructArray<Vector3>(new[]
            {
                new Vector3(-half.x, -half.y, 0f), new Vector3(half.x, -half.y, 0f),
                new Vector3(-half.x,  half.y, 0f), new Vector3(half.x,  half.y, 0f),
            });
            _mesh.uv = new Il2CppStructArray<Vector2>(new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f),
            });
            // The winding is clockwise when seen from -Z, so the front face looks out along -Z.
            _mesh.triangles = new Il2CppStructArray<int>(new[] { 0, 2, 1, 1, 2, 3 });
            _mesh.RecalculateBounds();
            _mesh.hideFlags = HideFlags.DontSave;
        }

        var go = new GameObject(Name) { layer = model.gameObject.layer };
        go.transform.SetParent(model, false);

        var n = LcdNormal.normalized;
        // A 3 mm push along the normal keeps the quad from sharing depth with the glass behind it.
        go.transform.localPosition = LcdCentre + n * 0.003f;
        // Aim the quad's -Z along the outward normal.
        go.transform.localRotation = Quaternion.LookRotation(-n, Vector3.up);

        go.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = _mat;
        mr.shadowCastingMode = ShadowCastingMode.Off;

        Core.Log.Msg($"[Viz] centre screen fitted to {car.name} at {go.transform.position:F2}.");
        return go;
    }

    /// <summary>
    /// Puts the visualisation's picture on the car's centre screen; with no car the screen shown
    /// is switched off.
    /// </summary>
    internal static void Show(LandVehicle car)
    {
        // A screen belonging to another car, or no car at all, is switched off before anything
        // else.
        if (_shown != null && (car == null || !_shown.transform.IsChildOf(car.transform)))
        {
            _shown.SetActive(false);
            _shown = null;
        }
        if (car == null) return;
        if (_shown == null)
        {
            _shown = ScreenOf(car);
            if (_shown == null) return;
            // The screen may have been switched off earlier, so it is reactivated here.
            _shown.SetActive(true);
        }
        // The texture is set only when it differs, so frames with no change make no call.
        if (_mat.GetTexture("_BaseMap") != VizScene.Texture) _mat.SetTexture("_BaseMap", VizScene.Texture);
    }

    internal static void Reset() => _shown = null;
}

/*
 * Keeps a compass icon at the autopilot destination while the autopilot has one and is neither Off
 * nor Arrived. Tick runs each frame: it calls Show once to create a helper GameObject and register
 * a compass element that follows it, moves that helper when the destination changes, and calls
 * Hide to remove both. The icon template is built once by Template from the embedded PNG loaded in
 * LoadSprite. A failure to build it is remembered so that it is not tried again.
 */
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Compass;
using UnityEngine;
using UnityEngine.UI;
using Yesla.Config;

namespace Yesla.Driving;

/// <summary>
/// The destination on the game's own compass strip. The compass element follows
/// a helper object placed at the destination, which is moved when the
/// destination changes.
/// </summary>
internal static class DestinationMarker
{
    private static GameObject? _target;
    private static CompassManager.Element? _element;

    /// <summary>
    /// Show or retire the icon to match the destination and the autopilot state.
    /// Called every frame.
    /// </summary>
    internal static void Tick()
    {
        if (!Autopilot.Destination.HasValue
            || Autopilot.State == DriveState.Arrived
            || Autopilot.State == DriveState.Off)
        {
            Hide();
            return;
        }
        var dest = Autopilot.Destination.Value;
        // Once shown, the compass element tracks the helper's transform, so a new destination only
        // needs the helper moved.
        if (_element != null && _target != null)
        {
            if (_shownAt != dest)
            {
                _target.transform.position = dest;
                _shownAt = dest;
            }
            return;
        }
        Show(dest);
    }

    /// <summary>
    /// Where the helper was last put. It is compared each frame so the transform is only written on
    /// change.
    /// </summary>
    private static Vector3 _shownAt;

    private static void Show(Vector3 dest)
    {
        if (!Singleton<CompassManager>.InstanceExists)
        {
            return;
        }
        RectTransform? template = Template();
        if (template == null)
        {
            return;
        }
        try
        {
            // An existing helper is reused. This happens when an earlier AddElement threw, which
            // leaves _element null so the next Tick tries Show again.
            if (_target == null)
            {
                _target = new GameObject("YeslaDestination");
            }
            _target.transform.position = dest;
            _shownAt = dest;
            _element = Singleton<CompassManager>.Instance.AddElement(_target.transform, template, true);
            Core.Log.Msg($"[Marker] destination on the compass at {dest:F0}.");
        }
        catch (Exception ex)
        {
            _element = null;
            Core.Log.Error($"[Marker] adding the destination to the compass failed: {ex.Message}");
        }
    }

    private static void Hide()
    {
        // Returns early so the per-frame calls made while hidden do no work.
        if (_element == null && _target == null)
        {
            return;
        }
        try
        {
            if (_element != null && Singleton<CompassManager>.InstanceExists)
            {
                Singleton<CompassManager>.Instance.RemoveElement(_element, true);
            }
            Core.Log.Msg("[Marker] destination removed from the compass.");
        }
        catch (Exception ex)
        {
            Core.Log.Warning($"[Marker] removing the compass element failed: {ex.Message}");
        }
        // These are cleared even when removal threw, so the next Show starts from a new element
        // and helper.
        _element = null;
        if (_target != null)
        {
            UnityEngine.Object.Destroy(_target);
        }
        _target = null;
    }

    /// <summary>
    /// Only forgets the references and the failure flag. It does not remove the compass element or
    /// destroy the helper, and it lets the template be built again.
    /// </summary>
    internal static void Reset()
    {
        _element = null;
        _target = null;
        _template = null;
        _templateFailed = false;
    }

    /// <summary>
    /// The icon template, built once. It shows the embedded
    /// <c>Yesla.Assets.compass.png</c>, or a plain blue square if that cannot be loaded.
    /// </summary>
    private static RectTransform? _template;
    private static bool _templateFailed;
    private const string IconResource = "Yesla.Assets.compass.png";

    private static RectTransform? Template()
    {
        // A failed build returns null for the rest of the session, so Show stops trying.
        if (_template != null || _templateFailed)
        {
            return _template;
        }
        try
        {
            var sprite = LoadSprite();

            var holder = new GameObject("YeslaCompassTemplates");
            // The holder is inactive, so the template icon never renders itself. The compass
            // copies it through AddElement.
            holder.SetActive(false);

            var icon = new GameObject("YeslaCompassIcon");
            icon.transform.SetParent(holder.transform, false);
            var rt = icon.AddComponent<RectTransform>();
            var image = icon.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            if (sprite == null)
            {
                // With no sprite, the Image draws this solid colour as a plain square.
                image.color = new Color(0.24f, 0.42f, 0.88f, 1f);
            }
            _template = rt;
            return _template;
        }
        catch (Exception ex)
        {
            _templateFailed = true;
            Core.Log.Error($"[Marker] building the compass icon failed - no compass marker this session: {ex.Message}");
            return null;
        }
    }

    private static Sprite? LoadSprite()
    {
        using var stream = typeof(DestinationMarker).Assembly.GetManifestResourceStream(IconResource);
        if (stream == null)
        {
            Core.Log.Warning("[Marker] Yesla.Assets.compass.png is not embedded - the compass shows a plain square.");
            return null;
        }
        // Read may return fewer bytes than asked for, so this loops until the buffer is full or
        // the stream ends.
        var bytes = new byte[stream.Length];
        int offset = 0;
        while (offset < bytes.Length)
        {
            int read = stream.Read(bytes, offset, bytes.Length - offset);
            if (read <= 0)
            {
                break;
            }
            offset += read;
        }
        // The 2x2 size is a placeholder. LoadImage resizes the texture to the PNG's own
        // dimensions.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, bytes))
        {
            Core.Log.Warning("[Marker] the compass icon PNG did not decode.");
            return null;
        }
        texture.wrapMode = TextureWrapMode.Clamp;
        // Uses the whole texture, with the pivot at its centre.
        return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }
}

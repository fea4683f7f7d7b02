using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Yesla.Visual;

/// <summary>
/// The rendered picture laid on screen on a canvas of its own: either a panel in the bottom-right corner at under a
/// third of the screen's height, or nearly the whole height over a dimmed backdrop.
/// </summary>
internal static class VizHud
{
    /// <summary>
    /// Panel height as a share of the screen's height; 1080 px gives a 324 px high panel.
    /// </summary>
    private const float PanelHeight = 0.30f;   // of the screen's height
    private const float FullHeight = 0.86f;
    private const float Margin = 24f;          // the panel's gap to the window's bottom-right corner

    private static GameObject _canvas;
    private static RawImage _image;
    private static RawImage _backdrop;
    private static VizMode _shown = VizMode.Off;

    /// <summary>Puts the right picture, at the right size, on screen; called each drawn frame.</summary>
    internal static void Show(VizMode mode)
    {
        // Build always returns true once it has run; the check leaves room for a failing build.
        if (mode != VizMode.Off && !Build()) return;
        if (_canvas == null) return;

        // Stays hidden until VizScene has a texture, even when a mode is asked for.
        bool showing = mode != VizMode.Off && VizScene.Texture != null;
        if (_canvas.activeSelf != showing) _canvas.SetActive(showing);
        // Off is stored so the next mode shown logs its size again.
        if (!showing) { _shown = VizMode.Off; return; }

        _image.texture = VizScene.Texture;
        // The picture is wider than it is tall, so its height is set and its width follows.
        float aspect = 1.28f;
        var (height, pivot, position) = mode != VizMode.Full
            ? (Screen.height * PanelHeight, new Vector2(1, 0), new Vector2(-Margin, Margin))
            : (Screen.height * FullHeight, new Vector2(0.5f, 0.5f), Vector2.zero);
        _image.rectTransform.anchorMin = _image.rectTransform.anchorMax = _image.rectTransform.pivot = pivot;
        _image.rectTransform.anchoredPosition = position;
        _image.rectTransform.sizeDelta = new Vector2(height * aspect, height);
        // The backdrop is added first, so it sits under the picture.
        _backdrop.gameObject.SetActive(mode == VizMode.Full);
        // Logs only when the mode changes, not on resizes of the same mode.
        if (_shown != mode)
            Core.Log.Msg($"[Viz] on screen: {mode}, {_image.rectTransform.sizeDelta.x:F0}x{_image.rectTransform.sizeDelta.y:F0} px.");
        _shown = mode;
    }

    private static bool Build()
    {
        if (_canvas != null) return true;

        _canvas = new GameObject("YeslaViz_Hud");
        // Kept across scene loads; only Destroy removes it.
        Object.DontDestroyOnLoad(_canvas);
        _canvas.hideFlags = HideFlags.DontSave;

        var canvas = _canvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 5;   // above the game's own HUD overlays

        _backdrop = Image("Backdrop", new Color(0, 0, 0, 0.55f));
        _backdrop.rectTransform.anchorMin = Vector2.zero;
        _backdrop.rectTransform.anchorMax = Vector2.one;
        // Zero size delta with anchors 0 to 1 stretches the backdrop over the whole screen.
        _backdrop.rectTransform.sizeDelta = Vector2.zero;
        _image = Image("Picture", Color.white);

        // Starts hidden; Show turns it on only when a texture exists.
        _canvas.SetActive(false);
        Core.Log.Msg("[Viz] HUD canvas built.");
        return true;
    }

    /// <summary>An image of the given colour on the canvas; no raycast target, so it never takes a click.</summary>
    private static RawImage Image(string name, Color colour)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_canvas.transform, false);
        var image = go.AddComponent<RawImage>();
        image.color = colour;
        image.raycastTarget = false;
        return image;
    }

    internal static void Destroy()
    {
        if (_canvas != null) Object.Destroy(_canvas);
        // Cleared at once, though Unity destroys the object at frame end, so the next Show builds
        // a new canvas.
        _canvas = null;
        _image = null;
        _backdrop = null;
        _shown = VizMode.Off;
    }
}

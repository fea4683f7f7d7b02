using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone.Map;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Sideload.Api;

namespace Yesla.Phone
{
    /// <summary>
    /// The picture on the map app's screen, handed to the Yesla app's map page.
    ///
    /// The map app's main sprite is encoded to PNG and published as an image of the app. The
    /// pictures laid over the map app's background are published beside it as sheets, each with
    /// where it stands on the picture.
    /// </summary>
    internal static class MapPicture
    {
        /// <summary>The image's registered name; the page loads it as <c>yesla-map</c>.</summary>
        internal const string ImageName = "yesla-map";

        /// <summary>
        /// Sheets whose sprite rectangle is narrower or shorter than this many pixels are not
        /// published.
        /// </summary>
        private const int MinSheetPixels = 256;

        /// <summary>True once the picture has been handed over.</summary>
        internal static bool Ready => _done;

        /// <summary>
        /// Increases whenever the picture and its sheets are published.
        /// </summary>
        internal static int Revision { get; private set; }

        private static bool _done;
        /// <summary>
        /// Set when the main picture cannot be encoded. Ensure then does nothing until Reset clears
        /// it.
        /// </summary>
        private static bool _failed;
        private static System.IntPtr _published;   // the sprite's texture this was encoded from

        /// <summary>One sheet of the map app's background, as the page lays it over the picture.</summary>
        internal sealed class Sheet
        {
            /// <summary>The sheet's image, e.g. <c>yesla-map/sheet-0</c>.</summary>
            public string Image;
            /// <summary>The sheet's centre, as a fraction of the picture from its left edge.</summary>
            public double X;
            /// <summary>As a fraction of the picture from its top edge, downwards - CSS order, not the world's.</summary>
            public double Y;
            /// <summary>The sheet's width, as a fraction of the picture's width.</summary>
            public double W;
            /// <summary>The sheet's height, as a fraction of the picture's height.</summary>
            public double H;
            /// <summary>The sheet's turn in degrees, clockwise — the order CSS uses.</summary>
            public double Rotation;
        }

        /// <summary>
        /// Holds only the sheets actually handed to the app. Their images are withdrawn before each
        /// new publish.
        /// </summary>
        private static readonly List<Sheet> _sheets = new List<Sheet>();

        /// <summary>The map app's background sheets, as the page lays each one over the picture.</summary>
        internal static IReadOnlyList<Sheet> Sheets => _sheets;

        /// <summary>
        /// Reads the map app's picture once its sprite is there and hands it over. <paramref name="app"/>
        /// is the Yesla app's handle; without one there is no channel to send it.
        /// </summary>
        internal static void Ensure(AppHandle app)
        {
            // After a failure the encode is not tried again on every call.
            if (_failed || app == null) return;

            var mapApp = PlayerSingleton<MapApp>.Instance;
            // The map app or its sprite may not exist yet. Nothing is marked here, so a later call
            // tries again.
            if (mapApp == null || mapApp.MainMapSprite == null || mapApp.MainMapSprite.texture == null) return;

            // The sprite's texture, remembered with the picture: when the map app shows another
            // texture, the picture and its sheets are published again.
            var current = mapApp.MainMapSprite.texture.Pointer;
            // With the same texture as last time there is nothing to do, so calling this often
            // costs only these checks.
            if (Ready && current == _published) return;
            if (Ready) Core.Log.Msg("[Map] the map app's picture changed; it is published again.");

            var png = EncodePng(mapApp.MainMapSprite);
            if (png == null || png.Length == 0)
            {
                // Unreadable: not tried again, the page draws a plain backdrop.
                _failed = true;
                Core.Log.Warning("[Map] the map picture could not be read - the Yesla app draws a plain backdrop.");
                return;
            }

            // The main picture goes out first and the sheets follow. Revision is raised only once
            // both are published.
            app.Image(ImageName, png);
            _done = true;
            _published = current;
            Core.Log.Msg($"[Map] map picture published ({png.Length / 1024} KB).");

            PublishSheets(app, mapApp.BackgroundImage);
            Revision++;
        }

        /// <summary>Forget the picture and its sheets.</summary>
        internal static void Reset()
        {
            // Only this class's own state is cleared. Revision keeps counting, so the next publish
            // still reads as a change.
            _done = false;
            _failed = false;
            _published = System.IntPtr.Zero;
            _sheets.Clear();
        }

        /// <summary>
        /// Reads the pictures laid over the map app's background image and hands each one over as
        /// its own image, with where it stands as fractions of the background's rectangle. Hidden,
        /// small or unreadable pictures are left out.
        /// </summary>
        private static void PublishSheets(AppHandle app, Image background)
        {
            // Sheets published before are withdrawn first.
            foreach (var old in _sheets) app.Image(old.Image, null);
            _sheets.Clear();

            if (background == null)
            {
                Core.Log.Msg("[Map] the map app has no background image; no sheets to publish.");
                return;
            }

            var frame = background.rectTransform;
            var size = frame.rect;
            // A zero width or height would divide by zero in the fractions below.
            if (size.width <= 0f || size.height <= 0f)
            {
                Core.Log.Warning("[Map] the map app's background has no size; its sheets are not published.");
                return;
            }

            for (int i = 0; i < frame.childCount; i++)
            {
                var child = frame.GetChild(i);
                var image = child.GetComponent<Image>();
                // activeSelf reads only the child's own flag, not its parents'.
                if (image == null || !image.enabled || !child.gameObject.activeSelf) continue;
                if (image.sprite == null || image.sprite.texture == null) continue;

                var sprite = image.sprite;
                // Small pictures are left out.
                if (sprite.textureRect.width < MinSheetPixels || sprite.textureRect.height < MinSheetPixels) continue;

                var rect = image.rectTransform;
                // The child's centre is carried through world space into the background's local
                // space, so the child's pivot and offset both count.
                var local = frame.InverseTransformPoint(rect.TransformPoint(rect.rect.center));
                // Only the child's own scale is needed. It is a direct child, so its rect times
                // its local scale is in the background's local units, the same units as size.
                var localScale = rect.localScale;
                // The sheet's turn relative to the background.
                var turned = (Quaternion.Inverse(frame.rotation) * rect.rotation).eulerAngles.z;

                // The name takes _sheets.Count, so sheets are numbered 0, 1, 2 without gaps, and a
                // sheet that fails to encode passes its number to the next one. Y flips local y,
                // which runs upwards: with yMin -500 and yMax 500, local.y 250 gives Y 0.25, and
                // local.x 0 gives X 0.5. eulerAngles.z lies in 0..360, so Rotation lies in
                // -360..0, and 90 becomes -90.
                var sheet = new Sheet
                {
                    Image = $"{ImageName}/sheet-{_sheets.Count}",
                    X = (local.x - size.xMin) / size.width,
                    Y = (size.yMax - local.y) / size.height,
                    W = rect.rect.width * localScale.x / size.width,
                    H = rect.rect.height * localScale.y / size.height,
                    // Unity turns counter-clockwise, CSS's rotate() clockwise, so the angle is negated.
                    Rotation = -turned
                };

                // An unreadable sheet is skipped on its own; the main picture and the other sheets
                // still go out.
                byte[] bytes = EncodePng(sprite);
                if (bytes == null || bytes.Length == 0)
                {
                    Core.Log.Warning($"[Map] sheet '{child.name}' could not be read; the page shows the background there.");
                    continue;
                }

                // A sheet is recorded only once it is handed over, so the next publish withdraws
                // exactly these images.
                app.Image(sheet.Image, bytes);
                _sheets.Add(sheet);
                Core.Log.Msg($"[Map] sheet '{child.name}' published as {sheet.Image} ({bytes.Length / 1024} KB, {(int)sprite.textureRect.width} px) at {sheet.X:F3}, {sheet.Y:F3}, {sheet.W:F3} wide, turned {sheet.Rotation:F0} deg.");
            }

            Core.Log.Msg($"[Map] {_sheets.Count} of {frame.childCount} pictures over the map's background published as sheets.");
        }

        /// <summary>
        /// PNG bytes of <paramref name="sprite"/>'s picture: the whole texture is blitted into a
        /// temporary render texture on the GPU, and the sprite's rectangle is read back from it.
        /// </summary>
        private static byte[] EncodePng(Sprite sprite)
        {
            var texture = sprite.texture;
            var rect = sprite.textureRect;
            // The sprite's rectangle may have fractional edges. It is rounded to whole pixels here
            // and again at ReadPixels.
            int pictureW = Mathf.RoundToInt(rect.width);
            int pictureH = Mathf.RoundToInt(rect.height);

            RenderTexture temp = null;
            var previous = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                // ReadPixels reads from the active render texture, so the texture is first copied
                // into one on the GPU.
                temp = RenderTexture.GetTemporary(texture.width, texture.height, 0,
                                                  RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(texture, temp);
                RenderTexture.active = temp;

                // Sized to the sprite's rectangle, not the whole texture, so only that region is
                // copied.
                copy = new Texture2D(pictureW, pictureH, TextureFormat.RGBA32, false);
                // Unity counts the rows from the bottom, like the sprite does; ReadPixels copies
                // them as they come, so the PNG's top row is the sprite's top row.
                copy.ReadPixels(new Rect(Mathf.Round(rect.x), Mathf.Round(rect.y), pictureW, pictureH), 0, 0);
                copy.Apply(false, false);

                return ImageConversion.EncodeToPNG(copy);
            }
            catch (System.Exception ex)
            {
                // Any failure ends as null, which both callers treat as unreadable.
                Core.Log.Error($"[Map] encoding the map picture failed: {ex.Message}");
                return null;
            }
            finally
            {
                // The previous active render texture is restored, so the game's rendering is not
                // left on the temporary one.
                RenderTexture.active = previous;
                if (temp != null) RenderTexture.ReleaseTemporary(temp);
                // Unity objects are not freed by the garbage collector. The bytes from EncodePNG
                // are a managed array and outlive this texture.
                if (copy != null) Object.Destroy(copy);
            }
        }
    }
}

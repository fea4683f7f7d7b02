using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Yesla.Phone
{
    /// <summary>
    /// The map behind the map: the game's own main map picture, read once and published
    /// to the app, which then serves the same picture to every view.
    /// </summary>
    internal static class MapPicture
    {
        internal const string ImageName = "yesla-map";
        /// <summary>
        /// This stops the encode being retried every frame after it has failed once. Only Reset
        /// clears it.
        /// </summary>
        private static bool _done;
        private static bool _failed;

        /// <summary>True once the picture is in the app.</summary>
        internal static bool Ready => _done;

        /// <summary>
        /// Publishes the map picture the moment the game has one. Safe to call every frame:
        /// it returns at once until the MapApp has a MainMapSprite.
        /// </summary>
        internal static void Ensure(Sideload.Api.AppHandle app)
        {
            if (_done || _failed || app == null) return;

            MapApp map = PlayerSingleton<MapApp>.Instance;
            if (map == null || map.MainMapSprite == null || map.MainMapSprite.texture == null) return;

            // The whole texture behind the sprite is encoded, not just the sprite's rectangle.
            byte[] png = EncodePng(map.MainMapSprite.texture);
            if (png == null || png.Length == 0)
            {
                _failed = true;
                Core.Log.Warning("[Map] the map picture could not be read - the Yesla app draws a plain backdrop.");
                return;
            }

            app.Image(ImageName, png);
            _done = true;
            Core.Log.Msg("[Map] map picture published (" + (png.Length / 1024) + " KB).");
        }

        /// <summary>New game: the next map may be a different level, so read its picture again.</summary>
        internal static void Reset()
        {
            _done = false;
            _failed = false;
        }

        /// <summary>
        /// A Texture2D cannot be ENCODED in place (EncodeToPNG needs readable memory), so
        /// it is blitted through a render target first. RenderTextureReadWrite.sRGB stops
        /// the blit from converting the picture's colours on its way through.
        /// </summary>
        private static byte[] EncodePng(Texture source)
        {
            RenderTexture temp = null;
            // The active target is put back in finally, so other rendering never sees temp left
            // active.
            RenderTexture previous = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                // A temporary target comes from a pool and must be handed back with
                // ReleaseTemporary, which finally always does.
                temp = RenderTexture.GetTemporary(source.width, source.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;

                copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                // ReadPixels reads from RenderTexture.active, so temp has to be made active first.
                copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                copy.Apply(false, false);
                return copy.EncodeToPNG();
            }
            catch (System.Exception e)
            {
                Core.Log.Error("[Map] encoding the map picture failed: " + e.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                if (temp != null) RenderTexture.ReleaseTemporary(temp);
                if (copy != null) Object.Destroy(copy);
            }
        }
    }
}

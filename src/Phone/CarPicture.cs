using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2CppEVehicleColor = Il2CppScheduleOne.Vehicles.Modification.EVehicleColor;
using Il2CppVehicleColor = Il2CppScheduleOne.Vehicles.Modification.VehicleColors.VehicleColorData;
using Il2CppVehicleColors = Il2CppScheduleOne.Vehicles.Modification.VehicleColors;

namespace Yesla.Phone
{
    /// <summary>
    /// The car the phone app shows.
    ///
    /// <para>
    /// Two renders of the same car are shipped, one painted white and one painted black.
    /// A pixel that is the same in both is not paint and is kept as it is. Every other
    /// pixel is mixed between the two renders by the paint, per channel, in linear light.
    /// </para>
    ///
    /// <para>
    /// The paint is the MaterialColor the game's colour library gives for the colour.
    /// The picture is made once per colour and then published to the app.
    /// </para>
    /// </summary>
    internal static class CarPicture
    {
        private const string WhiteResource = "Yesla.Assets.car_w.png";
        private const string BlackResource = "Yesla.Assets.car_b.png";
        /// <summary>
        /// Both arrays come from renders of the same size, so one index is the same pixel in each.
        /// Only Load sets them, and it sets them together.
        /// </summary>
        private static Color32[]? _white, _black;
        private static int _w, _h;
        /// <summary>
        /// Once set, Ensure returns null for every colour until the game restarts. Reset does not
        /// clear it.
        /// </summary>
        private static bool _failed;
        private static float[]? _toLinear;
        private static byte[]? _toSrgb;

        /// <summary>The publish name of one colour's picture.</summary>
        internal static string NameFor(Il2CppEVehicleColor paint)
        {
            return "yesla-car-" + paint.ToString();
        }

        /// <summary>
        /// Publishes one car picture per colour once. Returns its publish name, or null
        /// when no picture can be made. A missing asset or a size mismatch is logged.
        /// </summary>
        internal static string? Ensure(Sideload.Api.AppHandle app, Il2CppEVehicleColor paint)
        {
            // A failed load is never retried.
            if (app == null || _failed) return null;

            string name = NameFor(paint);
            // A colour already published costs no decoding or composing.
            if (Published.Contains(name)) return name;

            // The renders are decoded only once, on the first colour that is not yet published.
            if (_white == null && !Load()) return null;

            // NoPaint, a missing library or a colour not in the library all paint with white,
            // which gives back the white render's paint pixels.
            Color paintColor = Color.white;
            if (paint != Il2CppEVehicleColor.NoPaint && Il2CppScheduleOne.DevUtilities.Singleton<Il2CppVehicleColors>.InstanceExists)
            {
                Il2CppSystem.Collections.Generic.List<Il2CppVehicleColor>? lib = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppVehicleColors>.Instance.colorLibrary;
                // The first library entry with a matching colour wins.
                for (int i = 0; i < lib.Count; i++)
                {
                    if (lib[i] != null && lib[i].color == paint)
                    {
                        paintColor = lib[i].MaterialColor;
                        break;
                    }
                }
            }

            // Mix works in linear light, so the paint is taken there first.
            byte[]? png = Compose(paintColor.linear);
            if (png == null) return null;

            app.Image(name, png);
            Published.Add(name);
            Core.Log.Msg("[CarPicture] " + paint.ToString() + " published (" + (png.Length / 1024) + " KB).");
            return name;
        }

        // --- the two renders ---------------------------------------

        /// <summary>Decodes both renders; false unless they are usable as a pair.</summary>
        private static bool Load()
        {
            try
            {
                Texture2D? w = Decode(WhiteResource), b = Decode(BlackResource);
                if (w == null || b == null)
                {
                    if (w != null) Object.Destroy(w);
                    if (b != null) Object.Destroy(b);
                    _failed = true;
                    return false;
                }

                if (w.width != b.width || w.height != b.height)
                {
                    Core.Log.Error("[CarPicture] the two renders differ in size (" + w.width + "x" + w.height
                        + " / " + b.width + "x" + b.height + ") - the app shows no car.");
                    Object.Destroy(w);
                    Object.Destroy(b);
                    _failed = true;
                    return false;
                }

                _w = w.width;
                _h = w.height;
                _white = w.GetPixels32();
                _black = b.GetPixels32();
                // Only the pixel arrays are kept. The decoded textures are not needed after this.
                Object.Destroy(w);
                Object.Destroy(b);

                // This table turns an sRGB byte into linear 0..1 on the standard sRGB curve.
                _toLinear = new float[256];
                for (int i = 0; i < 256; i++)
                {
                    float s = i / 255f;
                    _toLinear[i] = s <= 0.04045f ? s / 12.92f : Mathf.Pow((s + 0.055f) / 1.055f, 2.4f);
                }
                // With 4096 entries, dark linear values still land on distinct steps. For example,
                // linear 0.002 is index 8 and comes back as byte 6.
                _toSrgb = new byte[4096];
                for (int i = 0; i < 4096; i++)
                {
                    float lin = i / 4095f;
                    float srgb = lin <= 0.0031308f ? lin * 12.92f : 1.055f * Mathf.Pow(lin, 1f / 2.4f) - 0.055f;
                    _toSrgb[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(srgb * 255f), 0, 255);
                }
                return true;
            }
            catch (System.Exception e)
            {
                Core.Log.Error("[CarPicture] reading the renders failed - the app shows no car: " + e.Message);
                _failed = true;
                return false;
            }
        }

        private static Texture2D? Decode(string resource)
        {
            using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (stream == null)
            {
                Core.Log.Error("[CarPicture] " + resource + " is not in the mod - the app shows no car.");
                return null;
            }
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            byte[] bytes = memory.ToArray();

            // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
            // PNG's size.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Passing false leaves the texture readable, which GetPixels32 in Load depends on.
            if (!ImageConversion.LoadImage(tex, (Il2CppStructArray<byte>)bytes, false))
            {
                Core.Log.Error("[CarPicture] " + resource + " did not decode - the app shows no car.");
                Object.Destroy(tex);
                return null;
            }
            return tex;
        }

        // --- the composition ---------------------------------------

        /// <summary>The two renders mixed by the paint, as a PNG.</summary>
        private static byte[]? Compose(Color linear)
        {
            Texture2D? tex = null;
            try
            {
                Color32[] pix = new Color32[_white!.Length];
                for (int i = 0; i < pix.Length; i++)
                {
                    Color32 w = _white[i], b = _black![i];

                    // A pixel that is the same in both renders is not paint: keep it untouched.
                    if (w.r == b.r && w.g == b.g && w.b == b.b) { pix[i] = w; continue; }

                    // The alpha comes from the white render. Alpha is also left out of the "same
                    // in both" test.
                    pix[i] = new Color32(Mix(b.r, w.r, linear.r), Mix(b.g, w.g, linear.g), Mix(b.b, w.b, linear.b), w.a);
                }

                // The finally block destroys this texture whether encoding returns or throws.
                tex = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
                tex.SetPixels32((Il2CppStructArray<Color32>)pix);
                tex.Apply(false, false);
                return tex.EncodeToPNG();
            }
            catch (System.Exception e)
            {
                Core.Log.Error("[CarPicture] painting the picture failed: " + e.Message);
                return null;
            }
            finally
            {
                if (tex != null) Object.Destroy(tex);
            }
        }

        /// <summary>
        /// The per-channel mix in linear light: both stored sRGB bytes are taken into linear
        /// light, mixed by the paint, and turned back into sRGB through a 4096-entry table.
        /// Mixing the stored sRGB values directly would darken every paint.
        /// </summary>
        private static byte Mix(byte black, byte white, float paint)
        {
            float l = _toLinear![black];
            // Example: black 0, white 255 and paint 0.5 give index 2048, which is byte 188. Mixing
            // the sRGB bytes directly would give 128. The index is clamped because the paint is
            // not bounded to 0..1 here.
            int index = (int)((l + paint * (_toLinear[white] - l)) * 4095f + 0.5f);
            return _toSrgb![index < 0 ? 0 : index > 4095 ? 4095 : index];
        }

        /// <summary>Forgets every published picture, so each is made again when next asked for.</summary>
        internal static void Reset()
        {
            // The decoded renders and the failed flag stay as they are.
            Published.Clear();
        }

        private static readonly HashSet<string> Published = new HashSet<string>();
    }
}

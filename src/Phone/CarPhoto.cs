using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using UnityEngine;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace Yesla.Phone
{
    // the car in the app's picture, in the colour she is: 24 baked views,
    // one per 15 degrees around her, picked by where the camera stands.
    //
    // Each view is baked twice, on a white and on a black body; a pixel of
    // the painted car is black + paint * (white - black) per channel in
    // linear light, with the alpha taken from the white picture.
    static class CarPhoto
    {
        internal const int Width = 552;
        internal const int Height = 380;
        internal const int Views = 24;
        internal const float ViewStep = 15f;

        static readonly ConcurrentQueue<Done> Finished = new ConcurrentQueue<Done>();
        static byte[][] _white, _black;
        static readonly object SourceLock = new object();
        static int _set;             // picture generation: Reset() and every new set move it
        static bool _failed;

        static string _shownKey = "";
        internal static string Current => _current;
        static readonly Stopwatch SetWatch = new Stopwatch();
        static string _firstStages = string.Empty;
        static string _current;                 // the key on screen
        static string[] _views;                 // keys of the finished set
        static string[] _pending;               // keys of a set not finished yet
        static int _pendingLeft, _pendingFirst;
        static double _firstMs;
        internal static string[] ViewNames => _views;
        internal static int Revision { get; private set; }    // bumped per finished set

        // sRGB to linear for the 8-bit values, and back through a table of
        // GammaSteps + 1 entries
        internal const int GammaSteps = 4096;
        internal static readonly float[] ToLinear = MakeToLinear();
        internal static readonly byte[] ToSrgb = MakeToSrgb();

        static float[] MakeToLinear()
        {
            var t = new float[256];
            for (int i = 0; i < 256; i++)
            {
                double v = i / 255d;
                t[i] = (float)(v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4));
            }
            return t;
        }

        static byte[] MakeToSrgb()
        {
            var t = new byte[GammaSteps + 1];
            for (int i = 0; i <= GammaSteps; i++)
            {
                double v = i / (double)GammaSteps;
                // Standard sRGB encoding; 4097 entries give finer steps than the 256 byte values,
                // so dark tones keep their precision.
                double s = v <= 0.0031308 ? v * 12.92 : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
                t[i] = (byte)Math.Clamp((int)Math.Round(s * 255), 0, 255);
            }
            return t;
        }

        const int DefaultView = 21;

        // a camera this close to her (inside the cabin) gets the default view
        const float InsideRadius = 2.5f;

        const string ResourcePrefix = "Yesla.Assets.views.";

        internal static bool Update(Sideload.Api.AppHandle app, LandVehicle car, bool force)
        {
            if (app == null || _failed) return false;
            if (car == null || !car.gameObject.activeInHierarchy) return false;
            var paint = PaintOf(car);

            // a set for the same car and paint is not redone; a forced
            // update redoes it only when no set is held or on its way
            var key = car.Pointer.ToInt64() + "|" + paint.r.ToString("F3") + "," + paint.g.ToString("F3") + "," + paint.b.ToString("F3");
            // The key holds the car's native pointer and its paint rounded to three decimals, so a
            // small paint change below that precision starts no new set.
            if (key == _shownKey && (!force || _views != null || _pending != null)) return false;
            _shownKey = key;
            // Pending pictures of the previous car or paint are released before the new generation
            // starts.
            if (_pending != null) Drop(app, _pending, "the car or its paint changed");
            // The incremented generation makes workers of any older set stop and their results be
            // discarded in Step.
            int set = Interlocked.Increment(ref _set);
            _pending = new string[Views];
            _pendingLeft = Views;
            int first = ViewOf(car);
            _pendingFirst = first;

            // the view under the camera first, then its neighbours outwards
            var order = new int[Views];
            order[0] = first;
            // Order alternates outwards: for first = 21 it runs 21, 22, 20, 23, 19, 0, 18 and so
            // on, so all 24 views appear once.
            for (int k = 1, step = 1; k < Views; step++)
            {
                order[k++] = (first + step) % Views;
                if (k < Views) order[k++] = (first - step + Views) % Views;
            }
            var goal = paint.linear;
            float rr = goal.r, gg = goal.g, bb = goal.b;
            SetWatch.Restart(); _firstMs = -1;
            Core.Log.Msg("[CarPhoto] mixing " + car.VehicleName + " in " + car.OwnedColor
                + " (linear " + rr.ToString("F3") + ", " + gg.ToString("F3") + ", " + bb.ToString("F3")
                + "), view " + first + " first.");
            // Paint is copied into locals, so the worker never reads Unity objects off the game's
            // thread.
            Task.Run(() => Work(set, rr, gg, bb, order));
            return true;
        }

        // takes the finished views on the game's thread; true when the
        // first view of a new set went on screen
        internal static bool Step(Sideload.Api.AppHandle app)
        {
            if (app == null) return false;
            bool start = false;
            while (Finished.TryDequeue(out var done))
            {
                // Results from an older generation, or after the pending set was dropped, are
                // skipped.
                if (done.Set != _set || _pending == null) continue;   // an older set: discarded
                if (done.Error != null)
                {
                    Core.Log.Error("[CarPhoto] " + done.Error + " - the app keeps the drawn car picture.");
                    // One failed view stops all later updates until the app is restarted; Reset
                    // does not clear this flag.
                    _failed = true;
                    Drop(app, _pending, null);
                    _pending = null;
                    return start;
                }
                var key = "yesla-car-photo-" + done.Set + "-" + done.View;
                app.Image(key, done.Png);
                _pending[done.View] = key;
                if (done.View == _pendingFirst)
                {
                    _firstMs = SetWatch.Elapsed.TotalMilliseconds;
                    _firstStages = "decode " + done.DecodeMs.ToString("0") + ", mix " + done.MixMs.ToString("0")
                        + ", encode " + done.EncodeMs.ToString("0") + ", worker done at " + done.ReadyAt.ToString("0")
                        + ", " + (done.Png.Length / 1024) + " KB";
                    SetCurrent(app, key);
                    start = true;                                     // the new picture on the screen
                }
                // The set is swapped in only when all 24 views have arrived; until then the older
                // set stays held.
                if (--_pendingLeft <= 0)
                {
                    // the set is in: the old one's pictures go
                    var old = _views;
                    _views = _pending;
                    _pending = null;
                    if (old != null) Drop(app, old, null);
                    Revision++;
                    Core.Log.Msg("[CarPhoto] " + Views + " views ready: first after " + _firstMs.ToString("0")
                        + " ms, all after " + SetWatch.Elapsed.TotalMilliseconds.ToString("0") + " ms (first: " + _firstStages + ").");
                }
            }
            return start;
        }

        static int _lastView = -1;

        // the view is held until the camera is 9.75 degrees off its centre,
        // so the picture does not flicker at a boundary
        internal static int ViewOf(LandVehicle car)
        {
            Camera cam = PlayerSingleton<PlayerCamera>.InstanceExists ? PlayerSingleton<PlayerCamera>.Instance.Camera : null;
            if (cam == null) cam = Camera.main;
            if (car == null || cam == null) return DefaultView;
            var rel = cam.transform.position - car.transform.position;
            rel.y = 0f;
            // Inside the cabin the bearing is meaningless, so the default view is shown and
            // remembered.
            if (rel.sqrMagnitude < InsideRadius * InsideRadius) return _lastView = DefaultView;
            var local = car.transform.InverseTransformDirection(rel);     // +Z forward, +X right of her
            float bearing = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            // Hysteresis: the held view stays while the bearing is under 9.75 degrees from its
            // centre, past the 7.5 degree midpoint.
            if (_lastView >= 0 && Mathf.Abs(Mathf.DeltaAngle(bearing, _lastView * ViewStep)) < ViewStep * 0.65f)
                return _lastView;
            // Double modulo maps negative bearings, e.g. -30 degrees gives -2, then 22.
            return _lastView = (Mathf.RoundToInt(bearing / ViewStep) % Views + Views) % Views;
        }

        internal static void Reset()
        {
            // Workers still running see the new generation and stop at their next view.
            Interlocked.Increment(ref _set);     // drops decodes still on their way
            while (Finished.TryDequeue(out _)) { }
            _shownKey = "";
            _current = null;
            _views = null;
            _pending = null;
            _lastView = -1;
        }

        // the previous picture on screen is released unless a held or
        // pending set still owns it
        static void SetCurrent(Sideload.Api.AppHandle app, string name)
        {
            var previous = _current;
            _current = name;
            if (previous == null || previous == name) return;
            // A picture still owned by a held or pending set is kept, so it can be shown again.
            if (_views != null && Array.IndexOf(_views, previous) >= 0) return;
            if (_pending != null && Array.IndexOf(_pending, previous) >= 0) return;
            app.Image(previous, null);
        }

        // the colour the player put on the car, in the renderer's own terms
        static Color PaintOf(LandVehicle car)
        {
            var c = car.Color;
            if (c != null && c.BodyMeshes != null && c.BodyMeshes.Length > 0
                && c.BodyMeshes[0] != null && c.BodyMeshes[0].Renderer != null)
            {
                // The live material colour is used first, since it is what the renderer draws; the
                // colour library is the fallback.
                var mats = c.BodyMeshes[0].Renderer.sharedMaterials;
                int i = c.BodyMeshes[0].MaterialIndex;
                if (mats != null && i >= 0 && i < mats.Length && mats[i] != null)
                    return mats[i].color;
            }
            if (Singleton<VehicleColors>.InstanceExists)
            {
                var lib = Singleton<VehicleColors>.Instance.colorLibrary;
                for (int i = 0; i < lib.Count; i++)
                    if (lib[i] != null && lib[i].color == car.OwnedColor)
                        return lib[i].MaterialColor;
            }
            return Color.white;
        }

        // releases a set's pictures, all but the one on screen
        static void Drop(Sideload.Api.AppHandle app, string[] names, string why)
        {
            if (why != null) Core.Log.Msg("[CarPhoto] set of views dropped: " + why + ".");
            foreach (var n in names)
                if (n != null && n != _current) app.Image(n, null);
        }

        // off the game's thread: the first view alone, then the rest in parallel
        static void Work(int set, float r, float g, float b, int[] order)
        {
            try { LoadSources(); }
            catch (Exception e)
            {
                Finished.Enqueue(new Done { Set = set, View = -1, Error = "reading the baked car photos failed: " + e.Message });
                return;
            }
            // The first view is made alone, so it reaches the screen before the others compete for
            // cores.
            One(set, order[0], r, g, b, true);
            // Half the cores at most, and at least one, leaving the rest to the game.
            var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) };
            Parallel.For(1, order.Length, options, i => One(set, order[i], r, g, b));
        }

        static void One(int set, int view, float r, float g, float b, bool first = false)
        {
            // A newer set makes this view's work useless, so nothing is queued for it.
            if (Volatile.Read(ref _set) != set) return;     // a newer set took over
            try
            {
                var watch = Stopwatch.StartNew();
                byte[] white = null, black = null;
                int ww = 0, wh = 0, bw = 0, bh = 0;
                // Only the first view decodes both pictures at once; the others already run in
                // parallel.
                if (first)
                    Parallel.Invoke(
                        () => white = Png.Decode(_white[view], out ww, out wh),
                        () => black = Png.Decode(_black[view], out bw, out bh));
                else
                {
                    white = Png.Decode(_white[view], out ww, out wh);
                    black = Png.Decode(_black[view], out bw, out bh);
                }
                // Mix assumes both buffers have the same size as Width by Height in RGBA, so a
                // mismatch is an error rather than a wrong picture.
                if (ww != Width || wh != Height || bw != Width || bh != Height)
                    throw new InvalidDataException("view " + view + " is " + ww + "x" + wh + " / " + bw + "x" + bh + ", not " + Width + "x" + Height);
                double decoded = watch.Elapsed.TotalMilliseconds;
                var pixels = Mix(white, black, r, g, b);
                double mixed = watch.Elapsed.TotalMilliseconds;
                var png = Png.Encode(pixels, Width, Height, false, CompressionLevel.Fastest, first);
                double encoded = watch.Elapsed.TotalMilliseconds;
                Finished.Enqueue(new Done
                {
                    Set = set, View = view, Png = png,
                    DecodeMs = decoded, MixMs = mixed - decoded, EncodeMs = encoded - mixed,
                    ReadyAt = SetWatch.Elapsed.TotalMilliseconds,
                });
            }
            catch (Exception e)
            {
                Finished.Enqueue(new Done { Set = set, View = view, Error = "mixing view " + view + " failed: " + e.Message });
            }
        }

        // the baked pictures, read once from the mod's resources
        static void LoadSources()
        {
            lock (SourceLock)
            {
                // The pictures are read once; black is set before white, and the check reads
                // white, so a non-null white means both are loaded.
                if (_white != null) return;
                var white = new byte[Views][];
                var black = new byte[Views][];
                var asm = Assembly.GetExecutingAssembly();
                for (int i = 0; i < Views; i++)
                {
                    white[i] = Resource(asm, "w" + i.ToString("00") + ".png");
                    black[i] = Resource(asm, "b" + i.ToString("00") + ".png");
                }
                _black = black;
                _white = white;
            }
        }

        static byte[] Resource(Assembly asm, string file)
        {
            using (var stream = asm.GetManifestResourceStream(ResourcePrefix + file))
            {
                if (stream == null) throw new FileNotFoundException(ResourcePrefix + file + " is not in the mod");
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        // RGBA pixels; where the white picture is transparent the result is too
        static byte[] Mix(byte[] white, byte[] black, float r, float g, float b)
        {
            var result = new byte[white.Length];
            for (int i = 0; i < white.Length; i += 4)
            {
                byte alpha = white[i + 3];
                // Fully transparent pixels stay all zero in the result.
                if (alpha == 0) continue;
                result[i] = Channel(black[i], white[i], r);
                result[i + 1] = Channel(black[i + 1], white[i + 1], g);
                result[i + 2] = Channel(black[i + 2], white[i + 2], b);
                result[i + 3] = alpha;
            }
            return result;
        }

        static byte Channel(byte black, byte white, float paint)
        {
            // Where both bakes agree, the pixel does not take the paint, and the lookup is
            // skipped.
            if (black == white) return black;
            float lo = ToLinear[black];
            // Linear mix rounded onto the 4096-step table, e.g. halfway between linear 0 and 1
            // gives step 2048.
            int step = (int)((lo + paint * (ToLinear[white] - lo)) * GammaSteps + 0.5f);
            // The clamp keeps paint outside 0 to 1 from indexing past the table.
            return ToSrgb[Math.Clamp(step, 0, GammaSteps)];
        }

        // one finished view, or the error that ended the set
        sealed class Done
        {
            internal int Set;
            internal int View;
            internal byte[] Png;
            internal string Error;
            internal double DecodeMs;
            internal double MixMs;
            internal double EncodeMs;
            internal double ReadyAt;
        }
    }
}

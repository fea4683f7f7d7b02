/*
 * Builds JSON text by hand and converts between world points and 0..1 map positions. Json appends
 * to one StringBuilder, and a single _first flag decides whether the next item needs a comma.
 * Open, OpenArray and Key set the flag so the next item goes in without one, while closing and
 * writing a value clear it. Callers must pair every Open with Close and every OpenArray with
 * CloseArray themselves, since nothing checks the nesting. MapGeo reads the game's map utility on
 * each call through TryFrame, which supplies the map size and a world-to-map scale that
 * TryNormalise and TryWorld share.
 */
using System.Globalization;
using System.Text;
using System.Collections.Generic;

namespace Yesla.Phone
{
    /// <summary>A small forward-only JSON writer; commas are placed by the writer, numbers use the invariant culture.</summary>
    internal sealed class Json
    {
        private readonly StringBuilder _sb = new StringBuilder(1024);
        /// <summary>
        /// True right after an opener or a key, so the next Sep writes no comma. One flag serves
        /// every nesting level because closing an object or array sets it false again.
        /// </summary>
        private bool _first = true;

        internal Json Open()
        {
            Sep();
            _sb.Append('{');
            _first = true;
            return this;
        }

        internal Json Close()
        {
            _sb.Append('}');
            _first = false;
            return this;
        }

        internal Json OpenArray()
        {
            Sep();
            _sb.Append('[');
            _first = true;
            return this;
        }

        internal Json CloseArray()
        {
            _sb.Append(']');
            _first = false;
            return this;
        }

        internal Json Key(string key)
        {
            Sep();
            Str(key);
            _sb.Append(':');
            _first = true;
            return this;
        }

        /// <summary>
        /// Key leaves _first true and the value is appended without Sep, so Prop clears the flag
        /// itself. For example, Open().Prop("a", 1).Prop("b", 2).Close() gives {"a":1,"b":2}.
        /// </summary>
        internal Json Prop(string key, string value)
        {
            Key(key);
            _first = false;
            if (value == null) _sb.Append("null");
            else Str(value);
            return this;
        }

        internal Json Prop(string key, double value)
        {
            Key(key);
            _first = false;
            _sb.Append(Num(value));
            return this;
        }

        internal Json Prop(string key, bool value)
        {
            Key(key);
            _first = false;
            _sb.Append(value ? "true" : "false");
            return this;
        }

        internal Json Null(string key)
        {
            Key(key);
            _first = false;
            _sb.Append("null");
            return this;
        }

        /// <summary>
        /// Writes bare elements, each through Sep, so this belongs between OpenArray and
        /// CloseArray.
        /// </summary>
        internal Json Numbers(List<double> values)
        {
            foreach (double value in values)
            {
                Sep();
                _sb.Append(Num(value));
            }
            return this;
        }

        internal Json Strings(string[] values)
        {
            foreach (string value in values)
            {
                Sep();
                if (value == null) _sb.Append("null");
                else Str(value);
            }
            return this;
        }

        public override string ToString()
        {
            return _sb.ToString();
        }

        private void Sep()
        {
            if (!_first) _sb.Append(',');
            _first = false;
        }

        /// <summary>NaN and infinities are not JSON: they are written as 0.</summary>
        private static string Num(double v)
        {
            // At most five decimals, trailing zeros dropped: 1.234567 prints as 1.23457 and 2.0 as
            // 2. The invariant culture keeps a dot as the separator on any locale.
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            return v.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        private void Str(string s)
        {
            _sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': _sb.Append("\\\""); continue;
                    case '\\': _sb.Append("\\\\"); continue;
                    case '\n': _sb.Append("\\n"); continue;
                    case '\r': _sb.Append("\\r"); continue;
                    case '\t': _sb.Append("\\t"); continue;
                }
                if (c < ' ') _sb.Append("\\u").Append(((int)c).ToString("x4"));
                else _sb.Append(c);
            }
            _sb.Append('"');
        }
    }

    /// <summary>World <-> normalised (0..1) map conversions the app draws with.</summary>
    internal static class MapGeo
    {
        /// <summary>A world point as a 0..1 map position (y grows downwards), false off the map.</summary>
        internal static bool TryNormalise(UnityEngine.Vector3 world, out double x, out double y)
        {
            x = y = 0;
            if (!TryFrame(out var util, out float size, out float factor)) return false;

            UnityEngine.Vector2 flat = util.GetMapPosition(world);
            // The flat map position is centred with y pointing up. Dividing by size and shifting
            // by 0.5 brings it into 0..1, and y is flipped so it grows downwards. The check lets
            // points sit up to 5 percent past an edge.
            x = 0.5 + flat.x / size;
            y = 0.5 - flat.y / size;
            return x >= -0.05 && x <= 1.05 && y >= -0.05 && y <= 1.05;
        }

        /// <summary>
        /// A 0..1 map position back to a world point, or false when the map frame is missing.
        /// The game exposes no inverse, so this works back from the map's origin point and scale.
        /// </summary>
        internal static bool TryWorld(double x, double y, out UnityEngine.Vector3 world)
        {
            world = UnityEngine.Vector3.zero;
            if (!TryFrame(out var util, out float size, out float factor)) return false;

            UnityEngine.Vector3 origin = util.OriginPoint.position;
            // Undoes TryNormalise: the 0..1 offset from the centre times size gives map units, and
            // dividing by factor turns those into world units from the origin. Map y runs down
            // while world z runs up, hence 0.5 - y.
            float fx = (float)((x - 0.5) * size);
            float fz = (float)((0.5 - y) * size);
            world = new UnityEngine.Vector3(origin.x + fx / factor, origin.y, origin.z + fz / factor);

            // The point takes its height from the ground under it (triggers ignored),
            // falling back to the map origin's height.
            if (UnityEngine.Physics.Raycast(new UnityEngine.Vector3(world.x, 400f, world.z), UnityEngine.Vector3.down,
                    out UnityEngine.RaycastHit hit, 800f, -1, UnityEngine.QueryTriggerInteraction.Ignore))
                world.y = hit.point.y;
            else
                Core.Log.Warning("[Map] no ground under " + world.ToString("F0") + " - using the map origin's height.");
            // Returns true even when no ground was hit; the world point then keeps the origin's
            // height.
            return true;
        }

        /// <summary>True only when the map utility, a positive size and both its points exist.</summary>
        private static bool TryFrame(out Il2CppScheduleOne.Map.MapPositionUtility util, out float size, out float factor)
        {
            util = null;
            size = factor = 0;
            if (!Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Map.MapPositionUtility>.InstanceExists) return false;

            util = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Map.MapPositionUtility>.Instance;
            size = util.MapDimensions;
            if (size <= 0 || util.OriginPoint == null || util.EdgePoint == null) return false;

            float distance = UnityEngine.Vector3.Distance(util.OriginPoint.position, util.EdgePoint.position);
            if (distance <= 0) return false;
            // Map units per world unit, taking the origin-to-edge distance as half the map. With
            // size 2000 and distance 500 the factor is 2, so a map offset of 200 is 100 world
            // units.
            factor = size * 0.5f / distance;
            return true;
        }
    }
}

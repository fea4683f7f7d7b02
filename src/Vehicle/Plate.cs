using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using Il2CppScheduleOne.Vehicles;
using Yesla.Phone;
using Yesla.Visual;

namespace Yesla.Vehicle
{
    // The car's licence plate: its short code, readable on the body.
    //    The lettering is a text child of its own, fitted to the plate mesh's footprint and
    // standing just off the face its normals point out of.
    internal static class Plate
    {
        /// <summary>
        /// The child's name is how TextOf finds the lettering again, so Fit and TextOf must agree
        /// on it.
        /// </summary>
        internal const string ObjectName = "YeslaPlate";
        /// <summary>
        /// Counts letters and digits only; spaces kept between words do not count towards the
        /// eight.
        /// </summary>
        internal const int MaxChars = 8;

        private static readonly Color Ink = new Color(0.07f, 0.08f, 0.10f);
        private static readonly Color Panel = new Color(0.93f, 0.93f, 0.91f);

        private const float TickSeconds = 1f;
        private static float _nextTick;
        private static int _seenRevision = -1;
        /// <summary>
        /// Width and height of the text box; Fit sets it from the last plate measured, and Style
        /// copies it onto every lettering it styles.
        /// </summary>
        private static Vector2 _rect = new Vector2(0.40f, 0.08f);

        // The lettering's own object for each car instance, keyed by its native pointer.
        private static readonly Dictionary<IntPtr, TextMeshPro> Texts = new Dictionary<IntPtr, TextMeshPro>();

        // Plate text shown on every Yesla instead of its own; null when not overridden.
        internal static string Override;

        // The mod's font, looked up once.
        private static Il2CppTMPro.TMP_FontAsset _font;

        /// <summary>
        /// Upper-cases, keeps only A-Z, 0-9 and single inner spaces, and stops after MaxChars
        /// letters. For example " ab-12  cd " gives "AB12 CD"; null gives an empty string.
        /// </summary>
        internal static string Clean(string raw)
        {
            if (raw == null)
                return string.Empty;
            StringBuilder s = new StringBuilder();
            int count = 0;
            bool pendingSpace = false;
            string upper = raw.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (c == ' ')
                {
                    // A space only counts once something has been written, so leading spaces are
                    // dropped and a run of spaces becomes one.
                    pendingSpace = s.Length > 0;
                    continue;
                }
                if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')))
                    continue;
                // Checked before the pending space is written, so a cut-off plate never ends in a
                // space.
                if (count == MaxChars)
                    break;

                if (pendingSpace)
                {
                    s.Append(' ');
                    pendingSpace = false;
                }
                s.Append(c);
                count++;
            }
            return s.ToString();
        }

        // A stable default for cars that never named themselves: a hash of the guid.
        internal static string Default(string guid)
        {
            // FNV-1a over the guid's UTF-16 code units; the same guid always gives the same plate,
            // and null hashes like an empty guid.
            uint h = 2166136261u;
            string s = guid ?? string.Empty;
            for (int i = 0; i < s.Length; i++)
            {
                h ^= s[i];
                h *= 16777619u;
            }
            // Only the last three decimal digits are kept, so different guids can share a plate;
            // for example h = 123456789 gives "YESLA 789".
            return "YESLA " + (h % 1000).ToString("000");
        }

        /// <summary>
        /// Adds the lettering child under parent, sized to the plate mesh's bounds; does nothing
        /// but warn if the part has no mesh.
        /// </summary>
        internal static void Fit(Transform parent, MeshRenderer plate, int layer)
        {
            MeshFilter filter = plate.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null)
            {
                Core.Log.Warning("[Plate] the plate part has no mesh - the Yesla drives without lettering.");
                return;
            }

            Bounds b = mesh.bounds;

            // The face is the side the mesh's normals point out of, in the
            // part's own space.
            Vector3 normal = Vector3.zero;
            Il2CppStructArray<Vector3> normals = mesh.normals;
            if (normals != null)
            {
                for (int i = 0; i < normals.Length; i++)
                    normal += normals[i];
            }
            // Normals that cancel out or are missing fall back to facing away from the car along
            // z, by which side of the origin the plate sits.
            if (normal.sqrMagnitude < 1e-6f)
                normal = b.center.z < 0f ? Vector3.back : Vector3.forward;
            normal.Normalize();
            // Makes the normal point outward, the same way along z as the plate's centre, even if
            // the mesh's normals point inward.
            if (Vector3.Dot(normal, new Vector3(0f, 0f, b.center.z)) < 0f)
                normal = -normal;

            Material mat = plate.sharedMaterial;
            if (mat != null)
                mat.SetColor("_BaseColor", Panel);

            GameObject go = new GameObject(ObjectName);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            // Four millimetres off the face keeps the text from flickering into the plate surface.
            go.transform.localPosition = b.center + normal * 0.004f;

            // The text looks back along the normal, kept upright.
            go.transform.localRotation = Quaternion.LookRotation(-normal, Vector3.up);

            // Dropped by a tenth of the slab's height.
            go.transform.localPosition += go.transform.localRotation * Vector3.down * (b.size.y * 0.10f);

            TextMeshPro t = go.AddComponent<TextMeshPro>();
            // 86% of the plate's width and 72% of its height, with the height at least 5 cm; for
            // example a 0.52 x 0.11 m plate gives about 0.45 x 0.08.
            _rect = new Vector2(b.size.x * 0.86f, Mathf.Max(b.size.y, 0.05f) * 0.72f);
            Style(t);

            Core.Log.Msg("[Plate] lettering fitted: plate " + b.size.x.ToString("F2") + " x " +
                         b.size.y.ToString("F2") + " m at " + b.center.ToString("F2") + ", facing " +
                         normal.ToString("F2") + ".");
        }

        // Keeps every Yesla's lettering at its plate text, at most once a
        // second unless the fleet has changed, in the mod's font.
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            // A change in Fleet.Revision skips the one-second wait so new records show at once.
            if (now < _nextTick && Fleet.Revision == _seenRevision)
                return;
            _nextTick = now + TickSeconds;
            _seenRevision = Fleet.Revision;

            if (!VehicleManager.InstanceExists)
                return;

            Il2CppSystem.Collections.Generic.List<LandVehicle> vehicles = VehicleManager.Instance.AllVehicles;
            for (int i = 0; i < vehicles.Count; i++)
            {
                LandVehicle v = vehicles[i];
                if (v == null || !YeslaApp.IsYesla(v))
                    continue;

                TextMeshPro t = TextOf(v);
                if (t == null)
                    continue;

                Fleet.Rec rec = Fleet.For(v);
                string want = Override ?? (rec != null ? rec.PlateText : string.Empty);
                // Writing only on a change keeps the mesh rebuild and the log line to real
                // updates.
                if (t.text == want)
                    continue;

                if (_font == null)
                    _font = VizOverlay.FindFont();
                if (_font != null && t.font != _font)
                    t.font = _font;

                t.text = want;
                t.ForceMeshUpdate();

                Core.Log.Msg("[Plate] " + v.VehicleName + " #" + Fleet.NetId(v) + " plate: '" +
                             want + "', letters " + t.fontSize.ToString("F2") + " in " +
                             t.rectTransform.sizeDelta.ToString("F2") + " m.");
            }
        }

        // The vehicle's own "YeslaPlate" lettering, resolved once and cached.
        private static TextMeshPro TextOf(LandVehicle v)
        {
            TextMeshPro cached;
            // A stored null means the search already failed, so the child search runs again but
            // the warning does not repeat.
            if (Texts.TryGetValue(v.Pointer, out cached) && cached != null)
                return cached;

            Transform found = null;
            Transform[] all = v.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == ObjectName)
                {
                    found = all[i];
                    break;
                }
            }

            if (found == null)
            {
                if (!Texts.ContainsKey(v.Pointer))
                    Core.Log.Warning("[Plate] " + v.VehicleName + " #" + Fleet.NetId(v) +
                                     " has no plate lettering.");
                // Recorded as null so the warning prints only once for each car.
                Texts[v.Pointer] = null;
                return null;
            }

            cached = found.GetComponent<TextMeshPro>();
            if (cached != null)
                Style(cached);
            Texts[v.Pointer] = cached;
            return cached;
        }

        // Centred, bold, dark and auto-fitted to the plate.
        private static void Style(TextMeshPro t)
        {
            t.alignment = Il2CppTMPro.TextAlignmentOptions.CenterGeoAligned;
            t.color = Ink;
            t.fontStyle = Il2CppTMPro.FontStyles.Bold;
            t.enableWordWrapping = false;
            t.fontSize = 0.50f;
            t.enableAutoSizing = true;
            t.fontSizeMin = 0.05f;
            t.fontSizeMax = 1.20f;
            t.characterSpacing = 6f;
            t.rectTransform.sizeDelta = _rect;
            // Cleared so the next Tick sees a difference and writes the plate text.
            t.text = string.Empty;
        }

        /// <summary>
        /// Makes the next Tick run now, though it still skips letterings whose text is unchanged.
        /// </summary>
        internal static void Refresh() { _nextTick = 0f; }

        /// <summary>
        /// Pointers are cleared with the scene, since the native objects they point to may be gone.
        /// </summary>
        internal static void Reset()
        {
            Texts.Clear();
            _seenRevision = -1;
            _nextTick = 0f;
        }
    }
}

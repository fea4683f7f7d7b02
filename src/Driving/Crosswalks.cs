/*
 * Finds the pedestrian crossings by their LODGroup name and turns each into a flat rectangle with
 * a centre, two unit axes and two half-lengths. The All property scans lazily, and Scan fills the
 * one shared Found list. Clip then tests a ground-level segment against one rectangle using Slab
 * once per axis. A set that was found is rebuilt only after its first crossing's object is
 * destroyed, and an empty set is retried every RescanEmptyAfter seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Yesla.Driving;

/// <summary>
/// The pedestrian crossings in the world, found by name and measured from
/// their renderers as flat rectangles: an axis across the road and one along it.
/// An empty result is looked for again after a while; a found set is kept until
/// its first crossing goes away.
/// </summary>
internal static class Crosswalks
{
    private const string Prefix = "PedestrianCrossing";
    private const float RescanEmptyAfter = 30f;
    /// <summary>
    /// The first crossing's transform. It compares equal to null once Unity destroys it, which
    /// marks the whole set as stale.
    /// </summary>
    private static Transform? _sentinel;
    /// <summary>
    /// Starts at zero, so the first read of All always scans.
    /// </summary>
    private static float _nextScan;

    /// <summary>
    /// Returns the live shared list, not a copy, so a later rescan clears and refills the list a
    /// caller is holding.
    /// </summary>
    internal static List<Walk> All
    {
        get
        {
            if ((Found.Count > 0 && _sentinel == null) || (Found.Count == 0 && Time.unscaledTime >= _nextScan))
            {
                Scan();
            }
            return Found;
        }
    }

    private static void Scan()
    {
        Found.Clear();
        _sentinel = null;
        // This is set before the scan, so a failed or empty scan is not repeated for another
        // RescanEmptyAfter seconds.
        _nextScan = Time.unscaledTime + RescanEmptyAfter;
        int noRenderer = 0;
        try
        {
            foreach (var group in UnityEngine.Object.FindObjectsOfType<LODGroup>())
            {
                if (group == null || !group.name.StartsWith(Prefix, StringComparison.Ordinal))
                {
                    continue;
                }
                var renderer = group.GetComponentInChildren<Renderer>();
                if (renderer == null)
                {
                    noRenderer++;
                    continue;
                }
                var bounds = renderer.bounds;
                var transform = renderer.transform;
                // The mesh's sizes along the scaled local axes, flattened to the ground; the
                // shortest is its height or thickness.
                var size = renderer.GetComponent<MeshFilter>()?.sharedMesh?.bounds.size ?? Vector3.one;
                var right = Flat(transform.TransformVector(Vector3.right * size.x));
                var up = Flat(transform.TransformVector(Vector3.up * size.y));
                var forward = Flat(transform.TransformVector(Vector3.forward * size.z));

                // Drop the axis that is thinnest on the ground; the other two span the crossing.
                Vector3 across, along;
                if (right.sqrMagnitude <= up.sqrMagnitude && right.sqrMagnitude <= forward.sqrMagnitude)
                {
                    across = up;
                    along = forward;
                }
                else if (up.sqrMagnitude <= forward.sqrMagnitude)
                {
                    across = right;
                    along = forward;
                }
                else
                {
                    across = right;
                    along = up;
                }
                // This keeps Across as the longer side, so HalfAcross is never less than
                // HalfAlong.
                if (across.sqrMagnitude < along.sqrMagnitude)
                {
                    (across, along) = (along, across);
                }

                // For a rectangle with edge vectors across and along, the world box's x plus z
                // extent equals this sum. A zero value means a degenerate shape, which is skipped
                // and counted with the renderer-less ones.
                float spread = Mathf.Abs(across.x) + Mathf.Abs(along.x) + Mathf.Abs(across.z) + Mathf.Abs(along.z);
                if (along.sqrMagnitude < 0.0001f || spread < 0.0001f)
                {
                    noRenderer++;
                    continue;
                }
                // Normally 0.5, which turns full edge lengths into half-lengths. It also rescales
                // them to the renderer's world bounds. Example: across (8,0,0) and along (0,0,3)
                // give a spread of 11, bounds of 8+3 also give 11, so scale is 0.5, HalfAcross is
                // 4 and HalfAlong is 1.5.
                float scale = (bounds.size.x + bounds.size.z) / spread * 0.5f;
                Found.Add(new Walk
                {
                    Centre = bounds.center,
                    Across = across.normalized,
                    Along = along.normalized,
                    HalfAcross = across.magnitude * scale,
                    HalfAlong = along.magnitude * scale,
                });
                if (_sentinel == null)
                {
                    _sentinel = group.transform;
                }
            }
        }
        catch (Exception ex)
        {
            Core.Log.Error($"[Crosswalks] scanning the pedestrian crossings failed: {ex}");
            // Drops any partial set, so the next retry happens after RescanEmptyAfter.
            Found.Clear();
            return;
        }

        if (Found.Count == 0)
        {
            Core.Log.Warning($"[Crosswalks] no pedestrian crossings found ({noRenderer} without a renderer); looking again in {RescanEmptyAfter} s.");
            return;
        }
        var first = Found[0];
        Core.Log.Msg($"[Crosswalks] {Found.Count} pedestrian crossing(s), first at {first.Centre.ToString("F1")}, {(first.HalfAcross * 2f).ToString("F1")} x {(first.HalfAlong * 2f).ToString("F1")} m, across {first.Across.ToString("F2")}{(noRenderer > 0 ? $", {noRenderer} without a renderer" : "")}.");
    }

    /// <summary>
    /// Where the flat segment from <paramref name="a"/> to <paramref name="b"/> runs
    /// through the crossing, as fractions of its length. False when it misses.
    /// </summary>
    internal static bool Clip(Walk w, Vector3 a, Vector3 b, out float enter, out float leave)
    {
        // Height is ignored: both ends are projected onto the crossing's axes in the XZ plane
        // only.
        var fromCentreA = a - w.Centre;
        var fromCentreB = b - w.Centre;
        float acrossA = fromCentreA.x * w.Across.x + fromCentreA.z * w.Across.z;
        float acrossB = fromCentreB.x * w.Across.x + fromCentreB.z * w.Across.z;
        float alongA = fromCentreA.x * w.Along.x + fromCentreA.z * w.Along.z;
        float alongB = fromCentreB.x * w.Along.x + fromCentreB.z * w.Along.z;
        enter = 0f;
        leave = 1f;
        // The segment is clipped by the across band and then the along band, and the two intervals
        // are intersected. Example: across goes from -10 to +10 with HalfAcross 4, which gives
        // enter 0.3 and leave 0.7.
        return Slab(acrossA, acrossB - acrossA, w.HalfAcross, ref enter, ref leave)
            && Slab(alongA, alongB - alongA, w.HalfAlong, ref enter, ref leave);
    }

    private static bool Slab(float start, float delta, float half, ref float enter, ref float leave)
    {
        // If the segment is parallel to this band, it is either entirely inside or entirely
        // outside it, and enter and leave stay unchanged.
        if (Mathf.Abs(delta) < 1e-06f)
        {
            return Mathf.Abs(start) <= half;
        }
        // These are the fractions where the segment crosses the band edges at -half and +half.
        // They are swapped when the segment runs backwards along the axis.
        float near = (-half - start) / delta;
        float far = (half - start) / delta;
        if (near > far)
        {
            (near, far) = (far, near);
        }
        enter = Mathf.Max(enter, near);
        leave = Mathf.Min(leave, far);
        return enter <= leave;
    }

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v;
    }

    /// <summary>
    /// One list reused by every scan.
    /// </summary>
    private static readonly List<Walk> Found = new();

    /// <summary>
    /// Across and Along are unit vectors on the ground. The half-lengths are in metres from Centre,
    /// which is the renderer's world-bounds centre.
    /// </summary>
    internal struct Walk
    {
        internal Vector3 Centre;
        internal Vector3 Across;
        internal Vector3 Along;
        internal float HalfAcross;
        internal float HalfAlong;
    }
}

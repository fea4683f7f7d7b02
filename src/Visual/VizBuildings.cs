using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Yesla.Visual;

/// <summary>
/// The buildings around the car. Colliders are read in cells of fixed size, one cell a tick, and each collider is kept
/// once. Small ones (rails, boxes), huge ones (the ground), ones over the car, moving ones and the invisible layer are
/// left out. A box collider is drawn as the cube stretched to its size; a mesh collider is drawn with its own mesh. A
/// block is only drawn once the car has had a line of sight to it, checked a few blocks a tick.
/// </summary>
internal static class VizBuildings
{
    // Blocks smaller than this in height or footprint are rails, junction boxes and the like, not buildings.
    private const float MinHeight = 2.5f, MinFootprint = 2.5f;
    // A collider wider than this is the ground, a terrain tile or a giant structure, not a building.
    private const float MaxFootprint = 150f;
    // A collider whose bottom is this far above the car is over the road, not a building beside it.
    private const float Overhead = 2f;
    // Reader cell edge (metres).
    private const float CellSize = 25f;
    // A cell read slower than this is logged.
    private const double SlowCellMs = 6;
    // Height of the car's eye above its position, where the line-of-sight rays start.
    private const float EyeHeight = 1.4f;
    // Hidden blocks checked by a ray each tick.
    private const int LooksPerTick = 30;
    // A block this close and roughly level with the car counts as seen without a ray.
    private const float SeenUpClose = 4f;

    /// <summary>
    /// Read cells by cell index; a cell is present once read, even when its list is empty or its
    /// read failed, so it is never read twice.
    /// </summary>
    private static readonly Dictionary<(int, int), List<Block>> Cells = new();
    // Every collider already read, in any cell.
    private static readonly HashSet<nint> Taken = new();
    // The blocks in range the car has not seen yet, checked in turn each tick.
    private static readonly List<Block> Unseen = new();
    // The blocks being drawn now, so a move can hide every one and bring back only those still in range.
    private static readonly List<Block> Active = new();
    // The layer the game puts colliders on that it does not mean to be seen.
    private static readonly int Invisible = LayerMask.NameToLayer("Invisible");

    /// <summary>
    /// Index into Unseen where the next tick's line-of-sight checks go on; Show sets it back to 0.
    /// </summary>
    private static int _look;
    /// <summary>
    /// Cell the drawn set was last sorted around; int.MinValue never matches a real cell, so the
    /// first tick always sorts.
    /// </summary>
    private static (int, int) _shownAround = (int.MinValue, int.MinValue);
    /// <summary>
    /// Read cells in range at the last sort; -1 never matches, so the first tick always sorts.
    /// </summary>
    private static int _shownCells = -1;
    private static bool _reported;
    private static int _small, _overhead, _huge, _moving, _shape, _hidden, _colliders, _seen, _seenLogged;
    private static float _nextSeenLog;
    private static double _slowest;

    /// <summary>
    /// Reads the nearest cell in range not yet read, refreshes the set of blocks in range when the car has moved to
    /// another cell or a new cell came in, and checks a few hidden blocks for a line of sight.
    /// </summary>
    internal static void Tick(Vector3 centre, float radius, Transform parent, Material mat, Mesh cube)
    {
        var (cellX, cellZ) = CellOf(centre);
        // Cells to scan each way from the car's cell; a 60 m radius gives 3, a 7x7 square.
        int reach = Mathf.CeilToInt(radius / CellSize);

        // One cell a tick, the nearest unread one first, so the range fills in rings instead of one overlap over all of it.
        var unread = (0, 0);
        bool hasUnread = false;
        float nearest = float.MaxValue;
        int inRange = 0;   // cells in range already read, to know when a new one has come in
        for (int x = -reach; x <= reach; x++)
            for (int z = -reach; z <= reach; z++)
        {
            var cell = (cellX + x, cellZ + z);
            // 0.71 is about half a cell's diagonal (25 × √2 / 2 ≈ 17.7 m), so a cell counts when
            // any part of it may reach into the radius.
            if (Flat(CellCentre(cell, centre.y) - centre).magnitude > radius + CellSize * 0.71f) continue;   // corner of the square outside the ring
            if (Cells.ContainsKey(cell)) { inRange++; continue; }
            // Squared cell distance from the car's cell, so (1,1) gives 2 and (2,0) gives 4.
            float d = x * x + z * z;   // only the order matters
            if (d < nearest) { nearest = d; unread = cell; hasUnread = true; }
        }
        // The cell just read counts as in range, so inRange is the same whether it was read now or
        // earlier.
        if (hasUnread) { Read(unread, centre.y, cube); inRange++; }

        // The set to draw only changes when a cell is read or the car moves to another cell.
        if (hasUnread || _shownAround != (cellX, cellZ) || _shownCells != inRange)
            Show((cellX, cellZ), reach, centre, radius, parent, mat, inRange);

        // Runs after Show, which may have rebuilt Unseen and set _look back to 0.
        Look(centre + Vector3.up * EyeHeight, parent, mat);

        // Once, when every cell in range has been read.
        if (!hasUnread && !_reported)
        {
            _reported = true;
            Core.Log.Msg($"[Viz] buildings: {Cells.Values.Sum(l => l.Count)} block(s) in {Cells.Count} cell(s) of {CellSize} m from {_colliders} collider(s); skipped {_small} small, {_overhead} overhead, {_huge} ground-sized, {_moving} moving, {_hidden} invisible, {_shape} other shapes; slowest cell {_slowest:F1} ms.");
        }

        // Whenever the count of seen blocks moves, at most every ten seconds.
        if (_seen != _seenLogged && Time.unscaledTime >= _nextSeenLog)
        {
            _seenLogged = _seen;
            _nextSeenLog = Time.unscaledTime + 10f;
            Core.Log.Msg($"[Viz] buildings: {_seen} of {Cells.Values.Sum(l => l.Count)} block(s) seen so far, {Unseen.Count} in range still hidden from the car.");
        }
    }

    /// <summary>
    /// Checks up to LooksPerTick hidden blocks for a line of sight from the car, going on where the last tick stopped;
    /// a block seen is drawn from then on.
    /// </summary>
    private static void Look(Vector3 eye, Transform parent, Material mat)
    {
        if (Unseen.Count == 0) return;
        // Fixed before the loop; removals shrink Unseen meanwhile, so the bound is checked again
        // each turn.
        int looks = Mathf.Min(LooksPerTick, Unseen.Count);
        for (int l = 0; l < looks && Unseen.Count > 0; l++)
        {
            // Removals and wrapping can leave _look past the end; going back to 0 keeps every
            // hidden block in turn.
            if (_look >= Unseen.Count) _look = 0;   // wrap round to the start of the list
            var block = Unseen[_look];
            // Removing without moving _look brings the next block under the same index.
            if (block.Seen) { Unseen.RemoveAt(_look); continue; }   // seen already, nothing to check
            bool visible;
            try
            {
                visible = Visible(eye, block);
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Viz] buildings: line-of-sight check failed, the block stays hidden: {e.Message}");
                // A block whose check throws is dropped from Unseen and not tried again until the
                // next Show adds it back.
                Unseen.RemoveAt(_look);
                continue;
            }
            if (!visible) { _look++; continue; }   // still behind something, try the next one
            block.Seen = true;
            _seen++;
            Unseen.RemoveAt(_look);
            Active.Add(block);
            Place(block, parent, mat);
        }
    }

    /// <summary>
    /// A block close to the car and roughly level with it is seen outright. Otherwise a ray to its bounds' centre, to a
    /// point just under its top, or to its closest point decides: the block is seen when one of them hits it first.
    /// </summary>
    private static bool Visible(Vector3 eye, Block b)
    {
        // A destroyed Il2Cpp object compares equal to null through Unity's overloaded equality.
        if (b.Collider == null) return false;   // unloaded: nothing to check against, nothing drawn
        var near = b.Bounds.ClosestPoint(eye);
        // Up to half a metre below the car's ground level (eye minus EyeHeight) still counts as
        // level.
        if (Flat(near - eye).magnitude < SeenUpClose && near.y > eye.y - EyeHeight - 0.5f) return true;   // close and roughly level with the car

        var above = b.Bounds.center;
        // Just under the top, so a ray over a lower block in front still ends on this block's roof
        // edge.
        above.y = b.Bounds.max.y - 0.3f;   // just under the top
        return Clear(eye, b.Bounds.center, b.Pointer) || Clear(eye, above, b.Pointer) || Clear(eye, near, b.Pointer);
    }

    /// <summary>
    /// Casts a ray from the eye to the point, a metre past it, and tells whether the nearest collider it hits is the
    /// target's own.
    /// </summary>
    private static bool Clear(Vector3 eye, Vector3 at, nint target)
    {
        var delta = at - eye;
        float span = delta.magnitude;
        // A point at the eye counts as seen; no direction can be taken from a zero vector.
        if (span < 0.01f) return true;
        // One metre past the point, so a ray aimed at a surface still hits it. Mask leaves out
        // layer 2, Unity's Ignore Raycast layer.
        var hits = Physics.RaycastAll(eye, delta / span, span + 1, ~(1 << 2), QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        // 0 is what remains when nothing counted is hit.
        nint first = 0;
        for (int i = 0; i < hits.Length; i++)
        {
            var h = hits[i].collider;
            // Anything on a rigidbody (the car itself, props) and the invisible layer is looked through.
            if (h == null || h.attachedRigidbody != null || h.gameObject.layer == Invisible) continue;
            // RaycastAll returns hits in no set order, so the nearest is found here.
            if (hits[i].distance < nearest) { nearest = hits[i].distance; first = h.Pointer; }
        }
        // A ray that hits nothing leaves 0, which never equals a Pointer.
        return first == target;
    }

    /// <summary>
    /// Reads the buildings in one cell: every collider whose box overlaps it, once, since neighbouring cells share the
    /// colliders that cross their edges. Box and mesh colliders that pass the size checks become blocks; other shapes are
    /// counted and left out.
    /// </summary>
    private static void Read((int, int) cell, float y, Mesh cube)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var list = new List<Block>();
        // Stored before the query, so a failed read is not retried every tick.
        Cells[cell] = list;   // marked as read even when the read fails

        Collider[] all;
        try
        {
            // 300 m half-height, so the box covers everything from well below to well above the
            // car.
            all = Physics.OverlapBox(CellCentre(cell, y), new Vector3(CellSize / 2, 300f, CellSize / 2), Quaternion.identity, ~(1 << 2), QueryTriggerInteraction.Ignore);
        }
        catch (Exception e)
        {
            Core.Log.Error($"[Viz] reading the buildings of cell {cell} failed, the cell stays empty: {e}");
            return;
        }
        foreach (var c in all)
        {
            // Taken spans all cells, so a collider crossing a cell edge becomes one block, in
            // whichever cell reads it first.
            if (c == null || !Taken.Add(c.Pointer)) continue;   // already read with a neighbour
            _colliders++;
            if (c.attachedRigidbody != null) { _moving++; continue; }     // a dropped container or a parked car, not a building
            if (c.gameObject.layer == Invisible) { _hidden++; continue; } // collision only, not meant to be seen
            var bounds = c.bounds;
            float footprint = Mathf.Max(bounds.size.x, bounds.size.z);
            // Footprint is the larger horizontal edge, so a long thin wall 20 m × 1 m still
            // passes.
            if (bounds.size.y < MinHeight || footprint < MinFootprint) { _small++; continue; }      // rails, boxes, barriers
            if (footprint > MaxFootprint) { _huge++; continue; }                                    // the ground, road and track
            // Measured from the car's height when the cell was read, so the same collider could
            // pass or fail depending on where the car was then.
            if (bounds.min.y > y + Overhead) { _overhead++; continue; }                            // over the car, not around it
            var t = c.transform;
            // TryCast gives the Il2Cpp object as its concrete type, or null when it is not one.
            var box = c.TryCast<BoxCollider>();
            var meshCollider = box == null ? c.TryCast<MeshCollider>() : null;
            if (box != null)
            {
                // The unit cube, placed at the box's centre and stretched to its size.
                list.Add(new Block { Collider = c, Pointer = c.Pointer, Bounds = bounds, Mesh = cube,
                    Position = t.TransformPoint(box.center), Rotation = t.rotation, Scale = Vector3.Scale(t.lossyScale, box.size) });
                continue;
            }
            if (meshCollider != null && meshCollider.sharedMesh != null)
            {
                // The collision mesh itself, placed by its transform.
                list.Add(new Block { Collider = c, Pointer = c.Pointer, Bounds = bounds, Mesh = meshCollider.sharedMesh,
                    Position = t.position, Rotation = t.rotation, Scale = t.lossyScale });
                continue;
            }
            _shape++;   // a collider shape the pass does not model
        }

        // Counts only the query and the sorting, not any drawing.
        double took = watch.Elapsed.TotalMilliseconds;
        if (took > _slowest) _slowest = took;
        if (took > SlowCellMs)
            Core.Log.Warning($"[Viz] buildings: cell {cell} took {took:F1} ms for {all.Length} collider(s).");
    }

    /// <summary>
    /// Hides every block drawn now and sorts the blocks of the cells in range anew: those seen before are drawn again, the
    /// rest wait for a line of sight.
    /// </summary>
    private static void Show((int, int) here, int reach, Vector3 centre, float radius, Transform parent, Material mat, int inRange)
    {
        // Blocks out of range stay built but hidden, so coming back only shows them again.
        foreach (var block in Active)
            if (block.Shown != null && block.Shown.activeSelf) block.Shown.SetActive(false);
        Active.Clear();
        // Unseen is rebuilt from the cells in range, so blocks out of range stop being checked.
        Unseen.Clear();

        for (int x = -reach; x <= reach; x++)
            for (int z = -reach; z <= reach; z++)
        {
            var cell = (here.Item1 + x, here.Item2 + z);
            if (!Cells.TryGetValue(cell, out var list)) continue;
            // The same ring as in Tick, so inRange and the sorted set agree.
            if (Flat(CellCentre(cell, centre.y) - centre).magnitude > radius + CellSize * 0.71f) continue;   // corner of the square outside the ring
            foreach (var block in list)
            {
                if (!block.Seen) Unseen.Add(block);
                else { Active.Add(block); Place(block, parent, mat); }
            }
        }

        _look = 0;
        _shownAround = here;
        _shownCells = inRange;
    }

    /// <summary>Makes the block's object the first time it is drawn, then just shows it.</summary>
    private static void Place(Block b, Transform parent, Material mat)
    {
        if (b.Shown == null)
        {
            // VizScene.Layer (20) is what marks these objects for drawing.
            var go = new GameObject("Building") { layer = VizScene.Layer };
            // false keeps local values, so the block's world placement is set as local to the
            // parent.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = b.Mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            go.transform.localPosition = b.Position;
            go.transform.localRotation = b.Rotation;
            go.transform.localScale = b.Scale;
            b.Shown = go;
        }
        if (!b.Shown.activeSelf) b.Shown.SetActive(true);
    }

    private static (int, int) CellOf(Vector3 p) => (Mathf.FloorToInt(p.x / CellSize), Mathf.FloorToInt(p.z / CellSize));

    private static Vector3 CellCentre((int, int) c, float y) => new((c.Item1 + 0.5f) * CellSize, y, (c.Item2 + 0.5f) * CellSize);

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v;
    }

    /// <summary>Forgets every cell and block read and every count, so the next tick starts reading afresh.</summary>
    internal static void Reset()
    {
        Cells.Clear();
        Taken.Clear();
        Unseen.Clear();
        Active.Clear();
        // Forces Show on the next tick, like the start values. The built objects of the blocks are
        // not destroyed here.
        _shownAround = (int.MinValue, int.MinValue);
        _shownCells = -1;
        _look = 0;
        _reported = false;
        _nextSeenLog = 0f;
        _small = _overhead = _huge = _moving = _shape = _hidden = _colliders = _seen = _seenLogged = 0;
        _slowest = 0;
    }

    private sealed class Block
    {
        internal Collider Collider;
        internal nint Pointer;
        internal Mesh Mesh;
        internal Vector3 Position;
        internal Vector3 Scale;
        internal Quaternion Rotation;
        internal Bounds Bounds;
        internal bool Seen;
        internal GameObject Shown;
    }
}

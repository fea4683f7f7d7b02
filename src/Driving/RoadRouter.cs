using System.Collections.Generic;
using HarmonyLib;
using Il2Cpp;
using Il2CppPathfinding;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Yesla.Driving;

/// <summary>
/// Chooses the road routes of seekers driven by a drive profile. The road network is read off the
/// same A* point graph the agents walk, every connection is weighed in driving seconds - the speed
/// zone's limit times the profile's factor, plus time for every turn and for every connection that
/// runs through an active police checkpoint - and the fastest route is returned.
///
/// A request from a seeker without a profile, whose points are not on the road graph, or against a
/// graph with no point graph is vanilla's to answer. A failed search is vanilla's too.
/// </summary>
[HarmonyPatch(typeof(Seeker), nameof(Seeker.StartPath),
    new System.Type[] { typeof(Vector3), typeof(Vector3), typeof(OnPathDelegate) })]
internal static class RoadRouter
{
    const float OpenRoadKmh = 90f;       // speed without a limit; also scales the turn penalty
    const float TurnSeconds = 3f;        // time for a turn, scaled by its angle
    const float MaxSnap = 8f;            // a point farther from the road graph than this is not a road request
    const float CheckpointSeconds = 600f; // added for driving through an active checkpoint
    const float CheckpointReach = 4f;    // margin around a checkpoint's obstacles
    const float CheckpointRefreshSeconds = 3f; // how long a checkpoint scan is reused

    static RoadGraph _graph;
    static bool _disabled;

    static RoadGraph _closedFor;
    // Far enough in the past that the first request always scans.
    static float _closedAt = -100f;
    static HashSet<long> _closed = new HashSet<long>();
    static string _closedLog = string.Empty;

    static bool Prefix(Seeker __instance, Vector3 start, Vector3 end, OnPathDelegate callback, ref Path __result)
    {
        if (_disabled) return true;

        try
        {
            var profile = PathFollower.ProfileForRoadSeeker(__instance.Pointer);
            if (profile == null) return true;
            if (GraphFor(__instance) is not RoadGraph g) return true;

            int a = Nearest(g, start, out float da), b = Nearest(g, end, out float db);
            // Either point lying more than MaxSnap from any road node leaves the request to
            // vanilla.
            if (a < 0 || b < 0 || da > MaxSnap || db > MaxSnap)
            {
                Core.Log.Warning($"[Router] road request {start:F0} -> {end:F0} is {da:F1} / {db:F1} m from the road graph - vanilla's search answers it.");
                return true;
            }

            var closed = ClosedEdges(g);
            var fastest = Search(g, a, b, profile, closed, byTime: true, out float seconds, out float metres);
            if (fastest == null)
            {
                Core.Log.Warning($"[Router] no road route {start:F0} -> {end:F0} - vanilla's search answers it.");
                return true;
            }

            // Used only for the comparison in the log line. A null result is reported as "shortest
            // none".
            var shortest = Search(g, a, b, profile, closed, byTime: false, out float shortS, out float shortM);
            int crossed = 0;
            for (int i = 1; i < fastest.Count; i++)
                if (closed.Contains(Key(fastest[i - 1], System.Array.IndexOf(g.To[fastest[i - 1]], fastest[i])))) crossed++;

            var points = new Il2CppSystem.Collections.Generic.List<Vector3>();
            foreach (int n in fastest) points.Add(g.Pos[n]);
            // A start and end that snap to the same node still hand back a two-point route.
            if (points.Count == 1) points.Add(g.Pos[fastest[0]]);

            var route = ABPath.FakePath(points, null);
            Core.Log.Msg($"[Router] {profile.Label} road leg: fastest {metres:F0} m / {seconds:F0} s" +
                (shortest != null ? $", shortest {shortM:F0} m / {shortS:F0} s" : ", shortest none") +
                $", {fastest.Count} nodes" + (crossed > 0 ? ", through a police checkpoint (no way around)" : "") + ".");

            __result = route;
            // The callback runs before the prefix returns, so the seeker receives the route
            // synchronously.
            if (callback != null) callback.Invoke(route);
            else Core.Log.Warning("[Router] road request without a callback - the route is returned only.");
            // Returning false skips the game's own search.
            return false;
        }
        catch (System.Exception e)
        {
            Core.Log.Error("[Router] fastest-route search failed, vanilla's shortest route is used: " + e);
            return true;
        }
    }

    static RoadGraph GraphFor(Seeker seeker)
    {
        var astar = AstarPath.active;
        if (astar == null || astar.data == null || astar.data.graphs == null)
        {
            Core.Log.Warning("[Router] no active A* data - vanilla's search answers.");
            return null;
        }

        int mask = seeker.graphMask.value;
        var graphs = astar.data.graphs;
        PointGraph pg = null;
        // The graph mask holds at most 32 bits, so only the first 32 graphs can be selected. The
        // first masked point graph wins.
        for (int i = 0; i < graphs.Length && i < 32; i++)
            if ((mask & (1 << i)) != 0 && graphs[i] != null && (pg = graphs[i].TryCast<PointGraph>()) != null) break;
        if (pg == null)
        {
            Core.Log.Warning($"[Router] the road seeker (mask {mask}) searches no point graph - fastest routes are off for this session.");
            // Stays off until Reset, so later requests skip straight to vanilla.
            _disabled = true;
            return null;
        }

        int count = pg.nodeCount;
        // The cached copy is reused only while it comes from the same point graph with the same
        // node count. Otherwise it is read again.
        if (_graph != null && _graph.Source == pg.Pointer && _graph.SourceCount == count) return _graph;
        _graph = Build(pg, count);
        return _graph;
    }

    /// <summary>
    /// The road network, written off the walked graph: every node's position, its connections,
    /// and the speed zone's limit on each connection. Read again when the graph changes.
    /// </summary>
    static RoadGraph Build(PointGraph pg, int count)
    {
        float t0 = Time.realtimeSinceStartup;
        var nodes = pg.nodes;
        var index = new Dictionary<System.IntPtr, int>(count);
        var g = new RoadGraph { Source = pg.Pointer, SourceCount = count, Pos = new Vector3[count], To = new int[count][], Len = new float[count][], ZoneKmh = new float[count][] };

        for (int i = 0; i < count; i++)
        {
            var n = nodes[i];
            if (n == null) continue;
            index[n.Pointer] = i;
            g.Pos[i] = (Vector3)n.position;
        }

        for (int i = 0; i < count; i++)
        {
            var n = nodes[i];
            var targets = new List<int>();
            // Missing and unwalkable nodes get no connection list, so Nearest skips them, and
            // connections into unwalkable or unindexed nodes are dropped.
            var conns = n != null && n.Walkable ? n.connections : null;
            for (int c = 0; conns != null && c < conns.Length; c++)
            {
                var node = conns[c]?.node;
                if (node != null && node.Walkable && index.TryGetValue(node.Pointer, out int v)) targets.Add(v);
            }
            g.To[i] = conns != null ? targets.ToArray() : null;
            g.Len[i] = new float[targets.Count];
            g.ZoneKmh[i] = new float[targets.Count];
            for (int k = 0; k < targets.Count; k++)
            {
                var a = g.Pos[i];
                var z = g.Pos[targets[k]];
                g.Len[i][k] = Vector3.Distance(a, z);
                // Each connection takes the limit of the speed zone at its midpoint.
                g.ZoneKmh[i][k] = SpeedPlanner.ZoneKmh((a + z) * 0.5f);
            }
            g.Edges += targets.Count;
        }

        Core.Log.Msg($"[Router] road graph read: {count} nodes, {g.Edges} connections, in {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms.");
        return g;
    }

    static int Nearest(RoadGraph g, Vector3 p, out float distance)
    {
        int best = -1;
        float bestSq = float.MaxValue;
        for (int i = 0; i < g.Pos.Length; i++)
        {
            if (g.To[i] == null) continue;
            float d = (g.Pos[i] - p).sqrMagnitude;
            if (d < bestSq) { bestSq = d; best = i; }
        }
        distance = best >= 0 ? Mathf.Sqrt(bestSq) : float.MaxValue;
        return best;
    }

    /// <summary>
    /// Dijkstra with a heap. Driving time per connection, for the fastest route; metres, for the
    /// shortest one (the comparison line in the log) - a speed profile must not change which road
    /// is nearest in distance, only in time.
    /// </summary>
    static List<int> Search(RoadGraph g, int from, int to, DriveProfile p, HashSet<long> closed, bool byTime,
                            out float seconds, out float metres)
    {
        seconds = 0f;
        metres = 0f;
        int n = g.Pos.Length;
        var dist = new float[n];
        var prev = new int[n];
        for (int i = 0; i < n; i++) { dist[i] = float.MaxValue; prev[i] = -1; }
        dist[from] = 0f;

        var queue = new System.Collections.Generic.PriorityQueue<int, float>();
        queue.Enqueue(from, 0f);
        while (queue.TryDequeue(out int u, out float d))
        {
            // The queue can hold stale entries, because a node is enqueued again each time its
            // distance improves. An entry costlier than the recorded distance is skipped.
            if (d > dist[u]) continue;
            if (u == to) break;
            var targets = g.To[u];
            if (targets == null) continue;
            for (int k = 0; k < targets.Length; k++)
            {
                int v = targets[k];
                // The turn cost depends on the node a route arrives from, so each connection is
                // weighed with the predecessor settled for u. The search keeps one label per node,
                // not per incoming connection.
                float w = byTime ? EdgeSeconds(g, u, k, prev[u], p, closed) : g.Len[u][k];
                float nd = d + w;
                if (nd >= dist[v]) continue;
                dist[v] = nd;
                prev[v] = u;
                queue.Enqueue(v, nd);
            }
        }
        if (dist[to] == float.MaxValue) return null;

        var reverse = new List<int>();
        for (int v = to; v >= 0; v = prev[v]) reverse.Add(v);
        reverse.Reverse();

        for (int i = 1; i < reverse.Count; i++)
        {
            int u = reverse[i - 1], v = reverse[i];
            int k = System.Array.IndexOf(g.To[u], v);
            metres += g.Len[u][k];
            // Time and length are summed again along the final route. The shortest-by-metres
            // search never produced seconds, and this uses the same turn rule, taking the real
            // predecessor on the chosen route.
            seconds += EdgeSeconds(g, u, k, i >= 2 ? reverse[i - 2] : -1, p, closed);
        }
        return reverse;
    }

    static float EdgeSeconds(RoadGraph g, int u, int k, int before, DriveProfile p, HashSet<long> closed)
    {
        float kmh = p.NoLimit ? OpenRoadKmh : g.ZoneKmh[u][k] * p.LimitFactor;
        // Converts km/h to m/s, floored at 1 m/s so a zero or tiny limit cannot divide by zero.
        // For example, 100 m at a 50 km/h limit with factor 1 is 100 / 13.9, which is about 7.2 s.
        float t = g.Len[u][k] / Mathf.Max(1f, kmh / 3.6f);
        if (closed.Contains(Key(u, k))) t += CheckpointSeconds;
        if (before >= 0)
        {
            var bend = g.Pos[u] - g.Pos[before];
            var next = g.Pos[g.To[u][k]] - g.Pos[u];
            bend.y = 0f;
            next.y = 0f;
            // Connections shorter than 0.1 m across the ground have no reliable heading, so they
            // add no turn time.
            if (bend.sqrMagnitude > 0.01f && next.sqrMagnitude > 0.01f)
            {
                float turn = Vector3.Angle(bend, next);
                // Turns of 20° or less cost nothing. Above that the penalty is 3 s times angle /
                // 90, so a right angle adds 3 s and a U-turn adds 6 s.
                if (turn > 20f) t += TurnSeconds * turn / OpenRoadKmh;
            }
        }
        return t;
    }

    // A connection is keyed by its source node shifted 16 bits and its index in that node's list,
    // so a node's connection index must fit in 16 bits for keys to stay distinct.
    static long Key(int u, int k) => ((long)u << 16) | (uint)k;

    /// <summary>
    /// Which connections run through an active checkpoint right now: a box widened around each of
    /// its obstacles. Read live, so a checkpoint going off opens the way back through. Cached
    /// briefly; a changed coverage is logged.
    /// </summary>
    static HashSet<long> ClosedEdges(RoadGraph g)
    {
        // The scan is reused for the same graph for CheckpointRefreshSeconds. A rebuilt graph
        // always forces a new scan, since its keys refer to different nodes.
        if (ReferenceEquals(_closedFor, g) && Time.time - _closedAt < CheckpointRefreshSeconds) return _closed;
        _closedFor = g;
        _closedAt = Time.time;

        var boxes = new List<Bounds>();
        var names = new List<string>();
        foreach (var cp in Object.FindObjectsOfType<RoadCheckpoint>())
        {
            if (cp == null || cp.ActivationState != RoadCheckpoint.ECheckpointState.Enabled) continue;
            int before = boxes.Count;
            foreach (var o in new[] { cp.VehicleObstacle1, cp.VehicleObstacle2 })
            {
                if (o == null || o.col == null) continue;
                var b = o.col.bounds;
                // Bounds.Expand grows the total size, so this widens the box by CheckpointReach on
                // each side and by 20 m above and below.
                b.Expand(new Vector3(CheckpointReach * 2f, 40f, CheckpointReach * 2f));
                boxes.Add(b);
            }
            if (boxes.Count > before) names.Add($"{cp.name} {cp.transform.position:F0}");
        }

        var closed = new HashSet<long>();
        for (int u = 0; u < g.To.Length; u++)
        {
            var targets = g.To[u];
            for (int k = 0; targets != null && k < targets.Length; k++)
            {
                foreach (var b in boxes)
                {
                    if (!Crosses(b, g.Pos[u], g.Pos[targets[k]])) continue;
                    closed.Add(Key(u, k));
                    break;
                }
            }
        }
        _closed = closed;

        string line = $"{names.Count} active police checkpoints, {closed.Count} road connections through them" + (names.Count > 0 ? $": {string.Join(", ", names)}" : "");
        // Logged only when the coverage text changes, so repeated scans stay quiet.
        if (line != _closedLog) { _closedLog = line; Core.Log.Msg("[Router] " + line + "."); }
        return _closed;
    }

    static bool Crosses(Bounds b, Vector3 a, Vector3 c)
    {
        if (b.Contains(a) || b.Contains(c)) return true;
        var dir = c - a;
        float len = dir.magnitude;
        // A connection crosses the box when either end is inside, or when the ray from a toward c
        // enters the box before reaching c. Zero-length connections only count via the containment
        // test.
        return len >= 0.001f && b.IntersectRay(new Ray(a, dir / len), out float hit) && hit <= len;
    }

    internal static void Reset()
    {
        _graph = null;
        _disabled = false;
        _closed = new HashSet<long>();
        _closedFor = null;
        _closedAt = -100f;
        _closedLog = string.Empty;
    }

    sealed class RoadGraph
    {
        public System.IntPtr Source;
        public int SourceCount;
        public Vector3[] Pos;
        public int[][] To;
        public float[][] Len;
        public float[][] ZoneKmh;
        public int Edges;
    }
}

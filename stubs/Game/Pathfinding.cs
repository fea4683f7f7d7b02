// Stand-in for the A* pathfinding library the game uses: a point graph of road nodes with their
// connections, seekers that search it (A* over connection lengths) and the links drawn between
// neighbouring road nodes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2Cpp
{
    /// <summary>
    /// Imitates the A* pathfinding library. Seeker.StartPath takes the first PointGraph its mask
    /// bit allows and snaps start and end to the nearest walkable nodes. It then runs Search and
    /// turns the node chain into vectorPath, or sets error when there is no route.
    /// </summary>
    public class AstarPath : MonoBehaviour
    {
        public static AstarPath active => Live.OfType<AstarPath>().FirstOrDefault(a => a != null);

        public Il2CppPathfinding.AstarData data = new();
    }
}

namespace Il2CppPathfinding
{
    public struct Int3
    {
        public int x, y, z;

        public Int3(Vector3 v)
        {
            x = Mathf.RoundToInt(v.x * 1000f);
            y = Mathf.RoundToInt(v.y * 1000f);
            z = Mathf.RoundToInt(v.z * 1000f);
        }

        public static explicit operator Vector3(Int3 i) => new(i.x / 1000f, i.y / 1000f, i.z / 1000f);
        public static explicit operator Int3(Vector3 v) => new(v);
    }

    public class AstarData : Il2CppObjectBase
    {
        public Il2CppReferenceArray<NavGraph> graphs = new(0);
    }

    public class NavGraph : Il2CppObjectBase { }

    public class GraphNode : Il2CppObjectBase
    {
        public Int3 position;
        public bool Walkable = true;
    }

    public class Connection : Il2CppObjectBase
    {
        public GraphNode node;
        public uint cost;
    }

    public class PointNode : GraphNode
    {
        public Il2CppReferenceArray<Connection> connections = new(0);
    }

    public class PointGraph : NavGraph
    {
        public Il2CppReferenceArray<PointNode> nodes = new(0);
        public int nodeCount => nodes.Length;

        /// <summary>The walkable node nearest the point, or null.</summary>
        internal PointNode Nearest(Vector3 p) =>
            nodes.Where(n => n.Walkable).OrderBy(n => ((Vector3)n.position - p).sqrMagnitude).FirstOrDefault();

        /// <summary>A* from node to node over connection lengths.</summary>
        internal List<PointNode> Search(PointNode from, PointNode to)
        {
            var cost = new Dictionary<PointNode, float> { [from] = 0f };
            var back = new Dictionary<PointNode, PointNode>();
            var open = new PriorityQueue<PointNode, float>();
            open.Enqueue(from, 0f);
            var done = new HashSet<PointNode>();
            while (open.TryDequeue(out var n, out _))
            {
                if (n == to)
                {
                    var path = new List<PointNode> { to };
                    while (back.TryGetValue(path[^1], out var prev)) path.Add(prev);
                    path.Reverse();
                    return path;
                }
                if (!done.Add(n)) continue;
                foreach (var c in n.connections)
                {
                    if (c.node is not PointNode m || !m.Walkable) continue;
                    // Each step costs the straight distance between node positions and
                    // Connection.cost is never read, whereas the library's search charges the
                    // connection's cost.
                    var g = cost[n] + Vector3.Distance((Vector3)n.position, (Vector3)m.position);
                    if (cost.TryGetValue(m, out var known) && known <= g) continue;
                    cost[m] = g;
                    back[m] = n;
                    open.Enqueue(m, g + Vector3.Distance((Vector3)m.position, (Vector3)to.position));
                }
            }
            return null;
        }
    }

    public class Path : Il2CppObjectBase
    {
        public Il2CppSystem.Collections.Generic.List<Vector3> vectorPath = new();
        public bool error;
    }

    public class ABPath : Path
    {
        /// <summary>
        /// nodePath is ignored and only vectorPath is kept, whereas the library's FakePath also
        /// stores the given nodes.
        /// </summary>
        public static ABPath FakePath(Il2CppSystem.Collections.Generic.List<Vector3> vectorPath, Il2CppSystem.Collections.Generic.List<GraphNode> nodePath = null) =>
            new() { vectorPath = vectorPath };
    }

    public class OnPathDelegate : Il2CppSystem.Object
    {
        private readonly Action<Path> _action;

        public OnPathDelegate(Action<Path> action) => _action = action;

        public void Invoke(Path p) => _action(p);

        public static implicit operator OnPathDelegate(Action<Path> action) => action == null ? null : new(action);
    }

    public struct GraphMask
    {
        public int value;
    }

    public class Seeker : MonoBehaviour
    {
        public GraphMask graphMask = new() { value = -1 };

        /// <summary>Searches the first point graph the mask allows; the callback gets the path at once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Path StartPath(Vector3 start, Vector3 end, OnPathDelegate callback)
        {
            var path = new ABPath();
            var graphs = Il2Cpp.AstarPath.active?.data.graphs;
            var graph = graphs?.Where((g, i) => (graphMask.value & 1 << i) != 0).OfType<PointGraph>().FirstOrDefault();
            var nodes = graph == null ? null : graph.Search(graph.Nearest(start), graph.Nearest(end));
            if (nodes == null) path.error = true;
            else foreach (var n in nodes) path.vectorPath.Add((Vector3)n.position);
            callback?.Invoke(path);
            return path;
        }
    }

    /// <summary>A road link between two neighbouring nodes, as the game's road network places them.</summary>
    public class NodeLink : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<NodeLink> validNodeLinks = new();

        public Transform Start;
        public Transform End;

        public Vector3 GetClosestPoint(Vector3 point)
        {
            Vector3 a = Start.position, b = End.position;
            var ab = b - a;
            var t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude);
            return a + ab * t;
        }

        public static Il2CppSystem.Collections.Generic.List<NodeLink> GetClosestLinks(Vector3 point, int count)
        {
            var list = new Il2CppSystem.Collections.Generic.List<NodeLink>();
            foreach (var link in validNodeLinks.Where(l => l != null).OrderBy(l => (l.GetClosestPoint(point) - point).sqrMagnitude).Take(count))
                list.Add(link);
            return list;
        }
    }
}

// Stand-in for the Unity engine's physics queries: rays, sphere casts and box overlaps tested
// against the colliders that exist (boxes, spheres, capsules and meshes as their boxes), with
// layers and triggers honoured. Rigidbodies hold their velocities; they are moved by their owners.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            string[] named = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
                "Terrain", "Vehicle", "VehicleObstacle", "Invisible", "NPC", "Player", "Building", "Trigger" };
            named.CopyTo(Names, 0);
            Names[20] = "Visualisation";
        }

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int mask) => new() { value = mask };

        public static string LayerToName(int layer) => layer is >= 0 and < 32 ? Names[layer] ?? "" : "";
        public static int NameToLayer(string name) => System.Array.IndexOf(Names, name);
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public class Collision
    {
        public Vector3 relativeVelocity { get; set; }
        public Collider collider { get; set; }
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The shape as a box in the object's own space.</summary>
        internal virtual Bounds LocalBox => new(Vector3.zero, Vector3.zero);

        public Bounds bounds
        {
            get
            {
                var box = LocalBox;
                var m = transform.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(box.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(box.center + Vector3.Scale(box.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }

        /// <summary>
        /// The nearest point is taken on the box, even for spheres and capsules, where Unity uses
        /// the real shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            return transform.TransformPoint(LocalBox.ClosestPoint(local));
        }

        /// <summary>Where a ray, or a sphere of the radius swept along it, first touches this shape.</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float radius, float max, out RaycastHit hit)
        {
            hit = default;
            var m = transform.worldToLocalMatrix;
            var scale = transform.lossyScale;
            var box = LocalBox;
            var grow = new Vector3(radius / Mathf.Max(Mathf.Abs(scale.x), 1e-5f), radius / Mathf.Max(Mathf.Abs(scale.y), 1e-5f),
                radius / Mathf.Max(Mathf.Abs(scale.z), 1e-5f));
            // Growing the box by the radius turns a sphere cast into a ray against a larger box,
            // so it reports hits near the corners that Unity's rounded sweep would miss.
            box.Expand(grow * 2f);
            var localOrigin = m.MultiplyPoint3x4(origin);
            var localDir = m.MultiplyVector(dir);
            var localLength = localDir.magnitude;
            if (localLength < 1e-8f) return false;
            if (box.Contains(localOrigin))
            {
                if (radius <= 0f) return false; // rays that start inside a shape do not hit it
                hit = new RaycastHit { collider = this, distance = 0f, point = Vector3.zero, normal = -dir };
                return true;
            }
            if (!box.IntersectRay(new Ray(localOrigin, localDir), out var localDistance) || localDistance < 0f) return false;
            var distance = localDistance / localLength;
            if (distance > max) return false;
            var localPoint = localOrigin + localDir / localLength * localDistance;
            var n = Vector3.zero;
            var best = float.MaxValue;
            for (var i = 0; i < 3; i++)
            {
                var dMin = Mathf.Abs(localPoint[i] - box.min[i]);
                var dMax = Mathf.Abs(localPoint[i] - box.max[i]);
                if (dMin < best) { best = dMin; n = Vector3.zero; n[i] = -1f; }
                if (dMax < best) { best = dMax; n = Vector3.zero; n[i] = 1f; }
            }
            var point = origin + dir.normalized * distance;
            hit = new RaycastHit { collider = this, distance = distance, point = point - transform.TransformDirection(n).normalized * radius,
                normal = transform.TransformDirection(n).normalized };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// The sphere is tested as its bounding cube, so rays that pass near its corners hit here
        /// but would miss in Unity.
        /// </summary>
        internal override Bounds LocalBox => new(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// The capsule always runs along local Y and is tested as its box, where Unity has a
        /// direction setting and tests the rounded shape.
        /// </summary>
        internal override Bounds LocalBox => new(center, new Vector3(radius * 2f, height, radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>
        /// Only the mesh's bounding box is tested, where Unity tests the triangles.
        /// </summary>
        internal override Bounds LocalBox => sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
    }

    public class WheelCollider : Collider
    {
        public float radius { get; set; } = 0.35f;
        public float steerAngle { get; set; }

        // Wheels are not hit by queries.
        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, float max, out RaycastHit hit)
        {
            hit = default;
            return false;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        /// <summary>
        /// UseGlobal is treated the same as Collide here, where Unity follows its global setting
        /// for whether queries hit triggers.
        /// </summary>
        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
            Object.Live.OfType<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy
                && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)).ToList();

        private static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float radius, float max, int mask, QueryTriggerInteraction triggers)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(mask, triggers))
                if (c.Cast(origin, dir, radius, max, out var hit)) hits.Add(hit);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Hits come sorted nearest first, where Unity returns them in no set order.
        /// </summary>
        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static Il2CppStructArray<RaycastHit> SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>The colliders whose boxes overlap the box given (separating axes).</summary>
        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var a = new Box(center, halfExtents, orientation);
            // Each collider counts as its oriented box, so spheres, capsules and meshes report
            // overlaps that Unity's true shapes would not.
            return Colliders(layerMask, queryTriggerInteraction).Where(c => a.Overlaps(Box.Of(c))).ToArray();
        }

        private readonly struct Box
        {
            private readonly Vector3 _c;
            private readonly Vector3[] _axes;
            private readonly Vector3 _h;

            public Box(Vector3 c, Vector3 h, Quaternion q)
            {
                _c = c;
                _h = new Vector3(Mathf.Abs(h.x), Mathf.Abs(h.y), Mathf.Abs(h.z));
                _axes = new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward };
            }

            public static Box Of(Collider c)
            {
                var local = c.LocalBox;
                var s = c.transform.lossyScale;
                return new Box(c.transform.TransformPoint(local.center), Vector3.Scale(local.extents, s), c.transform.rotation);
            }

            private float Radius(Vector3 axis) =>
                _h.x * Mathf.Abs(Vector3.Dot(_axes[0], axis)) + _h.y * Mathf.Abs(Vector3.Dot(_axes[1], axis)) + _h.z * Mathf.Abs(Vector3.Dot(_axes[2], axis));

            public bool Overlaps(Box o)
            {
                var axes = new List<Vector3>(_axes);
                axes.AddRange(o._axes);
                foreach (var x in _axes)
                foreach (var y in o._axes)
                    axes.Add(Vector3.Cross(x, y));
                var d = o._c - _c;
                foreach (var axis in axes)
                {
                    if (axis.sqrMagnitude < 1e-8f) continue;
                    var n = axis.normalized;
                    if (Mathf.Abs(Vector3.Dot(d, n)) > Radius(n) + o.Radius(n) + 1e-5f) return false;
                }
                return true;
            }
        }
    }
}

// Stand-in for the game's road AI: the agent that asks for a path, smooths it and steers the
// vehicle along it, its drive flags, sensors and navigation callbacks.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppPathfinding;
using Il2CppScheduleOne.Math;
using UnityEngine;

namespace Il2CppScheduleOne.Math
{
    public static class PathSmoothingUtility
    {
        public class SmoothedPath : Il2CppSystem.Object
        {
            public Il2CppSystem.Collections.Generic.List<Vector3> vectorPath = new();
        }

        /// <summary>The control points with every corner cut by a quarter of each leg (one Chaikin pass).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SmoothedPath CalculateSmoothedPath(Il2CppSystem.Collections.Generic.List<Vector3> controlPoints)
        {
            var path = new SmoothedPath();
            if (controlPoints == null || controlPoints.Count == 0) return path;
            path.vectorPath.Add(controlPoints[0]);
            for (var i = 1; i + 1 < controlPoints.Count; i++)
            {
                path.vectorPath.Add(Vector3.Lerp(controlPoints[i - 1], controlPoints[i], 0.75f));
                path.vectorPath.Add(Vector3.Lerp(controlPoints[i], controlPoints[i + 1], 0.25f));
            }
            if (controlPoints.Count > 1) path.vectorPath.Add(controlPoints[controlPoints.Count - 1]);
            return path;
        }
    }
}

namespace Il2CppScheduleOne.Vehicles.AI
{
    public class NavigationSettings : Il2CppSystem.Object
    {
        public bool ensureProximityToGraph = true;
        public bool endAtRoad = true;
    }

    public class DriveFlags : Il2CppSystem.Object
    {
        public bool TurnBasedSpeedReduction = true;
        public bool IgnoreTrafficLights;
        public float SpeedLimitMultiplier = 1f;
        public bool OverrideSpeed;
        public float OverriddenSpeed = 50f;

        public void ResetFlags()
        {
            TurnBasedSpeedReduction = true;
            IgnoreTrafficLights = false;
            SpeedLimitMultiplier = 1f;
            OverrideSpeed = false;
            OverriddenSpeed = 50f;
        }
    }

    public class Sensor : MonoBehaviour
    {
        public Collider obstruction;
        public float obstructionDistance = float.MaxValue;
        public bool Enabled;
        public LayerMask checkMask = -5;
        public float checkDistance = 8f;
    }

    public class SpeedReductionTracker : Il2CppSystem.Object
    {
        internal float Lowest = 1f;
        public float GetLowestValue() => Lowest;
    }

    public class VehicleTeleporter : Il2CppSystem.Object
    {
        internal VehicleAgent Agent;

        /// <summary>Puts the vehicle on the nearest road node, facing along the road.</summary>
        public void MoveToGraph(bool resetRotation = true)
        {
            var graph = Il2Cpp.AstarPath.active?.data.graphs.OfType<PointGraph>().FirstOrDefault();
            var node = graph?.Nearest(Agent.transform.position);
            if (node == null) return;
            var car = Agent.vehicle.transform;
            car.position = (Vector3)node.position;
            var next = node.connections.FirstOrDefault()?.node;
            if (next != null && resetRotation) car.rotation = Quaternion.LookRotation((Vector3)next.position - (Vector3)node.position);
        }
    }

    public static class NavigationUtility
    {
        public enum ENavigationCalculationResult { Success, Failed }

        public class NavigationCalculationCallback : Il2CppSystem.Object
        {
            private readonly Action<ENavigationCalculationResult, PathSmoothingUtility.SmoothedPath> _action;

            public NavigationCalculationCallback(Action<ENavigationCalculationResult, PathSmoothingUtility.SmoothedPath> action) => _action = action;

            public void Invoke(ENavigationCalculationResult result, PathSmoothingUtility.SmoothedPath path) => _action(result, path);

            public static implicit operator NavigationCalculationCallback(Action<ENavigationCalculationResult, PathSmoothingUtility.SmoothedPath> action) =>
                action == null ? null : new(action);
        }

        /// <summary>Asks the road seeker for the way from start to end, smooths it and hands it on the next frame.</summary>
        public static Coroutine CalculatePath(Vector3 startPosition, Vector3 destination, NavigationSettings settings, DriveFlags flags,
            Seeker generalSeeker, Seeker roadSeeker, NavigationCalculationCallback callback)
        {
            return roadSeeker.StartCoroutine(Routine());

            IEnumerator Routine()
            {
                yield return null;
                Path found = null;
                roadSeeker.StartPath(startPosition, destination, (Action<Path>)(p => found = p));
                if (found == null || found.error || found.vectorPath.Count == 0)
                {
                    callback?.Invoke(ENavigationCalculationResult.Failed, null);
                    yield break;
                }
                var points = new Il2CppSystem.Collections.Generic.List<Vector3>();
                points.Add(startPosition);
                foreach (var p in found.vectorPath) points.Add(p);
                if (settings == null || !settings.endAtRoad) points.Add(destination);
                callback?.Invoke(ENavigationCalculationResult.Success, PathSmoothingUtility.CalculateSmoothedPath(points));
            }
        }
    }

    public static class PathUtility
    {
        /// <summary>The point the distance ahead of the segment's point along the path.</summary>
        public static Vector3 GetAheadPoint(PathSmoothingUtility.SmoothedPath path, Vector3 referencePoint, float distance, int startPointIndex, float sampleLerp)
        {
            var pts = path.vectorPath;
            if (pts.Count == 0) return referencePoint;
            var i = Mathf.Clamp(startPointIndex, 0, pts.Count - 1);
            var at = i + 1 < pts.Count ? Vector3.Lerp(pts[i], pts[i + 1], sampleLerp) : pts[i];
            for (var k = i + 1; k < pts.Count; k++)
            {
                var leg = Vector3.Distance(at, pts[k]);
                if (leg >= distance) return Vector3.MoveTowards(at, pts[k], distance);
                distance -= leg;
                at = pts[k];
            }
            return pts[pts.Count - 1];
        }
    }

    public class VehicleAgent : MonoBehaviour
    {
        public enum ENavigationResult { Failed, Complete, Stopped }
        public enum ESweepType { FL, FR, RL, RR }

        public class NavigationCallback : Il2CppSystem.Object
        {
            private readonly Action<ENavigationResult> _action;

            public NavigationCallback(Action<ENavigationResult> action) => _action = action;

            public void Invoke(ENavigationResult result) => _action(result);

            public static implicit operator NavigationCallback(Action<ENavigationResult> action) => action == null ? null : new(action);
        }

        public static float UnmarkedSpeed = 30f;

        public LandVehicle vehicle;
        public DriveFlags Flags = new();
        public bool AutoDriving;
        public bool KinematicMode;
        public PathSmoothingUtility.SmoothedPath path;
        public Coroutine navigationCalculationRoutine;
        public Coroutine reverseCoroutine;
        public float timeOnLastNavigationCall;
        public VehicleTeleporter Teleporter = new();
        public Vector3 TargetLocation;
        public NavigationCallback storedNavigationCallback;
        public NavigationSettings currentNavigationSettings = new();
        public Seeker generalSeeker;
        public Seeker roadSeeker;
        public float vehicleLength = 4.5f;
        public float steerTargetFollowRate = 2f;
        public float sweepTestFailedTime = -1000f;
        public float targetSpeed;
        public float targetSteerAngle_Normalized;
        public SpeedReductionTracker speedReductionTracker = new();
        public Sensor sensor_FL, sensor_FM, sensor_FR, sensor_RL, sensor_RR;

        public Sensor[] sensors => new[] { sensor_FL, sensor_FM, sensor_FR, sensor_RL, sensor_RR }.Where(s => s != null).ToArray();
        public Vector3 frontOfVehiclePosition => transform.position + transform.forward * (vehicleLength * 0.5f);

        internal override void Awake() => Teleporter.Agent = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Navigate(Vector3 location, NavigationSettings settings = null, NavigationCallback callback = null)
        {
            if (navigationCalculationRoutine != null)
            {
                StopCoroutine(navigationCalculationRoutine);
                navigationCalculationRoutine = null;
            }
            if (reverseCoroutine != null) StopReversing();
            path = null;
            timeOnLastNavigationCall = Time.timeSinceLevelLoad;
            settings ??= new NavigationSettings();
            if (GetDistanceFromVehicleGraph() > 6f)
            {
                if (settings.ensureProximityToGraph) Teleporter.MoveToGraph(true);
                else
                {
                    callback?.Invoke(ENavigationResult.Failed);
                    return;
                }
            }
            TargetLocation = location;
            AutoDriving = true;
            storedNavigationCallback = callback;
            foreach (var sensor in sensors) sensor.Enabled = true;
            vehicle.OverrideMaxSteerAngle(35f);
            vehicle.overrideControls = true;
            currentNavigationSettings = settings;
            navigationCalculationRoutine = NavigationUtility.CalculatePath(frontOfVehiclePosition, location, settings, Flags, generalSeeker, roadSeeker,
                (Action<NavigationUtility.ENavigationCalculationResult, PathSmoothingUtility.SmoothedPath>)NavigationCalculationCallback);
        }

        public void NavigationCalculationCallback(NavigationUtility.ENavigationCalculationResult result, PathSmoothingUtility.SmoothedPath path)
        {
            navigationCalculationRoutine = null;
            if (result == NavigationUtility.ENavigationCalculationResult.Failed)
            {
                var callback = storedNavigationCallback;
                EndDriving();
                callback?.Invoke(ENavigationResult.Failed);
                return;
            }
            this.path = path;
        }

        public float GetDistanceFromVehicleGraph()
        {
            var graph = Il2Cpp.AstarPath.active?.data.graphs.OfType<PointGraph>().FirstOrDefault();
            var node = graph?.Nearest(transform.position);
            if (node == null) return float.MaxValue;
            var p = transform.position;
            var best = Vector3.Distance(p, (Vector3)node.position);
            foreach (var link in NodeLink.validNodeLinks) best = Mathf.Min(best, Vector3.Distance(p, link.GetClosestPoint(p)));
            return best;
        }

        public void StopNavigating()
        {
            var callback = storedNavigationCallback;
            EndDriving();
            callback?.Invoke(ENavigationResult.Stopped);
        }

        internal void EndDriving()
        {
            if (navigationCalculationRoutine != null) StopCoroutine(navigationCalculationRoutine);
            navigationCalculationRoutine = null;
            AutoDriving = false;
            path = null;
            storedNavigationCallback = null;
            targetSpeed = 0f;
            foreach (var sensor in sensors) sensor.Enabled = false;
            if (vehicle != null)
            {
                vehicle.overrideControls = false;
                vehicle.ResetMaxSteerAngle();
            }
        }

        public void StopReversing()
        {
            if (reverseCoroutine != null) StopCoroutine(reverseCoroutine);
            reverseCoroutine = null;
        }

        /// <summary>Sweeps a wheel's box forward along the steer angle; true with the first thing in the way, a stop line's trigger too.</summary>
        public bool GetWheelSweepCollision(ESweepType type, float steerAngle, bool reverse, ref float hitDistance, ref RaycastHit hit)
        {
            var side = type is ESweepType.FL or ESweepType.RL ? -1f : 1f;
            var t = vehicle.transform;
            var dims = vehicle.BoundingBoxDimensions;
            var origin = t.position + t.right * (side * dims.x * 0.5f) + t.forward * ((reverse ? -1f : 1f) * dims.z * 0.5f) + Vector3.up * 0.5f;
            var dir = t.rotation * Quaternion.Euler(0f, steerAngle, 0f) * (reverse ? Vector3.back : Vector3.forward);
            foreach (var h in (RaycastHit[])Physics.SphereCastAll(origin, 0.3f, dir, 3f, -5, QueryTriggerInteraction.Collide))
            {
                if (h.collider.transform.IsChildOf(vehicle.transform)) continue;
                hitDistance = h.distance;
                hit = h;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The road AI's periodic pass: arrival at the path's end, the speed to aim at (the zone's
        /// limit, the room left to brake, what the sensors see) and the steer towards a point ahead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InfrequentUpdate()
        {
            if (!AutoDriving || KinematicMode || path == null || path.vectorPath.Count < 2) return;
            var pts = path.vectorPath;
            var pos = vehicle.transform.position;
            var seg = 0;
            var best = float.MaxValue;
            for (var i = 0; i + 1 < pts.Count; i++)
            {
                var d = Flat(ClosestOnSegment(pts[i], pts[i + 1], pos) - pos).magnitude;
                if (d < best)
                {
                    best = d;
                    seg = i;
                }
            }
            var remaining = Flat(pts[seg + 1] - ClosestOnSegment(pts[seg], pts[seg + 1], pos)).magnitude;
            for (var i = seg + 1; i + 1 < pts.Count; i++) remaining += Flat(pts[i + 1] - pts[i]).magnitude;
            if (remaining < 2.5f)
            {
                var callback = storedNavigationCallback;
                EndDriving();
                callback?.Invoke(ENavigationResult.Complete);
                return;
            }

            var limit = Flags.OverrideSpeed ? Flags.OverriddenSpeed : ZoneLimit(pos) * Flags.SpeedLimitMultiplier;
            targetSpeed = Mathf.Min(limit, Mathf.Sqrt(2f * 3f * Mathf.Max(0f, remaining - 1.5f)) * 3.6f);
            var front = new[] { sensor_FL, sensor_FM, sensor_FR }.Where(s => s != null && s.obstruction != null)
                .Select(s => s.obstructionDistance).DefaultIfEmpty(float.MaxValue).Min();
            if (front < 6f || Time.time - sweepTestFailedTime < 1f) targetSpeed = 0f;
            else if (front < 14f) targetSpeed = Mathf.Min(targetSpeed, (front - 6f) * 2f);

            var lerp = Mathf.Clamp01(Vector3.Dot(pos - pts[seg], pts[seg + 1] - pts[seg]) / Mathf.Max((pts[seg + 1] - pts[seg]).sqrMagnitude, 1e-4f));
            var ahead = PathUtility.GetAheadPoint(path, pos, Mathf.Max(5f, Mathf.Abs(vehicle.Speed_Kmh) / 3.6f), seg, lerp);
            var local = vehicle.transform.InverseTransformPoint(ahead);
            targetSteerAngle_Normalized = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg / Mathf.Max(vehicle.ActualMaxSteeringAngle, 1f), -1f, 1f);
        }

        /// <summary>Each frame: the controls follow the targets, the steer at its follow rate.</summary>
        internal void Apply(float dt)
        {
            if (vehicle == null || !vehicle.overrideControls) return;
            vehicle.steerOverride = Mathf.MoveTowards(vehicle.steerOverride, targetSteerAngle_Normalized, steerTargetFollowRate * dt);
            vehicle.throttleOverride = Mathf.Clamp((targetSpeed - vehicle.Speed_Kmh) / 10f, -1f, 1f);
            vehicle.handbrakeOverride = Mathf.Abs(targetSpeed) < 0.5f && Mathf.Abs(vehicle.Speed_Kmh) < 1f;
        }

        private static float ZoneLimit(Vector3 at)
        {
            foreach (var zone in Vehicles.SpeedZone.speedZones)
                if (zone != null && zone.col != null && zone.col.bounds.Contains(at)) return zone.speed;
            return UnmarkedSpeed;
        }

        private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
        }
    }
}

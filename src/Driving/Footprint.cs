using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;

namespace Yesla.Driving
{
    /// <summary>
    /// Does the car fit where it is going, before it goes.
    /// </summary>
    internal static class Footprint
    {
        /// <summary>
        /// The half wheelbase puts the pivot at the rear axle, and the 1.45 offsets below are that
        /// same half measured from it.
        /// </summary>
        private const float Wheelbase = 2.9f;
        /// <summary>
        /// The sphere radius is taken off each end and side, so the sphere's outer edge lies on the
        /// body plus Margin.
        /// </summary>
        private const float Radius = 0.35f;
        private const float Height = 0.65f;
        private const float Margin = 0.1f;
        private const float Step = 1.0f;
        // How far the road may rise from one sample to the next and still count as road.
        private const float MaxRise = 0.35f;

        /// <summary>
        /// The first thing in the way, however far away: the gap, the side it is on and what it
        /// is.
        /// </summary>
        internal static bool Sweep(
            LandVehicle car, float dir, float reach, out float at, out int side,
            out Collider hit, out string what)
        {
            at = float.MaxValue;
            side = 0;
            hit = null;
            what = string.Empty;

            Transform t = car.transform;
            Transform body = car.HumanoidColliderContainer != null
                ? car.HumanoidColliderContainer.transform : null;
            Vector3 fwd = Flat(t.forward).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            Vector3 size = car.BoundingBoxDimensions;
            Vector3 pos = t.position;
            Vector3 rear = pos - fwd * (Wheelbase * 0.5f);
            float under = Parking.Ground(car, pos);
            rear.y = under;

            // The pitch of the car, so each spot's first road reading starts at its own height.
            Vector3 fore = car.transform.forward;
            // This is rise over horizontal run of the car's forward. The run is floored at Margin
            // (0.1) so a near-vertical forward cannot divide by zero.
            float pitch = fore.y / Mathf.Max(Margin, new Vector2(fore.x, fore.z).magnitude);

            // The leading end of the body in the direction swept, and the trailing end.
            float toFront = dir > 0f
                ? 1.45f + size.z * 0.5f - Radius
                : 1.45f - size.z * 0.5f + Radius;
            float toRear = dir > 0f
                ? 1.45f - size.z * 0.5f + Radius
                : 1.45f + size.z * 0.5f - Radius;
            float lateral = size.x * 0.5f + Margin - Radius;
            Vector3[] spots =
            {
                new(toFront, -lateral, 1f), new(toFront, 0f, 1f), new(toFront, lateral, 1f),
                new(toRear, -lateral, 0f), new(toRear, lateral, 0f)
            };

            float angle = car.CurrentSteerAngle * Mathf.Deg2Rad;
            // The curvature is tan(steer) / wheelbase. For example, 20 degrees gives about 0.364 /
            // 2.9 ≈ 0.126 per metre, a radius of about 8 m. Under 0.01 rad counts as straight.
            float turn = Mathf.Abs(angle) < 0.01f ? 0f : Mathf.Tan(angle) / Wheelbase;

            // Whole steps of at most Step metres, and at least one. For example, a reach of 3.4
            // gives 4 steps of 0.85 m.
            int steps = Mathf.Max(1, Mathf.CeilToInt(reach / Step));
            float[] now = new float[spots.Length];
            for (int k = 0; k < spots.Length; k++)
            {
                now[k] = RoadUnder(car, Place(rear, fwd, right, turn, 0f, spots[k]),
                    under + pitch * (spots[k].x - 1.45f));
            }

            for (int s = 0; s < steps; s++)
            {
                float start = dir * reach * s / steps;
                float end = dir * reach * (s + 1) / steps;
                for (int k = 0; k < spots.Length; k++)
                {
                    Vector3 from = Place(rear, fwd, right, turn, start, spots[k]);
                    Vector3 to = Place(rear, fwd, right, turn, end, spots[k]);

                    // Each step judged against the road the last one stood on, never a
                    // constant.
                    float floor = RoadUnder(car, to, now[k]);
                    from.y = now[k] + Height;
                    to.y = floor + Height;
                    now[k] = floor;

                    var delta = to - from;
                    float length = delta.magnitude;
                    if (length < 0.001f)
                    {
                        continue;
                    }
                    // Layer 2 is left out of the cast.
                    var hits = Physics.SphereCastAll(
                        from, Radius, delta / length, length, ~Physics.IgnoreRaycastLayer,
                        QueryTriggerInteraction.Ignore);
                    for (int h = 0; h < hits.Length; h++)
                    {
                        var cast = hits[h];
                        Collider other = cast.collider;
                        if (other == null)
                        {
                            continue;
                        }
                        Transform owner = other.transform;

                        // The car itself, including its own body as the game defines it.
                        if (owner.IsChildOf(t) || (body != null && owner.IsChildOf(body)))
                        {
                            continue;
                        }
                        // A rider of this car is not something to route around.
                        if (Aboard(other, car))
                        {
                            continue;
                        }
                        // Overlapping at the start is not a distance: only the leading spots
                        // on the first step count it.
                        bool overlapping = cast.distance <= 0f && cast.point == Vector3.zero;
                        if (overlapping && (s > 0 || spots[k].z < 0.5f))
                        {
                            continue;
                        }
                        // Shallow surfaces without a rigidbody count as ground. Moving bodies are
                        // always kept, however flat.
                        if (!overlapping && other.attachedRigidbody == null && cast.normal.y > 0.7f)
                        {
                            // Ground the route drives over, not something in the way.
                            continue;
                        }
                        // Path distance is the distance travelled before this step plus the hit's
                        // share of the step's swept length.
                        float dist = Mathf.Abs(start) + (overlapping ? 0f
                            : cast.distance * Mathf.Abs(end - start) / length);
                        // Nearest wins.
                        if (dist >= at)
                        {
                            continue;
                        }
                        at = dist;
                        side = spots[k].y < -0.01f ? -1 : (spots[k].y > 0.01f ? 1 : 0);
                        hit = other;
                        Transform p = owner.parent;
                        what = (p != null ? p.name + "/" : "") + other.name;
                    }
                }
                // Stops at the first step with any hit, so a nearer hit at a later step is never
                // reached.
                if (hit != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Where a spot on the body is after travelling <paramref name="s"/> along the car's arc.</summary>
        private static Vector3 Place(
            Vector3 rear, Vector3 fwd, Vector3 right, float turn, float s, Vector3 spot)
        {
            Vector3 pivot;
            Vector3 heading;
            if (turn == 0f)
            {
                pivot = rear + fwd * s;
                heading = fwd;
            }
            else
            {
                // An arc the car's own pivot sweeps: x the body's forward, y across it.
                float theta = s * turn;
                // This is the closed form of a circle of radius 1/turn tangent to fwd at the rear.
                // It matches the straight case as turn tends to zero.
                pivot = rear + (fwd * Mathf.Sin(theta) + right * (1f - Mathf.Cos(theta))) / turn;
                heading = fwd * Mathf.Cos(theta) + right * Mathf.Sin(theta);
            }
            Vector3 side = Vector3.Cross(Vector3.up, heading);
            return pivot + heading * spot.x + side * spot.y;
        }

        /// <summary>
        /// The highest road surface under a point, no more than <see cref="MaxRise"/> above
        /// <paramref name="was"/>, or <paramref name="was"/> when there is none.
        /// </summary>
        private static float RoadUnder(LandVehicle car, Vector3 at, float was)
        {
            float ceiling = was + MaxRise;
            // The ray starts just above the ceiling, so surfaces more than MaxRise above the last
            // road are never hit. It reaches 3 m below the last road.
            var hits = Physics.RaycastAll(new Vector3(at.x, ceiling + 0.01f, at.z),
                Vector3.down, MaxRise + 3.0f,
                ~Physics.IgnoreRaycastLayer,
                QueryTriggerInteraction.Ignore);
            float high = float.MinValue;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                Collider c = hit.collider;
                // Not a road section: anything with a Rigidbody, anything steep, or the car itself.
                if (c == null || c.attachedRigidbody != null || hit.normal.y < 0.7f
                    || c.transform.IsChildOf(car.transform))
                {
                    continue;
                }
                if (hit.point.y > high)
                {
                    high = hit.point.y;
                }
            }
            // With no road found, the last height carries on.
            return high > float.MinValue ? high : was;
        }

        internal static bool Aboard(Collider c, LandVehicle car)
        {
            Player owner = c.GetComponentInParent<Player>();
            if (owner == null)
            {
                return false;
            }
            var seat = owner.CurrentVehicle;
            // Only players seated in this very car count.
            return seat != null && seat.gameObject == car.gameObject;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}

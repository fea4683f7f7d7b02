using System;
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;
using UnityEngine;
using Yesla.Phone;
using Yesla.Visual;

namespace Yesla.Vehicle
{
    /// <summary>
    /// The parts of the car that move: the steering wheel turns with the front wheels,
    /// the calipers follow their wheels, the wipers sweep in the rain and the two lids
    /// open on their hinges.  The tail lamps follow the head lamps and the brakes.
    /// </summary>
    internal static class MovingParts
    {
        /// <summary>Prefix of the pivot children in the model.</summary>
        internal const string PivotPrefix = "Yesla_";
        internal const string CaliperName = "YeslaCaliper";
        internal const string FrunkName = "YeslaFrunkInteraction";

        private sealed class Car
        {
            internal LandVehicle Vehicle = null!;
            internal VehicleLights? Lights;
            internal readonly List<Caliper> Calipers = new List<Caliper>();
            internal Transform? Steering, WiperL, WiperR, Bonnet, Boot;
            internal float SteerDir = 1f, WipeLDir = 1f, WipeRDir = 1f, BonnetDir = 1f, BootDir = 1f;
            internal float BonnetT, BootT;
            internal float WipePhase;
            internal bool Wiping;
            internal float Rain;
            internal float NextRain;
            internal bool LoggedBonnet, LoggedBoot, LoggedTail, LoggedReverse;
        }

        private sealed class Caliper
        {
            internal Transform Transform = null!;
            internal Wheel Wheel = null!;
            internal bool Front;
        }

        private const float PoseRange = 80f;
        private static readonly Dictionary<IntPtr, Car?> Cars = new Dictionary<IntPtr, Car?>();
        private static readonly Dictionary<int, Lids> LidState = new Dictionary<int, Lids>();
        private static readonly List<LandVehicle> Yeslas = new List<LandVehicle>();
        private static float _nextList;
        private const float RainPollSeconds = 1f;
        private const float OnAboveKmh = 2f;

        /// <summary>The hinge axis of each part, by part name.</summary>
        internal static readonly Dictionary<string, Vector3> Axes = new Dictionary<string, Vector3>();

        /// <summary>Tunables for the steering wheel, the wipers and the lids.</summary>
        internal static float SteerRatio = 5f, SteerMax = 170f, SteerSign = 1f;
        internal static float WipeSweep = 72f, WipeSign = 1f, WipeSlow = 1.6f, WipeFast = 0.8f;
        internal static float BonnetOpen = 55f, BootOpen = 70f, LidSign = 1f, LidSeconds = 1.2f;

        /// <summary>When set, stands in for the weather so wiping can be proved indoors.</summary>
        internal static bool? RainOverride;

        /// <summary>Opens or closes the named lid of <paramref name="carId"/>.</summary>
        internal static void SetLid(int carId, string which, bool open)
        {
            var lids = LidsOf(carId);
            // An unknown name still creates the car's lid entry through LidsOf before the warning.
            if (which == "frunk") lids.Frunk = open;
            else if (which == "trunk") lids.Trunk = open;
            else { Core.Log.Warning($"[Parts] unknown lid '{which}' for car #{carId}."); return; }
            Core.Log.Msg($"[Parts] car #{carId}: {which} {(open ? "opened" : "closed")} from the phone.");
        }

        /// <summary>
        /// Which lid the car's storage opens at: true -> frunk, false -> trunk.
        /// </summary>
        internal static void SetStorageSide(int carId, bool front)
        {
            LidsOf(carId).StorageFront = front;
            Core.Log.Msg($"[Parts] car #{carId}: storage opened at the {(front ? "frunk" : "trunk")}.");
        }

        /// <summary>True while the named lid is opening or open.</summary>
        internal static bool LidOpen(LandVehicle? car, string which)
        {
            // A car that has never had a lid set reads as closed. The frunk is checked only for
            // "frunk", and any other name reads the trunk.
            if (car == null || !LidState.TryGetValue(Fleet.NetId(car), out var lids)) return false;
            return which == "frunk" ? lids.Frunk : lids.Trunk;
        }

        private sealed class Lids
        {
            internal bool Frunk, Trunk, StorageFront;
        }

        private static Lids LidsOf(int carId)
        {
            // This creates the entry on first use, so callers always get a Lids object for the id.
            if (!LidState.TryGetValue(carId, out var lids)) LidState[carId] = lids = new Lids();
            return lids;
        }

        internal static void LateTick()
        {
            float now = Time.time;
            if (now >= _nextList) RefreshList(now);
            if (Yeslas.Count == 0) return;

            // The cars run on the physics step and this animates their transforms, so it
            // belongs in LateUpdate: after physics and after the game's own per-frame work.
            var cam = Camera.main;
            var camPos = cam != null ? cam.transform.position : Vector3.zero;
            float dt = Time.deltaTime;
            for (int i = 0; i < Yeslas.Count; i++)
            {
                var v = Yeslas[i];
                if (v == null) continue;
                // A null result is cached, so a car without the model is looked up and warned
                // about only once.
                var c = For(v);
                if (c == null) continue;
                MoveLids(c, dt);
                Tail(c);
                ReverseLight(c);
                // Lids, tail lamps and the reverse log update for every car, so their state is
                // correct when the camera comes near. Steering, calipers and wipers are only posed
                // within PoseRange (80 units) of the camera, and distances are compared squared.
                // With no main camera, every car is posed.
                if (cam != null && (v.transform.position - camPos).sqrMagnitude > PoseRange * PoseRange) continue;
                Steer(c);
                Wipe(c, now, dt);
            }
        }

        /// <summary>
        /// Re-reads the fleet every second, not every frame: the vehicles move all day,
        /// the list of them does not.
        /// </summary>
        private static void RefreshList(float now)
        {
            // The list is rebuilt every second. A new Yesla appears within a second, and a removed
            // one drops out by the next rebuild.
            _nextList = now + 1f;
            Yeslas.Clear();
            if (!NetworkSingleton<VehicleManager>.InstanceExists) return;
            var all = NetworkSingleton<VehicleManager>.Instance.AllVehicles;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && YeslaApp.IsYesla(all[i])) Yeslas.Add(all[i]);
        }

        private static Car? For(LandVehicle v)
        {
            // The cache is keyed by the native pointer, and null entries are kept on purpose. The
            // cache is only emptied by Reset, so a car's pivots and calipers are found once.
            if (Cars.TryGetValue(v.Pointer, out var c)) return c;
            c = new Car { Vehicle = v, Lights = v.GetComponent<VehicleLights>() };

            var model = VizScene.FindDeep(v.transform, "YeslaModel");
            if (model == null)
            {
                Core.Log.Warning($"[Parts] {v.VehicleName} has no Yesla model - nothing moves on it.");
                Cars[v.Pointer] = null;
                return null;
            }

            // The pivots are children of the model; each caliper hangs under its wheel.
            c.Steering = model.Find("Yesla_Steering");
            c.WiperL = model.Find("Yesla_Wiper_L");
            c.WiperR = model.Find("Yesla_Wiper_R");
            c.Bonnet = model.Find("Yesla_Bonnet");
            c.Boot = model.Find("Yesla_Boot");

            foreach (var w in v.GetComponentsInChildren<Wheel>(true))
            {
                var cal = w.transform.Find(CaliperName);
                // A wheel counts as front when its local z is positive, meaning it sits ahead of
                // its parent's origin. Only front wheels feed the steering wheel angle.
                if (cal != null) c.Calipers.Add(new Caliper { Transform = cal, Wheel = w, Front = w.transform.localPosition.z > 0f });
            }

            c.SteerDir = TopRight(c.Steering, "Steering");
            c.WipeLDir = Lifts(c.WiperL, "Wiper_L");
            c.WipeRDir = Lifts(c.WiperR, "Wiper_R");
            c.BonnetDir = Lifts(c.Bonnet, "Bonnet");
            c.BootDir = Lifts(c.Boot, "Boot");

            var missing = new List<string>();
            if (c.Steering == null) missing.Add("steering wheel");
            if (c.WiperL == null || c.WiperR == null) missing.Add("wipers");
            if (c.Bonnet == null) missing.Add("bonnet");
            if (c.Boot == null) missing.Add("boot lid");
            if (c.Calipers.Count == 0) missing.Add("calipers");
            if (missing.Count > 0)
                Core.Log.Warning($"[Parts] {v.VehicleName} #{Fleet.NetId(v)} has no {string.Join(", ", missing)} - those stay still.");
            else
                Core.Log.Msg($"[Parts] {v.VehicleName} #{Fleet.NetId(v)}: steering wheel, wipers, both lids and {c.Calipers.Count} calipers found.");

            Cars[v.Pointer] = c;
            return c;
        }

        /// <summary>
        /// Turns the steering wheel as the car turns, and seats each caliper on its
        /// wheel's own model and rotation.
        /// </summary>
        private static void Steer(Car c)
        {
            float angle = 0f;
            foreach (var caliper in c.Calipers)
            {
                if (caliper.Wheel == null || caliper.Wheel.wheelCollider == null || caliper.Wheel.wheelModel == null) continue;
                float steer = caliper.Wheel.wheelCollider.steerAngle;
                // The steering wheel follows whichever front wheel is turned furthest, with its
                // sign kept. This covers cars whose two front wheels steer to different angles.
                if (caliper.Front && Mathf.Abs(steer) > Mathf.Abs(angle)) angle = steer;
                caliper.Transform.position = caliper.Wheel.wheelModel.position;
                // The caliper takes the car's rotation plus the steer angle, but not the wheel's
                // spin, so it turns with the wheel without rolling with it.
                caliper.Transform.rotation = c.Vehicle.transform.rotation * Quaternion.Euler(0f, steer, 0f);
            }

            // The Unity bool check also skips a pivot whose object has been destroyed.
            if (c.Steering && Axes.TryGetValue("Steering", out var axis))
            {
                c.Steering.localRotation = Quaternion.AngleAxis(
                    Mathf.Clamp(angle * SteerRatio, -SteerMax, SteerMax) * SteerSign * c.SteerDir, axis);
            }
        }

        /// <summary>
        /// Sweeps both wipers while it rains over an occupied or moving car and the wiper
        /// pivots are there to sweep.  When wiping stops, the running sweep ends at the
        /// parked spot.
        /// </summary>
        private static void Wipe(Car c, float now, float dt)
        {
            if (c.WiperL == null || c.WiperR == null) return;

            // The weather is polled once a second rather than every frame. The wipers switch on or
            // off only on these polls, and Rain keeps the last value read in between.
            if (now >= c.NextRain)
            {
                c.NextRain = now + RainPollSeconds;
                float rain = RainAt(c.Vehicle);
                // A moving car counts as occupied even when it is empty. The 2 km/h margin keeps
                // the wipers from switching on while a parked car drifts slightly.
                bool occupied = c.Vehicle.IsOccupied || Mathf.Abs(c.Vehicle.Speed_Kmh) > OnAboveKmh;
                bool raining = rain > 0f && !c.Vehicle.IsUnderCover;
                bool on = raining && occupied;
                if (on != c.Wiping)
                    Core.Log.Msg($"[Parts] {c.Vehicle.VehicleName} #{Fleet.NetId(c.Vehicle)} wipers {(on ? $"on (rain {rain:F2})" : $"off ({(!raining ? (c.Vehicle.IsUnderCover ? "under cover" : "no rain") : "car is off")})")}.");
                c.Wiping = on;
                c.Rain = rain;
            }
            // A sweep that is still running keeps going after the wipers turn off, until the phase
            // wraps back to 0. This stops the blades from freezing halfway across the glass.
            if (!c.Wiping && c.WipePhase == 0f)
            {
                return;
            }

            // Each sweep lasts between WipeSlow seconds at no rain and WipeFast seconds at full
            // rain. Rain of 0.5 gives a period of 1.2 seconds with the default values of 1.6 and
            // 0.8.
            float period = Mathf.Lerp(WipeSlow, WipeFast, Mathf.Clamp01(c.Rain));
            c.WipePhase += dt / period;
            // While wiping, the overshoot past 1 carries into the next sweep so the rhythm does
            // not drift. Once wiping stops, the phase snaps to 0, which is the parked spot, and
            // the next frame returns early.
            if (c.WipePhase >= 1f) c.WipePhase = c.Wiping ? c.WipePhase - 1f : 0f;

            // Out and back; the sweep is zero at both ends of the phase, the parked spot.
            float sweep = WipeSweep * (0.5f - 0.5f * Mathf.Cos(c.WipePhase * 2f * Mathf.PI)) * WipeSign;
            if (Axes.TryGetValue("Wiper_L", out var axl))
                c.WiperL.localRotation = Quaternion.AngleAxis(sweep * c.WipeLDir, axl);
            if (Axes.TryGetValue("Wiper_R", out var axr))
                c.WiperR.localRotation = Quaternion.AngleAxis(sweep * c.WipeRDir, axr);
        }

        /// <summary>The rain under this car now, 0..1 — the weather the players see.</summary>
        private static float RainAt(LandVehicle v)
        {
            // The override makes rain either 0 or 1, so an override of true gives the fastest
            // wipe.
            if (RainOverride.HasValue) return RainOverride.Value ? 1f : 0f;
            // After one failure the weather is no longer read until Reset. This keeps the same
            // exception from being logged every second for every car.
            if (_rainBroken) return 0f;
            try
            {
                if (!NetworkSingleton<EnvironmentManager>.InstanceExists) return 0f;
                var env = NetworkSingleton<EnvironmentManager>.Instance;
                // The weather profile is only asked for where a weather volume is active.
                if (!env.HasActiveWeatherVolumes()) return 0f;
                var profile = env.GetWeatherProfileFromPosition(v.transform.position);
                return profile != null && profile.Conditions != null ? profile.Conditions.Rainy : 0f;
            }
            catch (Exception e)
            {
                _rainBroken = true;
                Core.Log.Error($"[Parts] reading the weather failed, the wipers stay still from now on: {e.Message}");
                return 0f;
            }
        }
        private static bool _rainBroken;

        /// <summary>
        /// Opens each lid on its own hinge and eases it there.  A lid opens when the phone
        /// opened it, or when the storage is open at its side (the frunk on
        /// <see cref="Lids.StorageFront"/>, otherwise the trunk).
        /// </summary>
        private static void MoveLids(Car c, float dt)
        {
            LidState.TryGetValue(Fleet.NetId(c.Vehicle), out var lids);
            bool stored = c.Vehicle.Storage != null && c.Vehicle.Storage.IsOpened;
            bool frontStorage = lids != null && lids.StorageFront;
            // Either source can hold a lid open. While the storage is open, the phone cannot close
            // the lid on the storage side.
            bool frunk = (lids != null && lids.Frunk) || (stored && frontStorage);
            bool trunk = (lids != null && lids.Trunk) || (stored && !frontStorage);

            // LidSeconds is floored at 0.05 so a zero or negative setting cannot divide by zero or
            // reverse the motion. The value is the full open or close time in seconds.
            float rate = dt / Mathf.Max(0.05f, LidSeconds);
            c.BonnetT = Mathf.MoveTowards(c.BonnetT, frunk ? 1f : 0f, rate);
            c.BootT = Mathf.MoveTowards(c.BootT, trunk ? 1f : 0f, rate);
            if (frunk != c.LoggedBonnet) { c.LoggedBonnet = frunk; Core.Log.Msg($"[Parts] {c.Vehicle.VehicleName} #{Fleet.NetId(c.Vehicle)} bonnet {(frunk ? "opens" : "closes")}."); }
            if (trunk != c.LoggedBoot) { c.LoggedBoot = trunk; Core.Log.Msg($"[Parts] {c.Vehicle.VehicleName} #{Fleet.NetId(c.Vehicle)} boot {(trunk ? "opens" : "closes")}."); }

            Pose(c.Bonnet, "Bonnet", BonnetOpen * Ease(c.BonnetT) * c.BonnetDir);
            Pose(c.Boot, "Boot", BootOpen * Ease(c.BootT) * c.BootDir);
        }

        /// <summary>
        /// This is smoothstep: 0 and 1 map to themselves with zero slope at both ends, and 0.5
        /// stays 0.5. The lid starts and stops gently.
        /// </summary>
        private static float Ease(float t) { return t * t * (3f - 2f * t); }

        private static void Pose(Transform? pivot, string part, float degrees)
        {
            if (!pivot || !Axes.TryGetValue(part, out var axis)) return;
            pivot.localRotation = Quaternion.AngleAxis(degrees * LidSign, axis);
        }

        /// <summary>
        /// Lamps glow while the head lamps are on and the brakes are off.  Otherwise the
        /// brake meshes that carry the tail material go back to the off material, unless
        /// the brakes are applied.
        /// </summary>
        private static void Tail(Car c)
        {
            var lights = c.Lights;
            if (lights == null || YeslaBody.TailMat == null || lights.brakeLightMeshes == null || lights.brakeLightMeshes.Length == 0) return;
            bool on = lights.HeadlightsOn && !c.Vehicle.BrakesApplied;
            if (on != c.LoggedTail) { c.LoggedTail = on; Core.Log.Msg($"[Parts] {c.Vehicle.VehicleName} #{Fleet.NetId(c.Vehicle)} tail lamps {(on ? "on" : "off")}."); }
            // A null material means the brakes are applied with the tail lamps off. The brake
            // lights are then left untouched.
            var mat = on ? YeslaBody.TailMat : (c.Vehicle.BrakesApplied ? null : lights.brakeLightMat_Off);
            if (mat == null) return;
            var meshes = lights.brakeLightMeshes;
            for (int i = 0; i < meshes.Length; i++)
                if (meshes[i] != null && meshes[i].sharedMaterial != mat)
                    if (on || meshes[i].sharedMaterial == YeslaBody.TailMat)
                        meshes[i].sharedMaterial = mat;
        }

        /// <summary>
        /// Logs when the first reverse light source of the car turns on or off.
        /// </summary>
        private static void ReverseLight(Car c)
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Light>? lights =
                c.Lights != null ? c.Lights.reverseLightSources : null;
            if (lights == null || lights.Length == 0 || lights[0] == null) return;
            bool on = lights[0]!.enabled;
            if (on == c.LoggedReverse) return;
            c.LoggedReverse = on;
            Core.Log.Msg($"[Parts] {c.Vehicle.VehicleName} #{Fleet.NetId(c.Vehicle)} reverse light {(on ? "on" : "off")}.");
        }

        // --- Figuring out the hinge axes -------------------------------------

        /// <summary>Direction sign that lifts the centre of the part's meshes as it turns.</summary>
        private static float Lifts(Transform? pivot, string part)
        {
            if (!Centre(pivot, out var c) || !Axes.TryGetValue(part, out var axis)) return 1f;
            // The sign is tested by turning the mesh centre 10° and checking whether it rises. If
            // there is no mesh or no axis, the sign falls back to 1.
            return (Quaternion.AngleAxis(10f, axis) * c).y >= c.y ? 1f : -1f;
        }

        /// <summary>Direction sign for the steering wheel: the one that moves the top of it to the right.</summary>
        private static float TopRight(Transform? pivot, string part)
        {
            if (!pivot || !Axes.TryGetValue(part, out var axis)) return 1f;
            // The top point is up projected onto the plane of the wheel, at 0.18 from the hub.
            // Only its direction matters for the sign test. If the axis is vertical, the
            // projection is zero and the result is 1.
            var top = Vector3.ProjectOnPlane(Vector3.up, axis).normalized * 0.18f;
            return (Quaternion.AngleAxis(10f, axis) * top).x >= top.x ? 1f : -1f;
        }

        private static bool Centre(Transform? pivot, out Vector3 centre)
        {
            centre = Vector3.zero;
            if (pivot == null) return false;
            int n = 0;
            foreach (var mf in pivot.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                // Mesh bounds centres are in each mesh's own space, and the average is used as an
                // approximate pivot-space centre.
                centre += mf.sharedMesh.bounds.center;
                n++;
            }
            if (n == 0) return false;
            centre /= n;
            return true;
        }

        // --- Diagnostics and state -------------------------------------------

        /// <summary>What the rig can see of one car, in words.</summary>
        internal static string Describe(LandVehicle? v)
        {
            if (v == null) return "no Yesla";
            var c = For(v);
            if (c == null) return $"{v.VehicleName} has no Yesla model";
            var sb = new StringBuilder();
            foreach (var caliper in c.Calipers)
                sb.Append(caliper.Wheel.name).Append(" steer ").Append(caliper.Wheel.wheelCollider != null ? caliper.Wheel.wheelCollider.steerAngle.ToString("F1") : "-").Append("; ");
            string Rot(Transform? t) => t ? t.localEulerAngles.ToString("F0") : "-";
            sb.Append("wheel ").Append(Rot(c.Steering)).Append(" dir ").Append(c.SteerDir).Append(" | wipers ").Append(c.Wiping ? "on" : "off").Append(" L ").Append(Rot(c.WiperL)).Append(" R ").Append(Rot(c.WiperR))
              .Append(" | bonnet ").Append(c.BonnetT.ToString("F2")).Append(' ').Append(Rot(c.Bonnet)).Append(" boot ").Append(c.BootT.ToString("F2")).Append(' ').Append(Rot(c.Boot))
              .Append(" | tail ").Append(c.LoggedTail ? "on" : "off").Append(" | reverse light ").Append(c.LoggedReverse ? "on" : "off");
            return sb.ToString();
        }

        internal static void Reset()
        {
            Cars.Clear();
            // Every cached Car is dropped here. Pivots, calipers and direction signs are found
            // again for the new scene's vehicles.
            LidState.Clear();    // a fresh load starts with every lid shut
            Yeslas.Clear();
            _nextList = 0f;
            // This re-arms weather reading after an earlier failure.
            _rainBroken = false;
            RainOverride = null;
        }
    }
}

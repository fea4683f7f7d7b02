using System;

using UnityEngine;

using HarmonyLib;
using MelonLoader;

using static Yesla.Core;

using LandVehicle = Il2CppScheduleOne.Vehicles.LandVehicle;
using VehicleManager = Il2CppScheduleOne.Vehicles.VehicleManager;

namespace Yesla.Vehicle
{
    /// <summary>
    /// The Yesla Model 3 as a vanilla vehicle type: a clone of the Hounddog
    /// under its own vehicle code, added to the game's
    /// <c>VehicleManager</c> prefab list and to FishNet's spawnable prefabs,
    /// so it can be bought, saved and spawned like any other vehicle.
    /// The clone gets the Yesla body (<see cref="YeslaBody"/>), an electric
    /// motor curve and the electric drive sound (<see cref="YeslaSound"/>).
    /// </summary>
    internal static class YeslaVehicleType
    {
        /// <summary>Catalogue code and display name.</summary>
        internal const string Code = "yesla_model3";
        internal const string Name = "Yesla Model 3";

        /// <summary>Asking price.</summary>
        internal const float Price = 60000f;

        /// <summary>The car's top speed.</summary>
        internal const float TopSpeed = 65f;

        /// <summary>The donor vehicle's code.</summary>
        private const string DonorCode = "hounddog";

        /// <summary>The built prefab, made on first registration and reused on
        /// every later one.</summary>
        private static GameObject _prefab;

        /// <summary>The built Yesla prefab's vehicle, or null before it is built.</summary>
        internal static LandVehicle Prefab =>
            _prefab != null ? _prefab.GetComponent<LandVehicle>() : null;

        /// <summary>
        /// Adds the Yesla Model 3 to <paramref name="manager"/>'s prefab list
        /// if it is not already there, after making sure FishNet knows the
        /// prefab.
        /// </summary>
        internal static void Register(VehicleManager manager)
        {
            if (manager == null)
            {
                Log.Error("[VehicleType] no VehicleManager - the Yesla Model 3 is not registered.");
                return;
            }

            // The build only runs while _prefab is null. A failed build leaves it null, so the
            // next manager's Awake tries again.
            if (_prefab == null && !Build(manager))
            {
                return;
            }

            LandVehicle lv = _prefab.GetComponent<LandVehicle>();

            // FishNet first: a vehicle whose prefab FishNet does not know
            // cannot be spawned in co-op.
            if (!RegisterWithFishNet(_prefab.GetComponent<Il2CppFishNet.Object.NetworkObject>()))
            {
                return;
            }

            // Matched on the native Pointer, so two wrappers of one object count as the same
            // prefab.
            var prefabs = manager.VehiclePrefabs;
            for (int i = 0; i < prefabs.Count; i++)
            {
                if (prefabs[i] != null && prefabs[i].Pointer == lv.Pointer)
                {
                    Log.Msg($"[VehicleType] '{Code}' already in this VehicleManager.");
                    return;
                }
            }

            // Appended last, so the vanilla indices stay as they were.
            prefabs.Add(lv);

            // Index Count - 1 is the entry just appended.
            Il2CppFishNet.Object.NetworkObject nob = _prefab.GetComponent<Il2CppFishNet.Object.NetworkObject>();
            Log.Msg($"[VehicleType] registered '{Code}' ({Name}, ${Price:N0}, top speed "
                + $"{TopSpeed}) as vehicle prefab #{prefabs.Count - 1}, FishNet prefab id "
                + $"{nob.PrefabId} in collection {nob.SpawnableCollectionId}.");
        }

        private static bool Build(VehicleManager manager)
        {
            // The donor is taken from whichever manager first reaches the build.
            LandVehicle prefab = manager.GetVehiclePrefab(DonorCode);
            if (prefab == null)
            {
                Log.Error($"[VehicleType] donor '{DonorCode}' not found - the Yesla Model 3 is not registered.");
                return false;
            }

            // The clone is made under an inactive parent, so it does not
            // wake up before it is rebuilt.
            var staging = new GameObject("Yesla_InactiveStaging");
            staging.SetActive(false);
            GameObject clone;
            try
            {
                // Instantiated with worldPositionStays false, under the inactive parent, so its
                // components do not run Awake or OnEnable yet.
                clone = UnityEngine.Object.Instantiate(prefab.gameObject, staging.transform, false);
                // The clone is switched off itself before it leaves the inactive parent, so it
                // stays asleep once detached.
                clone.SetActive(false);
                // Detached because destroying the staging parent would take its children with it.
                // DontDestroyOnLoad below also needs a root object.
                clone.transform.SetParent(null, false);
            }
            finally
            {
                // Always remove the scratch parent.
                UnityEngine.Object.DestroyImmediate(staging);
            }
            clone.name = "YeslaModel3";
            // The template is parked far below the scene, out of view.
            clone.transform.position = new Vector3(0, -100f, 0);
            // The template outlives scene loads, so every later manager reuses this one build.
            UnityEngine.Object.DontDestroyOnLoad(clone);

            LandVehicle lv = clone.GetComponent<LandVehicle>();
            lv.vehicleCode = Code;
            lv.vehicleName = Name;
            lv.vehiclePrice = Price;
            lv.TopSpeed = TopSpeed;
            // The drive is set before the body, so a body failure below never undoes it.
            ElectricDrive(lv);

            try
            {
                // A body failure only costs the look; the prefab is still kept and registered.
                if (!YeslaBody.Apply(clone))
                {
                    Log.Error("[VehicleType] the Yesla body could not be built - the car keeps the donor look.");
                }
            }
            catch (Exception e)
            {
                Log.Error($"[VehicleType] the Yesla body failed, the car keeps the donor look: {e}");
            }

            if (lv.Color != null)
            {
                lv.Color.DefaultColor = Il2CppScheduleOne.Vehicles.Modification.EVehicleColor.White;
            }
            else
            {
                Log.Error("[VehicleType] the clone has no VehicleColor - a new Yesla keeps the donor's colour.");
            }

            try
            {
                // A false result only means some sources kept the donor clip; the build goes on.
                YeslaSound.Apply(clone);
            }
            catch (Exception e)
            {
                Log.Error($"[VehicleType] the electric drive sound failed, the car keeps the donor engine: {e}");
            }

            // Set only at the very end, so the prefab is published only after all steps above have
            // run.
            _prefab = clone;
            Log.Msg($"[VehicleType] built the '{Code}' prefab from '{DonorCode}'.");
            return true;
        }

        /// <summary>
        /// Replaces the donor's motor torque curve with <see cref="MotorCurve"/>.
        /// </summary>
        private static void ElectricDrive(LandVehicle lv)
        {
            // Torque goes from 560 at speed 0 down to 0 at 135; 50, 80, 100 and 120 give 540, 470,
            // 380 and 250.
            var torque = new AnimationCurve();
            foreach ((float speed, float value) in MotorCurve)
            {
                torque.AddKey(speed, value);
            }

            lv.motorTorque = torque;
            Log.Msg("[VehicleType] electric drive: motor curve "
                + string.Join(", ", Array.ConvertAll(MotorCurve, k => $"{k.X}:{k.Y}"))
                + $", gearing {lv.diffGearing}.");
        }

        /// <summary>
        /// Adds the prefab to FishNet's spawnable prefabs unless it is already
        /// there. Returns false when it cannot be spawned in co-op.
        /// </summary>
        private static bool RegisterWithFishNet(Il2CppFishNet.Object.NetworkObject nob)
        {
            if (nob == null)
            {
                Log.Error("[VehicleType] the clone has no NetworkObject - cannot spawn it in co-op.");
                return false;
            }

            Il2CppFishNet.Managing.Object.PrefabObjects spawnables =
                Il2CppFishNet.InstanceFinder.NetworkManager?.SpawnablePrefabs;
            if (spawnables == null)
            {
                Log.Error("[VehicleType] FishNet's SpawnablePrefabs is not available yet - the Yesla Model 3 is not registered.");
                return false;
            }

            int count = spawnables.GetObjectCount();
            for (int i = 0; i < count; i++)
            {
                Il2CppFishNet.Object.NetworkObject known = spawnables.GetObject(true, i);
                if (known != null && known.Pointer == nob.Pointer)
                {
                    // An already known prefab is not added twice, so repeated registrations leave
                    // the collection as it is.
                    return true;
                }
            }

            spawnables.AddObject(nob, false);
            Log.Msg($"[VehicleType] added to FishNet's spawnable prefabs at index {count}.");
            return true;
        }

        /// <summary>
        /// The motor torque curve: speed against torque, falling to zero at
        /// the top of the band.
        /// </summary>
        private static readonly (float X, float Y)[] MotorCurve =
        {
            (0f, 560f),
            (50f, 540f),
            (80f, 470f),
            (100f, 380f),
            (120f, 250f),
            (135f, 0f),
        };

        /// <summary>
        /// This runs as a Harmony postfix, after each VehicleManager's own Awake has run.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(VehicleManager), "Awake")]
        private static class RegisterOnAwake
        {
            /// <summary>
            /// Registers the Yesla with every VehicleManager as it wakes.
            /// Register is idempotent - a manager that already has it is left
            /// as it is.
            /// </summary>
            private static void Postfix(VehicleManager __instance)
            {
                // The exception is logged, not rethrown, so a failure here does not escape into
                // the game's Awake.
                try
                {
                    YeslaVehicleType.Register(__instance);
                }
                catch (Exception e)
                {
                    Log.Error($"[VehicleType] registration failed: {e}");
                }
            }
        }
    }
}

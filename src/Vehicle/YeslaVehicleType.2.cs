using System;
using System.Linq;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using HarmonyLib;
using UnityEngine;
using MelonLoader;
using Il2CppFishNet.Object;
using Il2CppFishNet.Managing.Object;
using Object = UnityEngine.Object;

namespace Yesla.Vehicle
{
    // adds a new vehicle type to the game: a clone of the HoundDog (code
    // "hounddog") with its own code, name, price, top speed, motor curve,
    // body and electric sound. Nothing about the stock vehicles changes.
    // The clone is a template, kept inactive; it is added to the running
    // VehicleManager's prefabs and to FishNet's spawnable prefabs.
    static class YeslaVehicleType
    {
        internal const string Code = "yesla_model3";
        internal const string Name = "Yesla Model 3";
        internal const float Price = 60_000f;
        internal const float TopSpeed = 65f;

        const string DonorCode = "hounddog";

        // motor torque over speed
        static readonly (float, float)[] MotorCurve =
        {
            (0f, 560f),
            (50f, 540f),
            (80f, 470f),
            (100f, 380f),
            (120f, 250f),
            (135f, 0f),
        };

        // the built template, kept across VehicleManager wake-ups
        static GameObject _prefab;

        // the LandVehicle of the inactive template
        internal static LandVehicle Prefab =>
            _prefab != null ? _prefab.GetComponent<LandVehicle>() : null;

        // builds the Yesla prefab from the HoundDog clone (later runs reuse
        // it) and hands it to the running VehicleManager
        internal static void Register(VehicleManager manager)
        {
            if (manager == null)
            {
                Core.Log.Error("[VehicleType] no VehicleManager - the Yesla Model 3 is not registered.");
                return;
            }

            // the manager may wake again; the prefab is built once
            if (_prefab == null && !Build(manager)) return;
            var lv = _prefab.GetComponent<LandVehicle>();
            // FishNet must know the prefab before the manager lists it; if FishNet is not ready,
            // nothing is added to the manager this time.
            if (!RegisterWithFishNet(_prefab.GetComponent<NetworkObject>())) return;
            var list = manager.VehiclePrefabs;
            // Compared by native pointer, since the managed wrappers of one object can differ; a
            // second Awake on the same list adds no duplicate.
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].Pointer == lv.Pointer)
                { Core.Log.Msg("[VehicleType] '" + Code + "' already in this VehicleManager."); return; }
            list.Add(lv);
            var nob = _prefab.GetComponent<NetworkObject>();
            Core.Log.Msg("[VehicleType] registered '" + Code + "' (" + Name + ", $" + Price.ToString("N0") + ", top speed " + TopSpeed + ") as vehicle prefab #" + (list.Count - 1) + ", FishNet prefab id " + nob.PrefabId + " in collection " + nob.SpawnableCollectionId + ".");
        }

        static bool Build(VehicleManager manager)
        {
            // Returns null when the manager holds no prefab with this code; the clone then waits
            // for a later Awake.
            var donor = manager.GetVehiclePrefab(DonorCode);
            if (donor == null)
            {
                Core.Log.Error("[VehicleType] donor '" + DonorCode + "' not found - the Yesla Model 3 is not registered.");
                return false;
            }

            // staging: cloning under a disabled holder keeps the instance
            // from waking before it is a template
            var holder = new GameObject("Yesla_InactiveStaging");
            holder.SetActive(false);
            GameObject go;
            try
            {
                // Instantiated inactive under the holder, so the clone's Awake and OnEnable do not
                // run.
                go = Object.Instantiate(donor.gameObject, holder.transform, false);
                // The clone must stay inactive on its own before the holder goes, or unparenting
                // it would wake it.
                go.SetActive(false);
                go.transform.SetParent(null, false);
            }
            finally
            {
                // Runs even if Instantiate throws, so no staging object is left in the scene.
                Object.DestroyImmediate(holder);
            }
            go.name = "YeslaModel3";

            // the template is parked under the map
            go.transform.position = new Vector3(0f, -100f, 0f);
            // The template must outlive scene loads, because later VehicleManager wake-ups reuse
            // it.
            Object.DontDestroyOnLoad(go);

            var lv = go.GetComponent<LandVehicle>();
            lv.vehicleCode = Code;
            lv.vehicleName = Name;
            lv.vehiclePrice = Price;
            lv.TopSpeed = TopSpeed;
            // The drive is set before the body, so a body failure still leaves a car with the new
            // curve.
            ElectricDrive(lv);

            // a body that could not be built leaves the donor look
            try { if (!YeslaBody.Apply(go)) Core.Log.Error("[VehicleType] the Yesla body could not be built - the car keeps the donor look."); }
            catch (Exception e) { Core.Log.Error("[VehicleType] the Yesla body failed, the car keeps the donor look: " + e); }

            if (lv.Color != null)
            {
                // Only the default colour changes; the donor's colour library stays as it is.
                lv.Color.DefaultColor = EVehicleColor.White;
            }
            else
                Core.Log.Error("[VehicleType] the clone has no VehicleColor - a new Yesla keeps the donor's colour.");

            // A sound failure is logged and the car keeps the donor engine; the template is still
            // registered.
            try { YeslaSound.Apply(go); }
            catch (Exception e) { Core.Log.Error("[VehicleType] the electric drive sound failed, the car keeps the donor engine: " + e); }

            _prefab = go;
            Core.Log.Msg("[VehicleType] built the '" + Code + "' prefab from '" + DonorCode + "'.");
            return true;
        }

        // the Yesla's drive: its own torque curve in place of the donor's
        static void ElectricDrive(LandVehicle lv)
        {
            var curve = new AnimationCurve();
            // The keys go in the array's order, from 0 to 135; torque falls to zero at 135.
            foreach (var (x, y) in MotorCurve) curve.AddKey(x, y);
            lv.motorTorque = curve;
            Core.Log.Msg("[VehicleType] electric drive: motor curve "
                         + string.Join(", ", Array.ConvertAll(MotorCurve, k => k.Item1 + ":" + k.Item2))
                         + ", gearing " + lv.diffGearing + ".");
        }

        // the clone joins FishNet's spawnable prefab list, once
        static bool RegisterWithFishNet(NetworkObject nob)
        {
            if (nob == null)
            { Core.Log.Error("[VehicleType] the clone has no NetworkObject - cannot spawn it in co-op."); return false; }
            var sp = Il2CppFishNet.InstanceFinder.NetworkManager?.SpawnablePrefabs;
            if (sp == null)
            {
                Core.Log.Error("[VehicleType] FishNet's SpawnablePrefabs is not available yet - the Yesla Model 3 is not registered.");
                return false;
            }
            int count = sp.GetObjectCount();
            for (int i = 0; i < count; i++)
            {
                var o = sp.GetObject(true, i);
                // Already listed, so nothing is added; this keeps repeated registration from
                // growing FishNet's list.
                if (o != null && o.Pointer == nob.Pointer) return true;
            }
            // The new entry lands at index count, the list's length before the add.
            sp.AddObject(nob, false);
            Core.Log.Msg("[VehicleType] added to FishNet's spawnable prefabs at index " + count + ".");
            return true;
        }

        // registers the type after each VehicleManager.Awake; the clone is
        // built on the first call, and Register skips a duplicate entry
        [HarmonyPatch(typeof(VehicleManager), "Awake")]
        static class RegisterOnAwake
        {
            static void Postfix(VehicleManager __instance)
            {
                // An exception is caught here so the game's VehicleManager.Awake still completes.
                try { Register(__instance); }
                catch (Exception e) { Core.Log.Error("[VehicleType] registration failed: " + e); }
            }
        }
    }
}

// Stand-in for the game's vehicles: the land vehicle with its parts, lights, paint, seats and sound,
// the vehicle manager with its prefabs, and the chase camera. How a vehicle moves is the host
// world's (stubs/Game/World.cs).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles.AI;
using Il2CppScheduleOne.Vehicles.Modification;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    /// <summary>
    /// Imitates the game's vehicles, which World builds as prefabs and drives each frame.
    /// LandVehicle only holds state: World.Move reads its throttle, steer and handbrake overrides,
    /// or the local player's input when that player sits in a driver seat. Move then writes
    /// CurrentSteerAngle, BrakesApplied and the Rigidbody velocity that Speed_Kmh reads back.
    /// OverrideMaxSteerAngle sets a steering limit, and any negative limit, as ResetMaxSteerAngle
    /// stores, falls back to MaxSteeringAngle. SendOwnedColor hands paint to
    /// VehicleColor.ApplyColor, which looks the colour up in the VehicleColors library and gives
    /// each body mesh a painted copy of its material, skipping unknown colours and bad material
    /// indices. VehicleManager spawns prefabs by code and records each spawn in AllVehicles, which
    /// World saves and moves.
    /// </summary>
    public enum EParkingAlignment { FrontToKerb, RearToKerb }

    public class LandVehicle : NetworkBehaviour
    {
        public string vehicleCode = "";
        public string vehicleName = "";
        public float vehiclePrice;
        public float TopSpeed = 60f;
        public AnimationCurve motorTorque = new();
        public float diffGearing = 1f;
        public bool overrideControls;
        public float throttleOverride;
        public float steerOverride;
        public bool handbrakeOverride;
        public float timeOnLastOccupied;
        public VehicleLights lights;
        public GameObject vehicleModel;
        public VehicleColor Color;
        public BoxCollider boundingBox;
        public InteractableObject intObj;
        public StorageEntity Storage;
        public Transform HumanoidColliderContainer;
        public Il2CppReferenceArray<VehicleSeat> Seats = new(0);
        public VehicleAgent Agent;
        public Rigidbody Rb;
        public float MaxSteeringAngle = 35f;
        private float _steerLimit = -1f;

        public string VehicleName => vehicleName;
        public string VehicleCode => vehicleCode;
        public Guid GUID { get; internal set; } = Guid.NewGuid();
        public bool IsPlayerOwned { get; internal set; }
        public EVehicleColor OwnedColor { get; internal set; } = EVehicleColor.White;
        public bool IsUnderCover { get; internal set; }
        public bool BrakesApplied { get; internal set; }
        public float CurrentSteerAngle { get; internal set; }
        public VehicleState State { get; } = new();
        public float ActualMaxSteeringAngle => _steerLimit >= 0f ? _steerLimit : MaxSteeringAngle;
        public bool IsOccupied => Seats.Any(s => s != null && s.Occupant != null);
        public float Speed_Kmh => Rb == null ? 0f : Vector3.Dot(Rb.velocity, transform.forward) * 3.6f;
        public bool LocalPlayerIsInVehicle => Player.Local != null && ReferenceEquals(Player.Local.CurrentVehicle?.gameObject, gameObject);
        public bool LocalPlayerIsDriver => LocalPlayerIsInVehicle && Player.Local.CurrentVehicleSeat != null && Player.Local.CurrentVehicleSeat.isDriverSeat;

        public Vector3 BoundingBoxDimensions =>
            boundingBox == null ? new Vector3(2f, 1.5f, 4.5f) : Vector3.Scale(boundingBox.size, boundingBox.transform.lossyScale);

        public void OverrideMaxSteerAngle(float maxAngle) => _steerLimit = maxAngle;
        public void ResetMaxSteerAngle() => _steerLimit = -1f;

        public void SendOwnedColor(EVehicleColor color)
        {
            OwnedColor = color;
            Color?.ApplyColor(color);
        }

        /// <summary>
        /// Where the car stands when parked against the point, which faces the kerb: half its
        /// length out from it, facing the kerb or facing away.
        /// </summary>
        public Il2CppSystem.Tuple<Vector3, Quaternion> GetAlignmentTransform(Transform t, EParkingAlignment type)
        {
            var rotation = Quaternion.LookRotation(type == EParkingAlignment.FrontToKerb ? t.forward : -t.forward);
            var position = t.position - t.forward * (BoundingBoxDimensions.z * 0.5f);
            return new Il2CppSystem.Tuple<Vector3, Quaternion>(position, rotation);
        }

        /// <summary>The player looks at the car: the interaction prompt shows "Enter".</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hovered()
        {
            if (intObj == null) return;
            intObj.SetMessage(IsOccupied && Seats.All(s => s.Occupant != null) ? "Full" : "Enter");
            intObj.SetInteractableState(InteractableObject.EInteractableState.Default);
        }

        /// <summary>The player uses the car: they get into the driver seat, or the first free one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interacted()
        {
            var player = Player.Local;
            var seat = Seats.FirstOrDefault(s => s.isDriverSeat && s.Occupant == null) ?? Seats.FirstOrDefault(s => s.Occupant == null);
            if (player == null || seat == null) return;
            player.EnterVehicle(this, seat);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision) { }

        public class VehicleState
        {
            public bool IsAcceptingInput { get; internal set; } = true;
        }
    }

    public class VehicleSeat : MonoBehaviour
    {
        public bool isDriverSeat;
        public Player Occupant { get; internal set; }
    }

    public class Wheel : MonoBehaviour
    {
        public WheelCollider wheelCollider;
        public Transform wheelModel;
    }

    public class VehicleLights : MonoBehaviour
    {
        private bool _headlightsOn;

        /// <summary>Switching the headlights swaps the head lamps' material and the beams.</summary>
        public bool HeadlightsOn
        {
            get => _headlightsOn;
            set
            {
                _headlightsOn = value;
                foreach (var lamp in headLightMeshes) if (lamp != null) lamp.sharedMaterial = value ? headlightMat_On : headLightMat_Off;
                foreach (var beam in GetComponentsInChildren<Light>(true)) if (beam.type == LightType.Spot && beam.name.StartsWith("Headlight")) beam.enabled = value;
            }
        }

        public MeshRenderer[] headLightMeshes = Array.Empty<MeshRenderer>();
        public Material headLightMat_Off;
        public Material headlightMat_On;
        public MeshRenderer[] brakeLightMeshes = Array.Empty<MeshRenderer>();
        public Material brakeLightMat_Off;
        public Material brakeLightMat_On;
        public bool hasReverseLights;
        public MeshRenderer[] reverseLightMeshes = Array.Empty<MeshRenderer>();
        public Material reverseLightMat_Off;
        public Material reverseLightMat_On;
        public Light[] reverseLightSources = Array.Empty<Light>();
    }

    public class VehicleColor : MonoBehaviour
    {
        public EVehicleColor DefaultColor = EVehicleColor.White;
        public Il2CppReferenceArray<BodyMesh> BodyMeshes = new(0);

        /// <summary>Paints every body mesh in the colour's material colour.</summary>
        internal void ApplyColor(EVehicleColor color)
        {
            var data = Singleton<VehicleColors>.Instance?.colorLibrary.FirstOrDefault(c => c.color == color);
            if (data == null) return;
            foreach (var body in BodyMeshes)
            {
                if (body?.Renderer == null) continue;
                var mats = body.Renderer.sharedMaterials;
                if (body.MaterialIndex < 0 || body.MaterialIndex >= mats.Length || mats[body.MaterialIndex] == null) continue;
                var painted = new Material(mats[body.MaterialIndex]) { color = data.MaterialColor };
                mats[body.MaterialIndex] = painted;
                body.Renderer.sharedMaterials = mats;
            }
        }

        public class BodyMesh
        {
            public MeshRenderer Renderer;
            public int MaterialIndex;
        }
    }

    public class VehicleManager : NetworkSingleton<VehicleManager>
    {
        public Il2CppSystem.Collections.Generic.List<LandVehicle> AllVehicles = new();
        public Il2CppSystem.Collections.Generic.List<LandVehicle> VehiclePrefabs = new();

        public LandVehicle GetVehiclePrefab(string vehicleCode) => VehiclePrefabs.FirstOrDefault(p => p != null && p.vehicleCode == vehicleCode);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }

        /// <summary>Spawns a copy of the prefab, registered and networked.</summary>
        public LandVehicle SpawnVehicle(string vehicleCode, Vector3 position, Quaternion rotation, bool playerOwned)
        {
            var prefab = GetVehiclePrefab(vehicleCode);
            if (prefab == null) return null;
            var car = Instantiate(prefab.gameObject, position, rotation).GetComponent<LandVehicle>();
            car.gameObject.SetActive(true);
            car.GUID = Guid.NewGuid();
            car.IsPlayerOwned = playerOwned;
            car.NetworkObject?.Spawned();
            AllVehicles.Add(car);
            return car;
        }
    }

    public class VehicleCamera : MonoBehaviour
    {
        public LandVehicle vehicle;

        /// <summary>The chase camera: behind and above the car, looking at it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            var cam = PlayerCamera.Instance?.Camera;
            if (vehicle == null || cam == null) return;
            var t = vehicle.transform;
            cam.transform.position = t.position - t.forward * 6f + Vector3.up * 2.5f;
            cam.transform.rotation = Quaternion.LookRotation(t.position + Vector3.up - cam.transform.position);
        }
    }

    public class VehicleObstacle : MonoBehaviour
    {
        public enum EObstacleType { Generic, TrafficLight }

        public EObstacleType type;
        public bool twoSided;
        public Collider col;
    }

    public class SpeedZone : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<SpeedZone> speedZones = new();

        public Collider col;
        public float speed = 50f;
    }
}

namespace Il2CppScheduleOne.Vehicles.Sound
{
    public class VehicleSound : MonoBehaviour
    {
        public Audio.AudioSourceController EngineLoopSource;
        public Audio.AudioSourceController EngineIdleSource;
        public Audio.AudioSourceController EngineStartSource;
        public AnimationCurve EngineLoopPitchCurve = new();
        public AnimationCurve EngineLoopVolumeCurve = new();
    }
}

namespace Il2CppScheduleOne.Vehicles.Modification
{
    public enum EVehicleColor { NoPaint = -1, Black, DarkGrey, SilverGrey, White, Red, Orange, Yellow, Green, DarkBlue, LightBlue, Purple, _COUNT }

    public class VehicleColors : Singleton<VehicleColors>
    {
        public Il2CppSystem.Collections.Generic.List<VehicleColorData> colorLibrary = new();

        public class VehicleColorData
        {
            public EVehicleColor color;
            public string colorName;
            public Color32 UIColor;
            public Color MaterialColor;
        }
    }
}

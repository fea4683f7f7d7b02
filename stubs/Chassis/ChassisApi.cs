// Stand-in for Chassis, the vehicle-framework mod: a registry of owners, locks, moving parts,
// storage ends, indicators, sounds and vehicle profiles that stores what it is told and answers
// from that. A horn or a lock plays the registered sound at the car.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Api
{
    public class OwnerRecord
    {
        public string Owner = "";
        public bool Locked;
    }

    public class SteeringProfile
    {
        public string Path;
        public Vector3 Axis;
        public float Ratio;
        public float Max;
    }

    public class LampProfile
    {
        public List<string> Left = new();
        public List<string> Right = new();
        public bool UseTexture;
    }

    public class HornProfile
    {
        public string Clip;
        public string Chirp;
        public Vector3 Position;
        public float Volume = 1f;
    }

    public class PartProfile
    {
        public string Name;
        public string Kind;
        public string Path;
        public Vector3 Axis;
        public float Angle;
        public float Seconds;
        public float FastSeconds;
        public string Storage;
    }

    public class FeetProfile
    {
        public Vector3 Position;
    }

    public class SeatProfile
    {
        public Vector3 Eyes;
        public Vector3 Root;
        public float Recline;
        public FeetProfile Feet = new();
    }

    public class ChassisProfile
    {
        public string Code;
        public string Frame;
        public SteeringProfile Steering;
        public LampProfile Lamps;
        public HornProfile Horn;
        public bool AutoLights;
        public List<PartProfile> Parts = new();
        public List<SeatProfile> Seats = new();
    }

    public static class ChassisApi
    {
        internal static readonly Dictionary<Guid, OwnerRecord> Owners = new();
        internal static readonly Dictionary<(Guid, string), bool> Parts = new();
        internal static readonly Dictionary<Guid, bool> StorageFront = new();
        internal static readonly Dictionary<Guid, int> Indicators = new();
        internal static readonly Dictionary<string, AudioClip> Sounds = new();
        internal static readonly Dictionary<string, ChassisProfile> Profiles = new();

        public static Func<LandVehicle, OwnerRecord> ResolveUnknownOwner;
        public static event Action OwnersChanged;

        public static string LocalPlayerCode => Player.Local?.PlayerCode;

        /// <summary>Whether the view is from inside the car the local player sits in.</summary>
        public static bool FirstPersonActive
        {
            get
            {
                var car = Player.Local?.CurrentVehicle?.GetComponent<LandVehicle>();
                var camera = Camera.main;
                if (car == null || camera == null || car.boundingBox == null) return false;
                var box = car.boundingBox.transform;
                var p = box.InverseTransformPoint(camera.transform.position);
                return Mathf.Abs(p.x) < 0.5f && Mathf.Abs(p.y) < 0.5f && Mathf.Abs(p.z) < 0.5f;
            }
        }

        private static OwnerRecord Record(LandVehicle car)
        {
            if (car == null) return null;
            if (Owners.TryGetValue(car.GUID, out var r)) return r;
            r = ResolveUnknownOwner?.Invoke(car);
            if (r != null) Owners[car.GUID] = r;
            return r;
        }

        /// <summary>The player code that owns the car, or "" for none.</summary>
        public static string OwnerOf(LandVehicle car) => Record(car)?.Owner ?? "";
        public static bool IsMine(LandVehicle car) => LocalPlayerCode != null && OwnerOf(car) == LocalPlayerCode;
        public static bool IsLocked(LandVehicle car) => Record(car)?.Locked ?? false;

        /// <summary>The car changes hands: Chassis records a purchase this way.</summary>
        internal static void SetOwner(LandVehicle car, string owner)
        {
            var r = Record(car) ?? (Owners[car.GUID] = new OwnerRecord());
            r.Owner = owner;
            OwnersChanged?.Invoke();
        }

        public static void SetLocked(LandVehicle car, bool locked)
        {
            var r = Record(car) ?? (Owners[car.GUID] = new OwnerRecord());
            if (r.Locked == locked) return;
            r.Locked = locked;
            var profile = ProfileOf(car);
            Play(car, profile?.Horn?.Chirp, profile?.Horn?.Position ?? Vector3.zero, 0.6f);
            OwnersChanged?.Invoke();
        }

        public static void Honk(LandVehicle car, bool local)
        {
            var horn = ProfileOf(car)?.Horn;
            Play(car, horn?.Clip, horn?.Position ?? Vector3.zero, horn?.Volume ?? 1f);
        }

        public static bool PartOpen(LandVehicle car, string part) => car != null && Parts.TryGetValue((car.GUID, part), out var open) && open;
        public static void SetPart(LandVehicle car, string part, bool open) => Parts[(car.GUID, part)] = open;
        public static void SetStorageEnd(LandVehicle car, bool front) => StorageFront[car.GUID] = front;
        public static void SetIndicator(LandVehicle car, int side) => Indicators[car.GUID] = side;
        public static void RegisterSound(string name, AudioClip clip) => Sounds[name] = clip;

        /// <summary>False when a profile of that code was already there (a JSON file, in Chassis).</summary>
        public static bool Register(ChassisProfile profile)
        {
            var fresh = !Profiles.ContainsKey(profile.Code);
            Profiles[profile.Code] = profile;
            return fresh;
        }

        /// <summary>A seat fitted to the body: the hips where the seat is, the eyes above, the feet ahead.</summary>
        public static SeatProfile FitSeat(LandVehicle vehicle, int seat, Transform body, Transform wheel, float hipHeight)
        {
            var at = body.InverseTransformPoint(vehicle.Seats[seat].transform.position);
            var feet = wheel != null ? body.InverseTransformPoint(wheel.position) - Vector3.up * 0.6f : at + new Vector3(0f, -0.2f, 0.7f);
            return new SeatProfile
            {
                Root = at + Vector3.up * hipHeight,
                Eyes = at + Vector3.up * (hipHeight + 0.75f),
                Recline = 0f,
                Feet = new FeetProfile { Position = new Vector3(at.x, feet.y, feet.z) },
            };
        }

        private static ChassisProfile ProfileOf(LandVehicle car) => car != null && Profiles.TryGetValue(car.vehicleCode, out var p) ? p : null;

        private static void Play(LandVehicle car, string sound, Vector3 at, float volume)
        {
            if (car == null) return;
            var source = car.GetComponentsInChildren<AudioSource>(true).FirstOrDefault(s => s.name == "ChassisSound")
                ?? NewSource(car);
            source.transform.localPosition = at;
            source.PlayOneShot(sound != null && Sounds.TryGetValue(sound, out var clip) ? clip : Default(sound), volume);
        }

        private static AudioSource NewSource(LandVehicle car)
        {
            var go = new GameObject("ChassisSound");
            go.transform.SetParent(car.transform, false);
            return go.AddComponent<AudioSource>();
        }

        /// <summary>The built-in sound Chassis plays when none was registered under the name.</summary>
        private static AudioClip Default(string sound) => AudioClip.Create("chassis." + (sound ?? "horn"), 4410, 1, 44100, false);
    }
}

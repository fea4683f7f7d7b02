using System;
using System.Collections.Generic;

using UnityEngine;

using Chassis.Api;
using MelonLoader;

using Yesla.Visual;

using static Yesla.Core;

using LandVehicle = Il2CppScheduleOne.Vehicles.LandVehicle;

namespace Yesla.Vehicle
{
    /// <summary>
    /// Gives the Yesla its parts through <c>Chassis</c>: seats fitted to the
    /// body, a steering wheel that turns, indicator lamps, a horn and hinged
    /// lids and wipers. This file builds the profile, the seats' poses and
    /// registers the two sounds.
    /// </summary>
    internal static class YeslaChassis
    {
        /// <summary>The body's wrapper object. It is searched in the whole
        /// hierarchy, so it does not have to be the root.</summary>
        internal const string Frame = "YeslaModel";

        /// <summary>Chassis' name for the horn recording registered here; the
        /// profile refers to it by this string.</summary>
        internal const string HornSound = "yesla.horn";

        /// <summary>The second recording, the short chirp.</summary>
        internal const string ChirpSound = "yesla.chirp";

        /// <summary>The hip point's height relative to the car transform,
        /// passed to the seat fit.</summary>
        private const float HipHeight = -0.59f;

        /// <summary>How far the seated rider leans back, in degrees.</summary>
        private const float ReclineDegrees = 15f;

        /// <summary>How far the seat root is sunk below the fit, in metres.</summary>
        private const float SinkBelowFit = 0.041f;

        /// <summary>How far the eye point is lifted above the fit, in metres.</summary>
        private const float EyeLift = 0.115f;

        /// <summary>The lowest height the feet may stand at.</summary>
        private const float FloorY = 0.15f;

        /// <summary>
        /// Registers the Yesla profile with Chassis and pushes its sounds.
        ///
        /// A problem here leaves the car as it was - vanilla seats, nothing
        /// moving - never a car that would not drive.
        /// </summary>
        internal static void Register(LandVehicle prefab)
        {
            // Without a prefab there is nothing to fit, so nothing is registered and the sounds
            // are not pushed either.
            if (prefab == null)
            {
                Log.Error("[Chassis] no Yesla prefab - the car keeps vanilla seats and no moving parts.");
                return;
            }

            try
            {
                // Sounds go first and stay registered even when the body lookup below fails and
                // the profile is not registered.
                Sounds();

                Transform body = VizScene.FindDeep(prefab.transform, Frame);
                if (body == null)
                {
                    Log.Error("[Chassis] the prefab has no YeslaModel - the Chassis profile is not registered.");
                    return;
                }

                // Transform.Find with a plain name searches only direct children, so the pivot
                // must sit right under YeslaModel, unlike the deep search for the body.
                Transform wheel = body.Find("Yesla_Steering");
                if (wheel == null)
                {
                    Log.Warning("[Chassis] no steering wheel pivot on the model - the driver's hands rest on the lap.");
                }

                // Steering is null, not an empty profile, when the pivot or its "Steering" axis is
                // missing. The log then reports steering off.
                var profile = new ChassisProfile
                {
                    Code = YeslaVehicleType.Code,
                    Frame = Frame,
                    Steering = wheel != null && Axis("Steering", out Vector3 wheelAxis)
                        ? new SteeringProfile
                        {
                            Path = wheel.name,
                            Axis = wheelAxis,
                            Ratio = 5f,
                            Max = 170f,
                        }
                        : null,
                    Lamps = new LampProfile
                    {
                        Left = new List<string> { "Light_IndicatorL" },
                        Right = new List<string> { "Light_IndicatorR" },
                        UseTexture = true,
                    },
                    Horn = new HornProfile
                    {
                        Clip = HornSound,
                        Chirp = ChirpSound,
                        Position = new Vector3(0f, 0.6f, 1.8f),
                        Volume = 0.8f,
                    },
                    AutoLights = true,
                };

                // The axis is looked up under the bare pivot name, while the path gets the
                // "Yesla_" prefix inside AddPart. The wipers pass an empty storage.
                AddPart(profile, "frunk", "lid", "Bonnet", 55f, 1.2f, 1.2f, "front");
                AddPart(profile, "trunk", "lid", "Boot", 70f, 1.2f, 1.2f, "rear");
                AddPart(profile, "wiper_l", "wiper", "Wiper_L", 72f, 1.6f, 0.8f, "");
                AddPart(profile, "wiper_r", "wiper", "Wiper_R", 72f, 1.6f, 0.8f, "");

                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.Vehicles.VehicleSeat> seats = prefab.Seats;
                // A null seat array leaves the profile with zero seats; it is still registered
                // with the parts and steering.
                for (int i = 0; seats != null && i < seats.Length; i++)
                {
                    // Null slots are skipped without compacting, so i stays the prefab's own seat
                    // index passed to FitSeat.
                    if (seats[i] == null)
                    {
                        continue;
                    }

                    bool driver = seats[i].isDriverSeat;
                    // Only the driver seat gets the wheel; passengers are fitted without one.
                    SeatProfile seat = ChassisApi.FitSeat(prefab, i, body, driver ? wheel : null, HipHeight);

                    // These are offsets on the fitted result. For example, fitted eyes at y 1.0
                    // end at 1.115, and a root at 0.3 ends at 0.259.
                    seat.Eyes += Vector3.up * EyeLift;

                    seat.Root += Vector3.down * SinkBelowFit;

                    // Recline is set outright, not added to what the fit returned. A feet height
                    // of 0.1 is raised to 0.15, and 0.3 is left alone.
                    seat.Recline = ReclineDegrees;

                    // The feet never stand below the floor height.
                    seat.Feet.Position = new Vector3(
                        seat.Feet.Position.x,
                        Mathf.Max(seat.Feet.Position.y, FloorY),
                        seat.Feet.Position.z);

                    profile.Seats.Add(seat);
                }

                // A false result is what the log reads as a JSON override.
                bool registered = ChassisApi.Register(profile);
                Log.Msg($"[Chassis] Yesla profile {(registered ? "registered" : "overridden by a JSON file")}: "
                    + $"{profile.Seats.Count} seat(s), {profile.Parts.Count} moving part(s), steering "
                    + $"{(profile.Steering != null ? "on" : "off")}.");
            }
            catch (Exception e)
            {
                // Any throw in the block lands here, after any sounds were already registered. It
                // is logged, not rethrown.
                Log.Error("[Chassis] registering the Yesla profile failed - the car keeps vanilla seats and "
                    + "no moving parts: " + e);
            }
        }

        /// <summary>
        /// One hinged piece. A pivot without a known axis leaves that piece
        /// still - the others keep theirs.
        /// </summary>
        private static void AddPart(ChassisProfile profile, string name, string kind, string pivot,
            float angle, float seconds, float fast, string storage)
        {
            // A missing axis skips only this piece; the profile still registers with the rest.
            if (!Axis(pivot, out Vector3 axis))
            {
                Log.Warning($"[Chassis] no axis for {pivot} - the {name} stays still.");
                return;
            }

            profile.Parts.Add(new PartProfile
            {
                Name = name,
                Kind = kind,
                Path = "Yesla_" + pivot,
                Axis = axis,
                Angle = angle,
                Seconds = seconds,
                FastSeconds = fast,
                Storage = storage,
            });
        }

        /// <summary>
        /// On a miss, axis is left as the default zero vector and must not be used.
        /// </summary>
        private static bool Axis(string part, out Vector3 axis)
        {
            return MovingParts.Axes.TryGetValue(part, out axis);
        }

        /// <summary>
        /// The two recordings, registered by the name Chassis plays them under.
        /// Missing clips keep Chassis' built-in horn and chirp.
        /// </summary>
        private static void Sounds()
        {
            // A null clip is not an error; Chassis falls back to its built-in sound of that name.
            AudioClip horn = Clips.Get("horn");
            AudioClip chirp = Clips.Get("chirp");

            if (horn != null)
            {
                ChassisApi.RegisterSound(HornSound, horn);
            }
            else
            {
                Log.Warning($"[Chassis] no Yesla horn recording - Chassis plays its built-in horn.");
            }

            if (chirp != null)
            {
                ChassisApi.RegisterSound(ChirpSound, chirp);
            }
            else
            {
                Log.Warning($"[Chassis] no Yesla chirp recording - Chassis plays its built-in chirp.");
            }
        }
    }
}

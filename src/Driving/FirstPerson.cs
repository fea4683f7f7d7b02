using System;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Yesla.Phone;

namespace Yesla.Driving
{
    /// <summary>
    /// A view from behind the wheel, bound to the player.
    /// </summary>
    [HarmonyPatch(typeof(VehicleCamera), "LateUpdate")]
    internal static class FirstPerson
    {
        /// <summary>
        /// Where the eyes sit, in the seat's own frame.
        /// </summary>
        internal static Vector3 EyeOffset = new(0.0f, 0.22f, -0.10f);
        /// <summary>
        /// Looking can swing at most 135 degrees either way from straight ahead, and pitch runs
        /// from 60 down to 50 up, in degrees.
        /// </summary>
        private const float MaxYaw = 135f;
        private const float MinPitch = -60f;
        private const float MaxPitch = 50f;

        internal static bool Active { get; private set; } = false;
        private static float _yaw;
        private static float _pitch;
        private static bool _announced = false;

        // Near clip before the view was switched on, so it goes back.
        private static float _savedNearClip = -1f;

        /// <summary>
        /// The near clip used while the view is on, so the nearby seat and dash are not cut away.
        /// </summary>
        private const float NearClip = 0.03f;

        /// Switches the view off when the player is no longer in a Yesla, and toggles it with
        /// the view key while they are.
        internal static void Tick()
        {
            LandVehicle car = Autopilot.CurrentCar();
            bool mine = car != null && YeslaApp.IsYesla(car);

            // This is checked before the key, so the view always ends once the player leaves a
            // Yesla, even while typing.
            if (Active && !mine)
            {
                Set(false, car == null ? "left the car" : "not a Yesla");
                return;
            }
            // Typing in a text field must not toggle the view.
            if (!mine || GameInput.IsTyping)
            {
                return;
            }
            if (Input.GetKeyDown(Config.Preferences.ViewKey))
            {
                Set(!Active, "view key pressed");
            }
        }

        /// <summary>Clear the state <c>Tick</c> tracks. <c>Set</c> restores the near clip first.</summary>
        internal static void Reset()
        {
            if (Active)
            {
                Set(false, "world unloaded");
            }
            _announced = false;
        }

        /// <summary>
        /// Does nothing when the view is already in the asked state, so the saved near clip is
        /// never overwritten by the lowered value.
        /// </summary>
        internal static void Set(bool on, string reason)
        {
            if (on == Active)
            {
                return;
            }
            Active = on;
            // Each switch starts looking straight ahead.
            _yaw = 0f;
            _pitch = 0f;
            // The near clip belongs to the view, so it is restored when the view goes.
            Camera cam = MainCamera();
            if (cam != null)
            {
                if (on)
                {
                    // 0.03, or the camera already closer, whichever is nearer the player.
                    _savedNearClip = cam.nearClipPlane;
                    // For example, a camera at 0.3 drops to 0.03, while one already at 0.01 stays
                    // at 0.01.
                    cam.nearClipPlane = Mathf.Min(cam.nearClipPlane, NearClip);
                }
                else if (_savedNearClip > 0f)
                {
                    // Restored only when a clip was saved; -1 means none has been yet.
                    cam.nearClipPlane = _savedNearClip;
                }
            }
            else
            {
                Core.Log.Warning("[FirstPerson] no player camera - the near clip plane stays as it is.");
            }
            Core.Log.Msg($"[FirstPerson] {(on ? "on" : "off")} ({reason}).");
        }

        /// Replaces the chase camera's pose with one parked at the player's own seat.
        private static void Postfix(VehicleCamera __instance)
        {
            // Runs after the game's own LateUpdate, so when the view is off the chase camera pose
            // is left as the game set it.
            if (!Active)
            {
                return;
            }
            try
            {
                LandVehicle car = __instance.vehicle;
                Player player = Player.Local;
                // Returns without switching off, so a frame without a player or car does not end
                // the view.
                if (car == null || player == null || !car.LocalPlayerIsInVehicle)
                {
                    return;
                }
                VehicleSeat seat = player.CurrentVehicleSeat;
                // Every seat, not just the driver's.
                if (seat == null)
                {
                    Set(false, "the player has no seat in this car");
                    return;
                }

                // Look around.
                if (car.State != null && car.State.IsAcceptingInput)
                {
                    float sensitivity = Singleton<Settings>.InstanceExists
                        ? Singleton<Settings>.Instance.LookSensitivity : 1f;
                    Vector2 look = GameInput.MouseDelta;
                    // The mouse is scaled by 0.6 and the game's look sensitivity, or 1 when no
                    // settings exist. Moving the mouse up lowers pitch, which tilts the view up.
                    _yaw = Mathf.Clamp(_yaw + look.x * 0.6f * sensitivity, -MaxYaw, MaxYaw);
                    _pitch = Mathf.Clamp(_pitch - look.y * 0.6f * sensitivity, MinPitch, MaxPitch);
                }

                Transform playerCam = PlayerSingleton<PlayerCamera>.Instance.transform;
                Transform seatTransform = seat.transform;
                playerCam.position = seatTransform.TransformPoint(EyeOffset);
                // One Euler, not three sequential axis rotations.
                playerCam.rotation = car.transform.rotation
                    * Quaternion.Euler(_pitch, _yaw, 0f);

                // Logged once per session of the view; Reset clears the flag for the next world.
                if (!_announced)
                {
                    _announced = true;
                    Core.Log.Msg(
                        $"[FirstPerson] camera at the {(seat.isDriverSeat ? "driver" : "passenger")} "
                        + $"seat eyes {playerCam.position:F2}, seat {seatTransform.position:F2}, "
                        + $"car {car.transform.position:F2}.");
                }
            }
            catch (Exception e)
            {
                // Back to the game's chase camera rather than a view stranded at a stale pose.
                Core.Log.Error($"[FirstPerson] could not place the camera, back to the chase camera: {e}");
                Set(false, "camera error");
            }
        }

        private static Camera MainCamera()
        {
            return PlayerSingleton<PlayerCamera>.InstanceExists
                ? PlayerSingleton<PlayerCamera>.Instance.Camera : null;
        }

        internal static string Describe() =>
            $"firstPerson={(Active ? "on" : "off")} eye={EyeOffset:F2} yaw={_yaw:F0} pitch={_pitch:F0}";
    }
}

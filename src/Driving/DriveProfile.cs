using System;
using Yesla.Config;
using Yesla.Vehicle;

namespace Yesla.Driving;

/// <summary>
/// How a Yesla behaves while the road AI drives it: how fast it goes around a
/// corner and how firmly it stops. The three presets and the values they fix.
/// </summary>
internal sealed class DriveProfile
{
    internal string Id = null!;
    internal string Label = null!;
    internal bool NoLimit;
    /// <summary>How firmly the road AI is allowed to hold the car in a turn, m/s^2.</summary>
    internal float LateralAccel;
    /// <summary>How hard it brakes for a stop, m/s^2.</summary>
    internal float BrakeDecel;
    internal float StopGap;
    /// <summary>Drives through a red light instead of braking at the stop bar.</summary>
    internal bool IgnoreTrafficLights;
    /// <summary>
    /// Seconds waited before going around an obstruction.
    /// </summary>
    internal float WaitBeforeBypass;
    /// <summary>
    /// Seconds waited behind traffic.
    /// </summary>
    internal float WaitBehindTraffic;
    /// <summary>
    /// Speed limit multiplier; 1 keeps the posted limit.
    /// </summary>
    internal float LimitFactor = 1f;
    internal float MaxKmh = 200f;

    internal static readonly DriveProfile Chill = new()
    {
        Id = "chill", Label = "Chill",
        LateralAccel = 2f, BrakeDecel = 2.5f, StopGap = 6f, WaitBeforeBypass = 4f, WaitBehindTraffic = 25f,
    };

    internal static readonly DriveProfile Standard = new()
    {
        Id = "standard", Label = "Standard",
        LateralAccel = 3f, BrakeDecel = 3.5f, StopGap = 5f, WaitBeforeBypass = 4f, WaitBehindTraffic = 25f,
    };

    internal static readonly DriveProfile MadMax = new()
    {
        Id = "madmax", Label = "Mad Max",
        NoLimit = true, MaxKmh = 200f,
        LateralAccel = 4.2f, BrakeDecel = 4f, StopGap = 4f,
        IgnoreTrafficLights = true, WaitBeforeBypass = 1.5f, WaitBehindTraffic = 5f,
    };

    internal static readonly DriveProfile[] All = [Chill, Standard, MadMax];

    /// <summary>The preset with this id, case-insensitive, or null.</summary>
    internal static DriveProfile? Find(string? id) =>
        Array.Find(All, p => string.Equals(p.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The active profile, falling back to Standard if the saved id matches nothing.</summary>
    internal static DriveProfile Current => Find(Preferences.DriveProfileId) ?? Standard;

    /// <summary>Switch the active profile and retune a car mid-drive. Unknown ids are refused.</summary>
    internal static DriveProfile? Select(string? id)
    {
        var profile = Find(id);
        if (profile == null)
        {
            Core.Log.Warning($"[Profile] unknown drive profile '{id}' - keeping {Current.Label}.");
            return null;
        }
        // Saved before the live car is retuned, so Current already returns the new profile.
        Preferences.DriveProfileId = profile.Id;
        Core.Log.Msg($"[Profile] drive profile set to {profile.Label}.");
        // Only a car the autopilot is driving is retuned; otherwise the profile applies from the
        // next engage.
        var car = Autopilot.DrivenCar;
        if (car != null)
        {
            PathFollower.ChangeProfile(car, profile);
        }
        return profile;
    }
}

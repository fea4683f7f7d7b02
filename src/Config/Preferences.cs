using System;
using MelonLoader;
using UnityEngine;
using static Yesla.Core;

namespace Yesla.Config;

/// <summary>
/// Holds the MelonLoader entries behind the hotkeys, drive profile and parking direction. Every
/// getter falls back to a default until Initialize has run.
/// </summary>
internal static class Preferences
{
    private static MelonPreferences_Category _cat;
    private static MelonPreferences_Entry<string> _engageKey;
    private static MelonPreferences_Entry<string> _viewKey;
    private static MelonPreferences_Entry<string> _vizKey;
    private static MelonPreferences_Entry<string> _driveProfile;
    private static MelonPreferences_Entry<string> _parkDirection;

    /// <summary>
    /// An empty or unknown key name falls back to the default and logs a warning on every read.
    /// </summary>
    internal static KeyCode EngageKey => Parse(_engageKey?.Value, KeyCode.Y);
    internal static KeyCode ViewKey => Parse(_viewKey?.Value, KeyCode.C);
    internal static KeyCode VizKey => Parse(_vizKey?.Value, KeyCode.N);

    /// <summary>
    /// How drive keeps its distances and speeds: "chill", "standard" or "madmax".
    /// </summary>
    internal static string DriveProfileId
    {
        // Any stored text is returned as it is, so a value that is not one of the three names
        // reaches the caller.
        get => _driveProfile?.Value ?? "standard";
        set
        {
            if (_driveProfile != null) _driveProfile.Value = value;
            else Log.Warning("[Preferences] drive profile set before the preferences exist - not stored.");
        }
    }

    /// <summary>
    /// How Autopark enters a spot: "auto", "reverse" or "forward". Auto backs in
    /// unless the car already faces the spot.
    /// </summary>
    internal static string ParkDirection
    {
        get
        {
            var value = _parkDirection?.Value;
            // Anything other than the two exact lower-case names, null included, reads as "auto".
            return value == "reverse" || value == "forward" ? value : "auto";
        }
        set
        {
            if (_parkDirection != null) _parkDirection.Value = value;
            else Log.Warning("[Preferences] parking direction set before the preferences exist - not stored.");
        }
    }

    /// <summary>
    /// Calling this twice creates the category and entries a second time.
    /// </summary>
    internal static void Initialize()
    {
        _cat = MelonPreferences.CreateCategory("Yesla", "Yesla");
        _engageKey = _cat.CreateEntry("EngageKey", "Y", "Assisted Driving key",
            "Starts and stops Yesla Assisted Driving. Unity KeyCode name, e.g. Y, T, F2.");
        _viewKey = _cat.CreateEntry("ViewKey", "C", "First-person view key",
            "Switches between the chase camera and the first-person view inside a Yesla. Unity KeyCode name, e.g. C, F3.");
        _vizKey = _cat.CreateEntry("VisualisationKey", "N", "Visualisation key",
            "Cycles the driving visualisation inside a Yesla: panel, full screen, off. Unity KeyCode name, e.g. N, F4.");
        _driveProfile = _cat.CreateEntry("DriveProfile", "standard", "Drive profile",
            "How Assisted Driving and Summon drive: chill, standard or madmax. Also set in the Yesla phone app.");
        _parkDirection = _cat.CreateEntry("ParkDirection", "auto", "Parking direction",
            "How Autopark enters a parking spot: auto, reverse or forward. Auto backs in unless the car already faces the spot. Also set in the Yesla phone app.");
    }

    private static KeyCode Parse(string value, KeyCode fallback)
    {
        // The match ignores case and surrounding spaces, so " f2 " reads as F2, and a digit is its
        // number key, so "5" reads as Alpha5. A blank value is rejected before it is parsed.
        if (!string.IsNullOrWhiteSpace(value) && Enum.TryParse<KeyCode>((char.IsDigit(value.Trim()[0]) ? "Alpha" : "") + value.Trim(), true, out var key)) return key;
        Log.Warning($"[Preferences] '{value}' is not a key name, using {fallback}");
        return fallback;
    }
}

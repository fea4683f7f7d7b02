/*
 * Tests that the Yesla preferences are written with their defaults on a first start, that key
 * names in the file are read at the next start, that bad names fall back with a warning, and that
 * the park direction is narrowed to known words. Each test restarts the preference system through
 * Restart, which replaces or deletes the MelonLoader preferences file, reloads it and
 * reinitialises Preferences. Dispose deletes the file again, so every test begins from the same
 * defaults.
 */
using System;
using System.IO;
using MelonLoader;
using UnityEngine;
using Xunit;
using Yesla.Config;

namespace Yesla.Tests;

public class PreferencesTests : IDisposable
{
    /// <summary>
    /// Reading TestHost.Session only makes sure the shared host exists before any preference call;
    /// the value is discarded.
    /// </summary>
    public PreferencesTests() => _ = TestHost.Session;

    // Each test leaves the defaults behind, as a first start would.
    public void Dispose() => Restart(null);

    /// <summary>
    /// A null file deletes the preferences file, so Initialize writes every entry with its default;
    /// any other text becomes the whole file. Reload has to come before Initialize so the entries
    /// are read from the new file, and Initialize runs inside Capture so its log goes to the
    /// discarded out value.
    /// </summary>
    private static string Restart(string file)
    {
        if (file == null) File.Delete(MelonPreferences.FilePath);
        else File.WriteAllText(MelonPreferences.FilePath, file);
        MelonPreferences.Reload();
        return TestHost.Capture(() => { Preferences.Initialize(); return ""; }, out _);
    }

    [Fact]
    public void TheFiveEntriesAreWrittenWithTheirDefaults()
    {
        Restart(null);
        var text = File.ReadAllText(MelonPreferences.FilePath);
        // Each default is matched as literal text, so the spacing and quoting of the written file
        // are part of what is checked.
        foreach (var line in new[] { "EngageKey = \"Y\"", "ViewKey = \"C\"", "VisualisationKey = \"N\"",
                     "DriveProfile = \"standard\"", "ParkDirection = \"auto\"" })
            Assert.Contains(line, text);
        Assert.Equal((KeyCode.Y, KeyCode.C, KeyCode.N), (Preferences.EngageKey, Preferences.ViewKey, Preferences.VizKey));
        Assert.Equal(("standard", "auto"), (Preferences.DriveProfileId, Preferences.ParkDirection));
    }

    [Fact]
    public void AKeyNameInTheFileIsReadAtTheNextStart()
    {
        // The stored value is " f2 ", with spaces and in lower case, yet it reads as KeyCode.F2,
        // so the name is trimmed and matched without regard to case.
        Restart("[Yesla]\nEngageKey = \" f2 \"\n");
        Assert.Equal(KeyCode.F2, Preferences.EngageKey);
    }

    [Fact]
    public void AnEmptyOrUnknownKeyNameReadsAsTheDefaultWithAWarning()
    {
        Restart("[Yesla]\nViewKey = \"\"\nVisualisationKey = \"Banana\"\n");
        // The warning shows up in the log captured around the getter itself, so it is raised when
        // the value is read.
        Assert.Equal(KeyCode.C, TestHost.Capture(() => Preferences.ViewKey, out var empty));
        Assert.Equal(KeyCode.N, TestHost.Capture(() => Preferences.VizKey, out var unknown));
        Assert.Contains("WARNING [Preferences] '' is not a key name, using C", empty);
        Assert.Contains("WARNING [Preferences] 'Banana' is not a key name, using N", unknown);
    }

    [Fact]
    public void ParkDirectionReadsAnythingButReverseOrForwardAsAuto()
    {
        Restart(null);
        // Only the exact lower-case words survive: "Reverse" reads as "auto", unlike key names,
        // which ignore case.
        foreach (var (stored, read) in new[] { ("reverse", "reverse"), ("forward", "forward"), ("Reverse", "auto"), ("sideways", "auto") })
        {
            Preferences.ParkDirection = stored;
            Assert.Equal(read, Preferences.ParkDirection);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using Host;
using MelonLoader;
using MelonLoader.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Yesla.Tests;

/// <summary>
/// One host for the whole test run: the mod is loaded, patched and started once, as MelonLoader
/// does, with its UserData folder in a fresh temporary folder.
/// </summary>
internal static class TestHost
{
    private static readonly Lazy<Session> Lazy = new(() =>
    {
        MelonEnvironment.UserDataDirectory = Path.Combine(Path.GetTempPath(), "yesla-tests-" + Guid.NewGuid().ToString("N"), "UserData");
        return Capture(() => new Session(), out _);
    });

    internal static Session Session => Lazy.Value;

    /// <summary>A fresh world with a save folder of its own, then the commands.</summary>
    internal static string NewWorld(params string[] lines)
    {
        _ = Session;
        Run("unload");
        Il2CppScheduleOne.World.SavesDirectory = Path.Combine(Path.GetTempPath(), "yesla-tests-" + Guid.NewGuid().ToString("N"), "Saves");
        return Run(new[] { "load" }.Concat(lines).ToArray());
    }

    /// <summary>The Yesla bought last, or null.</summary>
    internal static Il2CppScheduleOne.Vehicles.LandVehicle Yesla =>
        Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Vehicles.VehicleManager>.Instance?.AllVehicles
            .LastOrDefault(v => v != null && v.vehicleCode == "yesla_model3");

    /// <summary>Runs the host's commands; returns the log and the answers, a line each.</summary>
    internal static string Run(params string[] lines)
    {
        var session = Session;
        Capture(() =>
        {
            foreach (var line in lines) MelonLogger.Out.WriteLine(session.Execute(line));
            return 0;
        }, out var output);
        return output;
    }

    internal static T Capture<T>(Func<T> action, out string output)
    {
        var before = MelonLogger.Out;
        var writer = new StringWriter();
        MelonLogger.Out = writer;
        try
        {
            return action();
        }
        finally
        {
            MelonLogger.Out = before;
            output = writer.ToString();
        }
    }
}

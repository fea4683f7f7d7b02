using MelonLoader;
using Yesla.Config;

[assembly: MelonInfo(typeof(Yesla.Core), "Yesla", WelteNia.ModVersion.Current, "WelteNia")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace Yesla;

/// <summary>
/// The mod's entry point: MelonLoader creates it, and it hands the loader's init, frame and
/// scene events to the parts that need them.
/// </summary>
public class Core : MelonMod
{
    /// <summary>
    /// The one log of the mod, usable before OnInitializeMelon has run.
    /// </summary>
    internal static readonly MelonLogger.Instance Log = new("Yesla");

    public override void OnInitializeMelon()
    {
        Preferences.Initialize();
        Log.Msg($"Yesla {WelteNia.ModVersion.Current} loaded.");
    }
}

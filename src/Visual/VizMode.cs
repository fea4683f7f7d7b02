namespace Yesla.Visual;

/// <summary>
/// How driving is visualised: a small panel, full screen, or not at all.
/// </summary>
internal enum VizMode
{
    /// <summary>
    /// Listed in the same order as the visualisation key cycles them.
    /// </summary>
    Hud,
    Full,
    Off
}

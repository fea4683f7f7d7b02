namespace Yesla.Visual;

/// <summary>
/// The next manoeuvre on the route.
/// </summary>
internal enum NextStep
{
    /// <summary>
    /// None is the default, so a new VizInfo shows no manoeuvre.
    /// </summary>
    None,
    Left,
    Right,
    Arrive
}

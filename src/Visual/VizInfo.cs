namespace Yesla.Visual;

/// <summary>
/// What the driving visualisation shows while driving.
/// </summary>
internal struct VizInfo
{
    internal float SpeedKmh;
    internal float LimitKmh;
    internal int Cars;
    internal int People;
    internal bool Driving;
    internal string State;
    internal string Destination;
    /// <summary>
    /// Distance left on the route, in metres.
    /// </summary>
    internal float RouteMetres;
    internal NextStep Next;
    /// <summary>
    /// Metres until the manoeuvre given in Next.
    /// </summary>
    internal float NextMetres;
}

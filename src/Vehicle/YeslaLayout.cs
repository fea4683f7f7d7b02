namespace Yesla.Vehicle;

/// <summary>
/// Where the Yesla's body sits, in metres in car space.
/// </summary>
internal struct YeslaLayout
{
    internal float WheelX;
    internal float WheelZ;
    internal float WheelRadius;
    internal float Height;
    internal float BodyWidth;
    internal float MinZ;
    /// <summary>
    /// MinZ must be less than MaxZ: the bounds scale and the frunk mirror both depend on it.
    /// </summary>
    internal float MaxZ;

    internal static readonly YeslaLayout Default = new YeslaLayout
    {
        WheelX = 0.8293f,
        WheelZ = 1.427f,
        WheelRadius = 0.3324f,
        Height = 1.4002f,
        BodyWidth = 1.86f,
        MinZ = -2.4777f,
        MaxZ = 2.2189f,
    };
}

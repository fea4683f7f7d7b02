namespace WelteNia;

/// <summary>
/// Current mod version.
/// </summary>
internal static class ModVersion
{
    /// <summary>
    /// Kept as a constant, so it is fixed when the mod is compiled.
    /// </summary>
    internal const string Current = "1.0.0";
}

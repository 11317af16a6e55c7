namespace PishuVsluh.Controls;

/// <summary>
/// Glyphs of Segoe MDL2 Assets, the font the IconButton style sets.
/// </summary>
public static class AppIcon
{
    /// <summary>The gear.</summary>
    public const string Settings = "\uE713";
}

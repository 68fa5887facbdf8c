namespace WorkspaceAdminTools.Support;

/// <summary>
/// Shared sizes and colours of the code-built dialogs, taken from the palette the pages use.
/// </summary>
public static class DesignTokens
{
    public const double FontXs = 11;
    public const double Space10 = 10;
    public const double Space14 = 14;
    public const double Space16 = 16;
    public const double ControlHeight = 36;

    public const string Muted = "#667085";
    public const string Line = "#D9E2EC";
    public const string SurfaceSubtle = "#F8FAFC";
    public const string SuccessStrong = "#067647";
    public const string SuccessBackground = "#ECFDF3";
    public const string SuccessBorder = "#6CE9A6";
    public const string WarningStrong = "#B54708";
}

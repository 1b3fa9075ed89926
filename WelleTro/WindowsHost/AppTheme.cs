namespace WelleTro;

/// <summary>
/// Narration Studio's colour names, read from the shared UiDesignSystem palette so the studio
/// matches the other host windows.
/// </summary>
internal static class AppColors
{
    public static Color Background => UiDesignSystem.Canvas;
    public static Color Panel => UiDesignSystem.Surface;
    public static Color Text => UiDesignSystem.Text;
    public static Color SubduedText => UiDesignSystem.TextMuted;
}

/// <summary>
/// Heights in pixels, and widths given for 96 DPI that ScaleLogicalX converts to the screen's DPI.
/// </summary>
internal static class AppLayout
{
    public const int ButtonHeight = UiDesignSystem.ControlHeight;
    public const int ToolbarHeight = UiDesignSystem.ControlHeight + UiDesignSystem.SpaceSm + 2;

    public static int ScaleLogicalX(int value)
    {
        using var graphics = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(value * graphics.DpiX / 96f);
    }
}

internal static class AppTheme
{
    public static Label CreateLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = AppColors.Text,
        BackColor = Color.Transparent
    };
}

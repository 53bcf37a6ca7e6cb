/*
 * Hosts the guide bubble in its own window: 288 wide, initially 100 tall and sized manually. It
 * stays topmost, has no decorations or background brush, and requests transparency. It opens
 * without taking focus and without a taskbar entry.
 */
using Avalonia.Controls; using Avalonia.Collections; using Avalonia.Data;
using Avalonia.Controls.Templates; using Avalonia.Media; using System.Runtime.InteropServices;
using Avalonia.Platform; namespace FenneFen;

/// <summary>The guide bubble's own window: transparent, borderless, no taskbar or
/// focus stealing.</summary>
public sealed class GuidePanel : Window
{
    public GuidePanel()
    {
        Width = GuideLayout.Width; Height = 100;
        SizeToContent = SizeToContent.Manual; ShowActivated = false; ShowInTaskbar = false;
        Topmost = true; CanResize = false; WindowDecorations = WindowDecorations.None;
        Background = null;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Title = "FenneFen Guide";
    }
}

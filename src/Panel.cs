/*
 * Hosts the pet in an overlay window and turns pointer input into controller calls. BuddyPanel
 * sets up a transparent, non-activating, topmost window and asks the desktop to make it an overlay
 * and click-through. BuddyContainerView layers its content under a transparent Border placed by
 * HitRect. Left presses, drags and releases go to BuddyController in screen coordinates. A right
 * click, or a left click with Ctrl or Meta, ends in RightClick on release.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

/// <summary>The transparent, topmost, click-through window the container stands in.</summary>
public sealed class BuddyPanel : Window
{
    public BuddyPanel(Size size)
    {
        Title = "FenneFen";
        Width = size.Width;
        Height = size.Height;
        CanResize = false;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Focusable = false;
        // A null background plus the Transparent hint leave the window see-through outside the
        // drawn content.
        Background = null;
        WindowStartupLocation = WindowStartupLocation.Manual;
        TransparencyLevelHint = new WindowTransparencyLevel[] { WindowTransparencyLevel.Transparent };
        Desktop.Current.MakeOverlay(this);
        Desktop.Current.SetClickThrough(this, true);
    }
}

/// <summary>The container's surface: the pet under a transparent hit area that takes the press, the
/// drag and the release.
///
/// Avalonia's pointer-move carries no button, so a drag is read through
/// GetCurrentPoint(hitArea).Properties.IsLeftButtonPressed on each move.</summary>
public sealed class BuddyContainerView : Panel
{
    /// <summary>
    /// A transparent brush, unlike a null one, lets the border take pointer hits.
    /// </summary>
    private readonly Border hitArea = new()
    {
        Background = Avalonia.Media.Brushes.Transparent,
    };

    private bool isMenuClick;
    private Rect hitRect;

    public BuddyContainerView()
    {
        Children.Add(hitArea);
        hitArea.HorizontalAlignment = HorizontalAlignment.Left;
        hitArea.VerticalAlignment = VerticalAlignment.Top;
        // Kept above any content, which Content sets to ZIndex 0.
        hitArea.ZIndex = 100;
        hitArea.PointerPressed += Pressed;
        hitArea.PointerMoved += Moved;
        hitArea.PointerReleased += Released;
    }

    public BuddyController? Controller { get; set; }

    /// <summary>Where the press and drag are caught, in the container's coordinates.</summary>
    public Rect HitRect
    {
        get => hitRect;
        set
        {
            hitRect = value;
            // With top-left alignment, the margin's X and Y become the hit area's offset in the
            // container.
            hitArea.Margin = new Thickness(value.X, value.Y, 0, 0);
            hitArea.Width = value.Width;
            hitArea.Height = value.Height;
        }
    }

    /// <summary>
    /// Inserted at index 0 under the hit area; each set adds another child rather than replacing
    /// one.
    /// </summary>
    public Control? Content { set { value!.ZIndex = 0; Children.Insert(0, value); } }

    /// <summary>The controller works in screen coordinates, so the cursor is read from the desktop.</summary>
    private static PixelPoint Pointer => Desktop.Current.CursorPosition();

    private void Pressed(object? sender, PointerPressedEventArgs e)
    {
        var props = e.GetCurrentPoint(hitArea).Properties;
        // Marked handled even when the press is ignored below.
        e.Handled = true;
        if (props.IsRightButtonPressed) return; // the context menu opens on release
        if (!props.IsLeftButtonPressed) return;
        // A left press with Ctrl or Meta counts as a menu click: no capture and no MouseDown, and
        // its release opens the menu.
        isMenuClick = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        if (isMenuClick) return;
        // Capture keeps moves and the release coming here when the cursor leaves the hit area
        // mid-drag.
        e.Pointer.Capture(hitArea);
        Controller?.MouseDown(Pointer);
    }

    private void Moved(object? sender, PointerEventArgs e)
    {
        if (isMenuClick) return;
        // The button state is read on every move; moves without the left button pressed are
        // ignored.
        if (e.GetCurrentPoint(hitArea).Properties.IsLeftButtonPressed) Controller?.MouseDragged(Pointer);
    }

    private void Released(object? sender, PointerReleasedEventArgs e)
    {
        e.Handled = true;
        if (e.InitialPressMouseButton == MouseButton.Right) { Controller?.RightClick(); return; }
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        // Capture is released before branching, for both drags and menu clicks.
        e.Pointer.Capture(null);
        if (isMenuClick) { isMenuClick = false; Controller?.RightClick(); return; }
        Controller?.MouseUp(Pointer);
    }
}

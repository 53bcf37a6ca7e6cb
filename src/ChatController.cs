/*
 * Drives a chat window placed beside a companion sprite. The constructor wires Escape handling and
 * the model's close and capture-point callbacks to the panel. Open cancels any pending close,
 * picks the roomier side from the anchor provider's rectangles and positions the window. When the
 * panel was hidden, Open also greets and posts the expand animation to a later dispatcher turn.
 * Close collapses the surface and fades the window, hiding it only if no Open arrived before the
 * fade ended. The isClosing and fadeTimer fields are the state that lets Open interrupt a close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using FenneFen.Shell;

namespace FenneFen;

public sealed record ChatAnchor(Rect Sprite, double HeadY, Rect Visible, double Scale);

public sealed partial class ChatController
{
    public static readonly Size Size = new(380, 480);

    readonly Window panel;
    readonly ChatView view;
    /// <summary>
    /// True from Close until the fade callback runs or Open clears it; it makes IsOpen false while
    /// the window is still visible.
    /// </summary>
    bool isClosing;
    Avalonia.Threading.DispatcherTimer? fadeTimer;

    public ChatController(ChatModel? model = null)
    {
        Model = model ?? new ChatModel();
        view = new ChatView(Model);
        panel = new Window
        {
            Width = Size.Width,
            Height = Size.Height,
            Content = view,
            Title = "Chat",
            ShowActivated = true,
            SizeToContent = SizeToContent.Manual,
        };
        Desktop.Current.MakeFocusableOverlay(panel);
        panel.KeyDown += (_, e) => { if (e.Key == Key.Escape && HandleEscape()) e.Handled = true; };
        // Yields null when there is no provider or no anchor; otherwise it rounds the sprite
        // centre, so (100.6, 40.4) becomes (101, 40).
        Model.CapturePoint = () => AnchorProvider?.Invoke() is { } a
            ? new PixelPoint((int)Math.Round(a.Sprite.Center.X), (int)Math.Round(a.Sprite.Center.Y))
            : null;
        Model.OnClose = Close;
    }

    public ChatModel Model { get; }
    public Window Panel => panel;
    public ChatView View => view;
    public Func<ChatAnchor?>? AnchorProvider { get; set; }
    public Action<bool>? OnChatOpenChanged { get; set; }

    /// <summary>Invoked when a hidden panel is revealed; the argument is true when the bubble sits on the right.</summary>
    public Action<bool>? OnGreet { get; set; }

    /// <summary>
    /// A panel that is fading out counts as closed, so Toggle reopens it instead of calling Close a
    /// second time.
    /// </summary>
    public bool IsOpen => panel.IsVisible && !isClosing;
    public bool IsKey => panel.IsActive;

    internal bool IsFading => fadeTimer != null;

    public void Toggle()
    {
        if (IsOpen) Close();
        else Open();
    }

    public void Open()
    {
        // A panel caught mid-fade counts as hidden, so it greets again and replays the expand.
        var wasHidden = !panel.IsVisible || isClosing;
        // Clearing this before anything else makes a fade callback that still fires return without
        // hiding the panel.
        isClosing = false;
        fadeTimer?.Stop();
        fadeTimer = null;
        OnChatOpenChanged?.Invoke(true);
        BoardReader.WarmUp();
        ChooseSide();
        Place();
        Model.SetChatOpen(true);
        if (wasHidden)
        {
            // The panel is snapped to collapsed before Show so that the posted expand animates
            // from closed.
            Model.IsPresented = false;
            view.SnapPresented(false);
            panel.Opacity = 1;
            OnGreet?.Invoke(Model.Side == BubbleSide.Right);
        }
        panel.Show();
        panel.Activate();
        Desktop.Current.KeepOnTop(panel);
        if (wasHidden)
        {
            // Let layout settle at the collapsed size first, then animate the expand.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // A Close that lands between Show and this callback skips the expand.
                if (isClosing) return;
                Model.IsPresented = true;
                view.AnimatePresented(true);
                Model.ScrollToLatest();
            });
        }
        Model.RefreshAllowance();
        Model.FocusToken++;
    }

    public void Close()
    {
        // Repeated calls do nothing while the panel is hidden or already fading.
        if (!panel.IsVisible || isClosing) return;
        isClosing = true;
        OnChatOpenChanged?.Invoke(false);
        Model.SetChatOpen(false);
        Model.LengthMenuOpen = false;
        Model.HeaderTip = null;
        Model.IsPresented = false;  // collapse the surface, animated
        view.AnimatePresented(false);
        fadeTimer?.Stop();
        fadeTimer = view.FadeWindow(panel, 0.16, () =>
        {
            fadeTimer = null;
            if (!isClosing) return;  // Open() cancelled this close mid-timer
            isClosing = false;
            panel.Hide();
            panel.Opacity = 1;
        });
    }

    public bool HandleEscape()
    {
        // Returns false for a hidden or inactive panel, which leaves the key unhandled; in every
        // other case Escape is consumed.
        if (!panel.IsVisible || !panel.IsActive) return false;
        // Escape steps back one surface at a time before it closes anything.
        if (Model.Feedback.ScreenOpen || Model.Feedback.FormID != null)
        {
            Model.Feedback.ScreenOpen = false;
            Model.Feedback.FormID = null;
            return true;
        }
        if (Model.LengthMenuOpen) { view.CloseLengthMenu(); return true; }
        Close();
        return true;
    }

    public void Reposition()
    {
        // A panel that is fading out is still visible, so it still moves.
        if (!panel.IsVisible) return;
        Place();
    }

    public static BubbleSide SideFor(ChatAnchor anchor)
    {
        // With Visible spanning 0 to 1920 and Sprite spanning 1500 to 1600, roomRight is 320 and
        // roomLeft is 1500, giving Left; equal room goes Right.
        double roomRight = anchor.Visible.Right - anchor.Sprite.Right;
        double roomLeft = anchor.Sprite.Left - anchor.Visible.Left;
        return roomRight >= roomLeft ? BubbleSide.Right : BubbleSide.Left;
    }

    /// <summary>
    /// Where the panel goes so its tail's point touches the sprite's side at head height, kept
    /// inside the visible area. The anchor is in screen pixels and the panel's size in points.
    /// </summary>
    public static PixelPoint Origin(ChatAnchor anchor, BubbleSide side)
    {
        double width = Size.Width * anchor.Scale, height = Size.Height * anchor.Scale;
        double tailX = side == BubbleSide.Right ? ChatView.OuterPadding : Size.Width - ChatView.OuterPadding;
        double tailY = Size.Height - ChatView.OuterPadding - ChatView.TailFromBottom;
        double x = (side == BubbleSide.Right ? anchor.Sprite.Right : anchor.Sprite.Left) - tailX * anchor.Scale;
        double y = anchor.HeadY - tailY * anchor.Scale;
        x = Math.Clamp(x, anchor.Visible.Left, Math.Max(anchor.Visible.Left, anchor.Visible.Right - width));
        y = Math.Clamp(y, anchor.Visible.Top, Math.Max(anchor.Visible.Top, anchor.Visible.Bottom - height));
        return new PixelPoint((int)Math.Round(x), (int)Math.Round(y));
    }

    void ChooseSide()
    {
        // Without an anchor, Model.Side keeps its previous value, and Place likewise leaves the
        // position unchanged.
        if (AnchorProvider?.Invoke() is not { } anchor) return;
        Model.Side = SideFor(anchor);
    }

    void Place()
    {
        if (AnchorProvider?.Invoke() is not { } anchor) return;
        panel.Position = Origin(anchor, Model.Side);
    }
}

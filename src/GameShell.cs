/*
 * Hosts one game session inside a panel, forwarding pointer and key input to the session and
 * redrawing its board and overlays whenever the session reports a change. The constructor wires
 * the input handlers and builds one of two layouts, but the board itself is only requested from
 * the session once the shell joins the visual tree. From then on every session property change
 * runs Refresh, which rebuilds the HUD and the ready or game-over card only when what they show
 * has changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// The window that hosts a game. Knows nothing about which game you are playing — it only knows that each
/// one hands over a <see cref="GameSession"/>.
/// </summary>
public sealed class GameShell : Panel
{
    /// <summary>
    /// The shell never creates the session; it only reads from it, calls into it and reacts to its
    /// change events.
    /// </summary>
    private readonly GameSession session;
    private readonly bool desktop;
    private readonly Action onExit;
    private readonly Panel playArea = new();
    private readonly Panel cardHost = new();
    private readonly StackPanel hud = new() { Orientation = Orientation.Horizontal, Spacing = 16, VerticalAlignment = VerticalAlignment.Center };
    private Control? board;
    private bool pressing;

    private GamePhase shownPhase;
    /// <summary>
    /// Starts at -1 so the first Ready refresh sees a mode change and builds the ready card.
    /// </summary>
    private int shownMode = -1;
    private GameMeter? shownMeter;
    /// <summary>
    /// Status text and score text joined into one string, used to skip rebuilding the HUD when
    /// neither has changed.
    /// </summary>
    private string hudKey = "";

    public static Func<Look, double, BuddyPose, bool, Control>? BuddyFactory { get; set; }

    public GameShell(GameSession session, bool desktop, Action onExit)
    {
        this.session = session;
        this.desktop = desktop;
        this.onExit = onExit;
        Focusable = true;
        playArea.Background = Brushes.Transparent;
        playArea.ClipToBounds = false;

        // Presses are ignored outside Playing, so nothing reaches the game while a card is shown.
        playArea.PointerPressed += (_, e) =>
        {
            if (session.Phase != GamePhase.Playing) return;
            var point = e.GetPosition(playArea);
            pressing = true;
            // Capturing the pointer keeps move and release events coming to the play area even
            // when the drag leaves it, so pressing is reliably cleared.
            e.Pointer.Capture(playArea);
            session.PointerDown(point);
            board?.InvalidateVisual();
        };
        // While pressed, moves are drags; otherwise the hover position is written to the session,
        // unless a PointerProvider is set.
        playArea.PointerMoved += (_, e) =>
        {
            var point = e.GetPosition(playArea);
            if (pressing) session.PointerDragged(point);
            else if (session.PointerProvider == null) session.Pointer = point;
        };
        playArea.PointerReleased += (_, e) =>
        {
            // Only a release that follows a press accepted above is forwarded, so every PointerUp
            // has a matching PointerDown.
            if (!pressing) return;
            pressing = false;
            e.Pointer.Capture(null);
            session.PointerUp(e.GetPosition(playArea));
            board?.InvalidateVisual();
        };
        playArea.PointerExited += (_, _) =>
        {
            // Hover is kept during a drag, since a captured pointer can leave the area and still
            // be pressed.
            if (session.PointerProvider == null && !pressing) session.Pointer = null;
        };

        session.CursorHiddenChanged += hidden =>
            Cursor = hidden ? new Cursor(StandardCursorType.None) : null;

        // The layout is built before the board exists; playArea stays empty until the attach
        // handler below fills it.
        Children.Add(desktop ? DesktopLayout() : WindowLayout());

        // Runs on every attach, so re-attaching prepares the session again and swaps in a fresh
        // board.
        AttachedToVisualTree += (_, _) =>
        {
            session.Prepare();
            board = session.Board();
            playArea.Children.Clear();
            playArea.Children.Add(board);
            Refresh();
        };

        session.PropertyChanged += (_, _) => Refresh();
    }

    public GameSession Session => session;
    public Control? BoardControl => board;
    public Control Cards => cardHost;

    /// <summary>Translates a key event to the game's language. Returns whether the game understands it.</summary>
    public bool HandleKey(KeyEventArgs e, bool down)
    {
        // Keys GameKey cannot map are left unhandled for other controls.
        if (GameKey.From(e) is not { } key) return false;
        // Leave Ctrl / Alt / Cmd combinations to the OS.
        if (down && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0) return false;

        // A game that takes text gets raw keys only while playing; in every other case the session
        // routes the key.
        if (session.WantsText && session.Phase == GamePhase.Playing) session.HandleKey(key, down);
        else session.RouteKey(key, down);
        // Any mapped key counts as consumed, even if the game ignores it, so callers mark it
        // handled.
        return true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (HandleKey(e, true)) e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (HandleKey(e, false)) e.Handled = true;
    }

    private Control WindowLayout()
    {
        var header = new Panel { Height = 50, Margin = new Thickness(20, 0) };
        header.Children.Add(new PixelText(session.Game.Title, 2)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        var bar = new DockPanel();
        var back = new PixelButton(new PixelText("◂ Games", 2, ArcadeColor.InkSoft) { Margin = new Thickness(0, 3) },
            PixelButtonKind.Quiet, PixelButtonTone.Normal, 2, onExit) { VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(back);
        DockPanel.SetDock(back, Dock.Left);
        hud.HorizontalAlignment = HorizontalAlignment.Right;
        bar.Children.Add(hud);
        header.Children.Add(bar);

        // The card host shares the arena with playArea and is added after it, so cards draw on top
        // and are clipped to the same notched shape.
        var arena = new Panel { Width = session.Arena.Width, Height = session.Arena.Height, ClipToBounds = true };
        arena.Clip = PixelBox.Notched(new Rect(0, 0, session.Arena.Width, session.Arena.Height), 2);
        playArea.Width = session.Arena.Width;
        playArea.Height = session.Arena.Height;
        arena.Children.Add(playArea);
        arena.Children.Add(cardHost);
        var frame = new NotchedFrame
        {
            Child = arena,
            Padding = new Thickness(2),
            Margin = new Thickness(0, 0, 0, 16),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var content = new DockPanel { LastChildFill = false, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(frame, Dock.Top);
        content.Children.Add(header);
        content.Children.Add(frame);
        return new PaperBackground { Child = content };
    }

    private sealed class NotchedFrame : PixelDecorator
    {
        public override void Render(DrawingContext context) =>
            context.DrawGeometry(PixelPaint.Brush(Arcade.Outline), null,
                PixelBox.Notched(new Rect(Bounds.Size), 2));
    }

    private sealed class PaperBackground : PixelDecorator
    {
        public override void Render(DrawingContext context) =>
            context.FillRectangle(PixelPaint.Brush(Arcade.Paper), new Rect(Bounds.Size), 0);
    }

    /// <summary>
    /// Here the arena is not clipped, and the title bar and cards float over the board inside it.
    /// </summary>
    private Control DesktopLayout()
    {
        // No header and no footer — only a small bar with the title, the HUD and an Esc key to quit.
        var arena = new Panel { Width = session.Arena.Width, Height = session.Arena.Height };
        playArea.Width = session.Arena.Width;
        playArea.Height = session.Arena.Height;
        arena.Children.Add(playArea);

        var title = new PixelText(session.Game.Title, 2) { VerticalAlignment = VerticalAlignment.Center };
        var quit = new TapArea(new KeyCap("esc", 1.5), onExit) { Padding = new Thickness(0, 2), Margin = new Thickness(0, -2) };
        ToolTip.SetTip(quit, "Quit the game");
        var topBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        topBar.Children.Add(title);
        topBar.Children.Add(hud);
        topBar.Children.Add(quit);
        var panel = new PixelPanelBox(topBar, padTop: true, padBottom: true)
        {
            Padding = new Thickness(16, 8, 8, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 14, 0, 0)
        };
        arena.Children.Add(panel);
        cardHost.HorizontalAlignment = HorizontalAlignment.Center;
        cardHost.VerticalAlignment = VerticalAlignment.Center;
        arena.Children.Add(cardHost);
        return arena;
    }

    private void Refresh()
    {
        // Disabling playArea outside Playing stops board input, leaving the card above it to take
        // clicks.
        playArea.IsHitTestVisible = session.Phase == GamePhase.Playing;
        playArea.IsEnabled = session.Phase == GamePhase.Playing;

        var hudText = session.Phase == GamePhase.Playing ? session.Status : null;
        var scoreText = session.ShowsScore && !session.BoardShowsScore && session.Phase == GamePhase.Playing
            ? GameSession.Formatted(session.Score) : null;
        var key = hudText + "\u0001" + scoreText;
        if (key != hudKey)
        {
            hudKey = key;
            hud.Children.Clear();
            if (hudText != null)
                hud.Children.Add(new PixelText(hudText, 1.5, ArcadeColor.InkSoft) { VerticalAlignment = VerticalAlignment.Center });
            if (scoreText != null)
                hud.Children.Add(new PixelText(scoreText, 2) { VerticalAlignment = VerticalAlignment.Center });
        }

        var mode = session.ModeIndex;
        GameMeter? meter = session.Phase == GamePhase.Ready ? session.Meter : null;
        // Cards are rebuilt when the phase changes, when no card is shown outside Playing, or on
        // the Ready screen when the mode or meter differs. The second case also retries Over on
        // each refresh until a Result is available.
        if (session.Phase != shownPhase ||
            (cardHost.Children.Count == 0 && session.Phase != GamePhase.Playing) ||
            (session.Phase == GamePhase.Ready && (mode != shownMode || meter != shownMeter)))
        {
            shownPhase = session.Phase;
            shownMode = mode;
            shownMeter = meter;
            // In Playing the switch matches no case, so clearing here removes any card as play
            // starts.
            cardHost.Children.Clear();
            switch (session.Phase)
            {
                case GamePhase.Ready:
                    cardHost.Children.Add(GameScreens.Ready(session, desktop));
                    break;
                case GamePhase.Over when session.Result is { } result:
                    cardHost.Children.Add(GameScreens.Over(session, result, desktop, onExit));
                    break;
            }
        }

        // The board is redrawn on every refresh, even when no card or HUD text changed.
        board?.InvalidateVisual();
    }
}

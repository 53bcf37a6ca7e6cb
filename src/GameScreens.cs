/*
 * Builds the start card and the results screen for a mini-game session as stacks of controls, and
 * wraps each in Backing, which gives a bordered panel on desktop and a theme scrim otherwise.
 * Ready and Over read the session's game, modes, hint, meter and score text, and Ready also reads
 * the shared progress. Play and Again both call session.Begin, while the mode buttons call
 * PickMode. Over adds the result's best, coins, bonus and unlocked achievements. DifficultyMeter
 * draws a fixed-size ten-pip bar, ScrimBacking fills its bounds, and TapArea turns a left press
 * and release inside its bounds into Click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering;
using System.Linq;

namespace FenneFen;

/// <summary>Decoration for the mini-game interface: the menu card, the results screen, and the pixel buddy in her outfit, still, which the results show in place of the live pet.
/// Result screens do not leave on their own: <c>Done</c> leaves for wherever the game was played from.</summary>
public static class GameScreens
{
    /// <summary>How a score reads, as the session formats it.</summary>
    private static string F(int value) => GameSession.Formatted(value);

    /// <summary>The readable surface the screen sits on: desktop gets a bordered pixel panel, the handheld one a scrim so the screen stays legible over what is underneath.</summary>
    private static Control Backing(Control content, bool desktop)
    {
        // On desktop the content keeps its own alignment and the panel supplies the padding.
        if (desktop)
        {
            return new PixelPanelBox(content, null, null, true, true, 2) { Padding = new Thickness(32, 24) };
        }
        // Only the scrim path centres the content itself, so it sits in the middle of whatever
        // area the scrim is given.
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        // from the theme, so that a dark theme does not get a light screen.
        return new ScrimBacking { Child = content };
    }

    /// <summary>
    /// Replaces the control's whole margin with the given top and bottom and zero sides, and sets
    /// its horizontal alignment to Center, overriding any alignment set earlier. It returns the
    /// same control so it can be wrapped inline in Children.Add. For example, Gap(x, 12, 8) gives a
    /// top margin of 8 and a bottom margin of 12.
    /// </summary>
    private static T Gap<T>(T control, double bottom, double top = 0) where T : Control
    {
        control.Margin = new Thickness(0, top, 0, bottom);
        control.HorizontalAlignment = HorizontalAlignment.Center;
        return control;
    }

    /// <summary>The centred menu card: how to play, the power hint, the difficulty meter, the mode picker, the local high score, and the Play button.</summary>
    public static Control Ready(GameSession session, bool desktop)
    {
        var game = session.Game;
        int best = GameProgress.Shared.Best(game);
        // the whole card: how to play, the hint, the meter, the pick, the local high score, the controls line.
        var card = new StackPanel { Orientation = Orientation.Vertical };
        card.Children.Add(Gap(new PixelText(game.HowTo, 2, null, 440, HorizontalAlignment.Center), 16));
        if (session.PowerHint is { } hint)
        {
            card.Children.Add(Gap(new PixelText(hint, 1.5, null, 440, HorizontalAlignment.Center), 16));
        }
        if (session.Meter is { } meter)
        {
            card.Children.Add(Gap(new DifficultyMeter(meter), 16));
        }
        if (session.Modes.Length > 0)
        {
            var picker = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            for (int i = 0; i < session.Modes.Length; i++)
            {
                // A copy is needed because a for loop has one shared i. Without it every lambda
                // would see the final value and call PickMode(Modes.Length).
                int offset = i;
                // The button kind is fixed when the card is built, from ModeIndex at that moment.
                picker.Children.Add(new PixelLabelButton(session.Modes[i],
                    i == session.ModeIndex ? PixelButtonKind.Primary : PixelButtonKind.Plain, 2, 100,
                    () => session.PickMode(offset)));
            }
            card.Children.Add(Gap(picker, 16));
        }
        if (best > 0 && session.ShowsScore)
        {
            card.Children.Add(Gap(new PixelText("Best " + F(best), 2, ArcadeColor.InkSoft, null, HorizontalAlignment.Left), 16));
        }
        // Play gets a top margin of 8 and a bottom margin of 12, and it calls the same
        // session.Begin as Again on the results screen.
        card.Children.Add(Gap(new PixelLabelButton("Play", PixelButtonKind.Primary, 3, 190, session.Begin), 12, 8));
        // With modes on desktop this reads "← → to pick  ·  space to start  ·  esc to quit". With
        // no modes off desktop it is just "or press space".
        string controls = (session.Modes.Length == 0 ? "" : "← → to pick  ·  ")
            + (desktop ? "space to start  ·  esc to quit" : "or press space");
        card.Children.Add(Gap(new PixelText(controls, 1.5, ArcadeColor.InkSoft, null, HorizontalAlignment.Left), 0));

        return Backing(card, desktop);
    }

    /// <summary>The results: how many, what it was worth, the high score when it beat the last, and what was unlocked. <paramref name="onExit"/> leaves for wherever the game was played from, not back to its own menu.</summary>
    public static Control Over(GameSession session, GameResult result, bool desktop, System.Action onExit)
    {
        bool best = result.IsNewBest;
        var results = new StackPanel { Orientation = Orientation.Vertical };
        if (!desktop)
        {
            // A new best picks the happy, arms-up pose, and any other result picks open eyes and a
            // small mouth.
            var appearance = best
                ? new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile, Arms = ArmStyle.Up }
                : new BuddyPose { Eyes = EyeStyle.Open, Mouth = MouthStyle.Small };
            var look = GameProgress.Shared.ShownLook;
            // The factory is used when one is set. If it is null, or it returns null, the still
            // buddy is built instead, at a cell size of 4.
            Control buddy = GameShell.BuddyFactory?.Invoke(look, 4, appearance, best) ?? StillBuddy(look, 4, appearance);
            results.Children.Add(Gap(buddy, 8));
        }
        results.Children.Add(Gap(new PixelText(session.OverTitle, 3, null, 520, HorizontalAlignment.Center), 8));
        if (session.OverDetail is { } detail)
        {
            results.Children.Add(Gap(new PixelText(detail, 2, ArcadeColor.InkSoft, 440, HorizontalAlignment.Center), 16));
        }
        if (session.ShowsScore)
        {
            // A score that reads as a plain number ticks up; any other text is shown as it is.
            string unit = MiniGameExtensions.ScoreUnitFor(session.Game, session.Score);
            // The ticking number is used only when ScoreText matches exactly F(Score), a space and
            // the unit for that score. The suffix lambda asks for the unit with each number shown,
            // so the unit can follow the number as it ticks.
            Control scoreText = session.ScoreText == F(session.Score) + " " + unit
                ? new TickingNumber(session.Score, 5, null, "", "", true, true, false, 0.5,
                    number => " " + MiniGameExtensions.ScoreUnitFor(session.Game, number))
                : new PixelText(session.ScoreText, 5, null, null, HorizontalAlignment.Left);
            results.Children.Add(Gap(scoreText, 12));
        }
        // coins and the Premium bonus, beside the best, on one line.
        var stats = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        if (session.ShowsScore)
        {
            // A new best shows "New best" in the tint colour in place of the number. Otherwise it
            // shows result.Best in the soft ink.
            stats.Children.Add(new PixelText(best ? "New best" : "Best " + F(result.Best), 2,
                best ? ArcadeColor.Tint : ArcadeColor.InkSoft, null, HorizontalAlignment.Left));
        }
        if (result.Coins > 0)
        {
            var coins = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            coins.Children.Add(new PixelCoins(result.Coins - result.Bonus, 2, "+", ArcadeColor.InkSoft, true, 1.1, false));
            if (result.Bonus > 0)
            {
                // beside the game's own coins: "+10 Premium" beside "+5", not a caption above it.
                coins.Children.Add(new PixelText("+" + F(result.Bonus) + " Premium", 1.5, ArcadeColor.InkSoft, null,
                    HorizontalAlignment.Left) { VerticalAlignment = VerticalAlignment.Bottom });
            }
            stats.Children.Add(coins);
        }
        // The row is added even when neither the best nor the coins went into it.
        results.Children.Add(Gap(stats, 16));
        if (result.Unlocked.Count > 0)
        {
            var unlocked = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
            unlocked.Children.Add(new PixelText(result.Unlocked.Count == 1
                ? "Achievement unlocked"
                : $"{result.Unlocked.Count} achievements unlocked", 1.5, ArcadeColor.InkSoft, null,
                HorizontalAlignment.Left));
            foreach (var achievement in result.Unlocked.Take(2))
            {
                // A star, the name, then its detail, on one line.
                var card = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                card.Children.Add(new PixelText("★", 2, ArcadeColor.Ink, null, HorizontalAlignment.Left));
                card.Children.Add(new PixelText(achievement.Title, 2, null, null, HorizontalAlignment.Left));
                card.Children.Add(new PixelText(achievement.Detail, 1.5, ArcadeColor.InkSoft, null,
                    HorizontalAlignment.Left));
                unlocked.Children.Add(card);
            }
            if (result.Unlocked.Count > 2)
            {
                unlocked.Children.Add(new PixelText($"and {result.Unlocked.Count - 2} more in Trophies", 1.5,
                    ArcadeColor.InkSoft, null, HorizontalAlignment.Left));
            }
            results.Children.Add(Gap(unlocked, 16));
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // The label differs by platform, but the button always calls onExit.
        buttons.Children.Add(new PixelLabelButton(desktop ? "Done" : "Games", PixelButtonKind.Plain, 2, 120, onExit));
        buttons.Children.Add(new PixelLabelButton("Again", PixelButtonKind.Primary, 2, 120, session.Begin));
        results.Children.Add(Gap(buttons, 0, 8));

        return Backing(results, desktop);
    }

    /// <summary>The pixel buddy, still, in an outfit and a mood. On the results screen, where the live pet used to be.</summary>
    public static Control StillBuddy(
        Look look,
        double cell,
        BuddyPose pose)
    {
        var sprite = new BuddySpriteView(pose, cell, look, 0) { VerticalAlignment = VerticalAlignment.Bottom };
        // The box is a fixed 18 by 23 cells, so a cell of 4 gives 72 by 92. The sprite is
        // bottom-aligned so it stands on the box's floor.
        var box = new Panel { Width = 18 * cell, Height = 23 * cell };
        box.Children.Add(sprite);
        return box;
    }
}

/// <summary>The one background for the mini-game screens: a mostly opaque wash of the theme’s neutral scrim.</summary>
public sealed class ScrimBacking : PixelDecorator
{
    public override void Render(DrawingContext context)
    {
        // Fills the full bounds rather than just the child's, at 0.88 opacity, so the wash covers
        // all the area the backing is given.
        context.FillRectangle(
            PixelPaint.Brush(Arcade.Neutrals.Scrim.Opacity(0.88)),
            new Rect(Bounds.Size), 0);
    }
}

/// <summary>How hard a game says it is: ten small squares, lit ones darker, with a line under so the number means something.</summary>
public sealed class DifficultyMeter : StackPanel
{
    public GameMeter Meter { get; }

    public DifficultyMeter(GameMeter meter)
    {
        Meter = meter;
        Orientation = Orientation.Vertical;
        Spacing = 8;
        // With no level, only the note is shown. With a level, the label and the bar sit centred
        // on one row above it.
        if (meter.Level is { } level)
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            bar.HorizontalAlignment = HorizontalAlignment.Center;
            bar.Children.Add(new PixelText($"Difficulty {level} of 10", 2, null, null, HorizontalAlignment.Left));
            bar.Children.Add(new Bar(level) { VerticalAlignment = VerticalAlignment.Center });
            Children.Add(bar);
        }
        Children.Add(new PixelText(meter.Note, 1.5, ArcadeColor.InkSoft, 440, HorizontalAlignment.Center)
        {
            HorizontalAlignment = HorizontalAlignment.Center
        });
    }

    /// <summary>118 wide and eight tall, every time: ten pips and their gaps, whatever level they are set to.</summary>
    private sealed class Bar : PixelControl
    {
        private readonly int level;
        public Bar(int level) { this.level = level; }
        /// <summary>
        /// The size ignores the space on offer. Ten 10-wide pips start 12 apart, so the last one
        /// spans 108 to 118.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => new Size(118, 8);
        public override void Render(DrawingContext context)
        {
            var lit = PixelPaint.Brush(Arcade.Ink);
            var unlit = PixelPaint.Brush(Arcade.Rule);
            for (int i = 0; i < 10; i++)
            {
                // Pips below level are lit, so level 3 lights pips 0 to 2. A level above 10 lights
                // all ten, and 0 or less lights none.
                context.FillRectangle(i < level ? lit : unlit, new Rect(i * 12, 0, 10, 8), 0);
            }
        }
    }
}

/// <summary>A transparent hit target over its content: it takes a left press, captures the pointer, and raises <see cref="Click"/> when released inside its own bounds, with no edge drawn.</summary>
public sealed class TapArea : Decorator, ICustomHitTest
{
    /// <summary>
    /// Set only by a left press on this area, and cleared on release or capture loss. A release
    /// after a press that began elsewhere therefore never clicks.
    /// </summary>
    private bool pressed;
    public event System.Action? Click;

    public TapArea(Control content, System.Action? action = null)
    {
        Child = content;
        if (action != null)
        {
            // The optional action is just one more Click handler, so later subscribers run
            // alongside it.
            Click += action;
        }
        // the whole area is clickable, so it shows the hand.
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
    }

    /// <summary>Hit anywhere inside the bounds, even where nothing is drawn.</summary>
    public bool HitTest(Point point) => new Rect(Bounds.Size).Contains(point);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // A press with no left button is left unhandled, so it passes on to whatever else handles
        // it.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        pressed = true;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!pressed)
        {
            return;
        }

        pressed = false;
        // The capture is released and pressed is cleared before Click runs, so a handler that
        // rebuilds the screen finds no press still pending.
        e.Pointer.Capture(null);
        e.Handled = true;
        // The position is taken relative to this control. Releasing outside the bounds cancels the
        // tap without clicking.
        if (new Rect(Bounds.Size).Contains(e.GetPosition(this)))
        {
            Click?.Invoke();
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture, for instance to another control, clears the press so that no later
        // release can click.
        pressed = false;
    }

    /// <summary>Raises the click without a pointer.</summary>
    public void PerformClick() => Click?.Invoke();
}

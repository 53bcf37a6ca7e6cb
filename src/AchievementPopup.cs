/*
 * Builds a celebration card and shows it in a separate top-most, click-through window that sits
 * above an anchor area and then closes itself. Show picks the words and the lifetime, and Present
 * replaces any note already up, creates the window, places it with Follow and starts the fade-in.
 * Present also schedules FadeOut, and FadeOut schedules Hide. The panel, card, slide and dismissal
 * fields hold the note currently up. Hide clears all of them and cancels whichever timer is
 * pending, so a later note never inherits an earlier note's timer. Follow is public so the note
 * can be repositioned while it is up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace FenneFen;

/// <summary>A popup's words, with the skin to show when it celebrates a skin unlock, so the buddy who just earned it is the one shown in it.</summary>
public sealed record PopupNotice(string Heading, string Title, string Line, Skin? Skin);

/// <summary>The content of the celebration — the same card for achievements and for a skin unlock, so the two only differ in their words (and whether a buddy wearing the celebrated skin is shown). Its own type so the wording and the layout can be exercised without showing a window.</summary>
public static class AchievementPopupView
{
    /// <summary>The names queued up together, joined as prose.</summary>
    public static string Title(IReadOnlyList<Achievement> achievements)
    {
        // Two or fewer titles are joined with commas; a longer list names the first and counts the
        // rest, so ["Early", "Fed", "Pet"] gives "Early and 2 more". An empty list gives an empty
        // string.
        var names = achievements.Select(achievement => achievement.Title).ToList();
        return names.Count <= 2 ? string.Join(", ", names) : names[0] + " and " + (names.Count - 1) + " more";
    }

    /// <summary>The little header above the names.</summary>
    public static string Heading(IReadOnlyList<Achievement> achievements) =>
        achievements.Count == 1 ? "Achievement unlocked" : achievements.Count + " achievements unlocked";

    /// <summary>Only when there is exactly one achievement, its description; a crowd is summarised by its count instead.</summary>
    public static string? Line(IReadOnlyList<Achievement> achievements) =>
        achievements.Count == 1 ? achievements[0].Detail : null;

    /// <summary>The popup's contents — kept apart from the window it goes in, so it can be measured and checked for size on its own.</summary>
    public static Control Make(IReadOnlyList<Achievement> achievements) => Make(Heading(achievements), Title(achievements), Line(achievements), null);

    /// <summary>The card for a notice, with a buddy wearing its skin when it has one.</summary>
    public static Control Make(PopupNotice notice) => Make(notice.Heading, notice.Title, notice.Line, notice.Skin);

    /// <summary>The popup's contents: a happy buddy in the skin, or a star, beside the words, inside a pixel panel.</summary>
    private static Control Make(string heading, string title, string? line, Skin? skin)
    {
        var text = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            Children =
            {
                new PixelText(heading, 1.5, ArcadeColor.InkSoft),
                new PixelText(title, 2, wrap: 220),
            },
        };
        // The description line appears only for a single achievement or a notice that has one;
        // otherwise the card has just the heading and the title.
        if (line is not null)
        {
            text.Children.Add(new TextBlock
            {
                Text = line,
                FontFamily = ArcadeFonts.Body,
                FontSize = 11,
                Foreground = new SolidColorBrush(Arcade.InkSoft),
                MaxWidth = 220,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Left,
            });
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // A skin gets a smiling buddy wearing it; without one, a gold star takes its place.
        if (skin is { } worn)
        {
            row.Children.Add(new BuddySpriteView(new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile }, 2, new Look { Skin = worn })
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 12, 0, 0),
            });
        }
        else row.Children.Add(new PixelText("★", 2, Arcade.Gold) { VerticalAlignment = VerticalAlignment.Top });
        row.Children.Add(text);

        var panel = new PixelPanelBox(new Border
        {
            Padding = new Thickness(12, 8, 12, 12),
            Child = row,
        }, showCorners: true);

        // A little room around the panel, its drop shadow has to fit in the window.
        return new Border { Padding = new Thickness(4), Child = panel, Background = Brushes.Transparent };
    }
}

/// <summary>
/// A small balloon note that drifts in above a buddy, says its piece, and slides away on its own.
/// It is held above the anchored buddy's head and follows it while it is up.
/// </summary>
public sealed class AchievementPopup
{
    /// <summary>
    /// Delays passed to BuddyClock.After: how long a note stays up, a longer stay for notices, and
    /// how long the fade-out is given before the window closes.
    /// </summary>
    private const double Lifetime = 3;
    private const double NoticeLifetime = 7;
    private const double Fade = 0.2;

    /// <summary>
    /// Non-null exactly while a note is up; IsShowing and Hide rely on this.
    /// </summary>
    private Window? panel;
    private Control? card;
    private TranslateTransform? slide;
    /// <summary>
    /// The one pending timer, first the lifetime wait and then the fade wait, kept so Hide can
    /// cancel it.
    /// </summary>
    private IDisposable? dismissal;

    /// <summary>The area the note sits above, in desktop coordinates.</summary>
    public Func<Rect?>? Anchor { get; set; }

    /// <summary>Whether one's up.</summary>
    public bool IsShowing => panel is not null;

    /// <summary>The popup's own window, once it's up — null until it is (and after it's hidden).</summary>
    public Window? Panel => panel;

    /// <summary>Brings them up, a banner above the buddy, fading away on its own — nothing when the list's empty.</summary>
    public void Show(IReadOnlyList<Achievement> achievements)
    {
        // An empty list leaves any note already showing untouched.
        if (achievements.Count == 0) return;
        Present(AchievementPopupView.Make(achievements), Lifetime);
    }

    /// <summary>A note about something that just happened that no achievement covers — say, a brand-new skin. Anchored, drifting and fading exactly as the achievements' is, only with its own words and the buddy wearing the skin, and up for longer.</summary>
    public void Show(PopupNotice notice) => Present(AchievementPopupView.Make(notice), NoticeLifetime);

    private void Present(Control view, double lifetime)
    {
        // Without this, the earlier note's timer would still fire and fade out the new card early.
        Hide();

        // Starts just below where it should end up, and eases up into place as it fades in — a small bit of motion rather than a pop. Left in place and without transitions when reduce-motion is on.
        var reduceMotion = Desktop.Current.ReduceMotion;
        // Starts 6 units low so that setting Y to 0 later slides the card up.
        slide = new TranslateTransform(0, reduceMotion ? 0 : 6);
        view.RenderTransform = slide;
        // Set before any transitions are attached, so the card starts invisible at once rather
        // than animating towards 0.
        view.Opacity = 0;
        if (!reduceMotion)
        {
            var easing = new CubicEaseOut();
            var duration = TimeSpan.FromSeconds(0.18);
            view.Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = duration, Easing = easing },
            };
            slide.Transitions = new Transitions
            {
                new DoubleTransition { Property = TranslateTransform.YProperty, Duration = duration, Easing = easing },
            };
        }

        // Top-most and click-through, never in the taskbar and never activated, so it doesn't take focus from whatever was being worked in. No background, so only the note itself is drawn.
        var window = new Window
        {
            Title = "FenneFen Achievement",
            Topmost = true,
            CanResize = false,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            Background = null,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            WindowStartupLocation = WindowStartupLocation.Manual,
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = view,
        };
        Desktop.Current.MakeOverlay(window);
        Desktop.Current.SetClickThrough(window, true);
        panel = window;
        card = view;
        // The first Follow places the window before it appears, using the card's measured size
        // because the window has no bounds yet.
        Follow();
        // The shown window's bounds may still be a new window's default size until it shrinks to
        // the card, so it is placed again once opened and whenever its size changes.
        window.Opened += (_, _) => Follow();
        window.SizeChanged += (_, _) => Follow();
        window.Show();
        Desktop.Current.KeepOnTop(window);
        Follow();

        // Fades in and eases up into place, then fades out once its lifetime has passed.
        view.Opacity = 1;
        slide.Y = 0;
        // With reduce-motion on there are no transitions, so the two assignments above make the
        // card appear at once.
        dismissal = BuddyClock.After(lifetime, FadeOut);
    }

    /// <summary>The window's size in physical pixels, measured from the card while the window has no bounds yet.</summary>
    private Size PixelSize()
    {
        // With no note up, this gives a zero size.
        if (panel is null || card is null) return default;
        // A missing or zero scaling is treated as 1; for example, a 200 by 80 card at scaling 1.5
        // becomes 300 by 120 pixels.
        var scale = panel.RenderScaling is > 0 ? panel.RenderScaling : 1;
        var bounds = panel.Bounds.Size;
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            // Before the first layout the window's bounds are empty, so the card is measured with
            // no limits to find its natural size.
            card.Measure(Size.Infinity);
            bounds = card.DesiredSize;
        }
        return new Size(Math.Round(bounds.Width * scale), Math.Round(bounds.Height * scale));
    }

    /// <summary>Positions the balloon above the anchored buddy — below it when there's no room above — clamped inside the visible part of the screen under it.</summary>
    public void Follow()
    {
        // Does nothing when no note is up or the anchor gives no area.
        if (panel is null || Anchor?.Invoke() is not { } area) return;

        var size = PixelSize();
        // Centred above the area with a 6-unit gap: an area centred at x 500 with top 400 and a
        // 300 by 120 card gives x 350 and y 274.
        var x = Math.Round(area.Center.X - size.Width / 2, MidpointRounding.AwayFromZero);
        var y = Math.Round(area.Y - 6 - size.Height, MidpointRounding.AwayFromZero);

        var areas = BuddyController.ScreenAreas();
        var center = area.Center;
        // Uses the screen that contains the anchor's centre, falling back to the first screen;
        // with no screens at all, the position is left unclamped.
        var screen = areas.FirstOrDefault(candidate => candidate.Frame.Contains(center));
        if (screen == default && areas.Count > 0) screen = areas[0];
        if (screen != default)
        {
            var visible = screen.Visible;
            // When the note would poke above the visible top, it flips to 6 units below the area
            // instead.
            if (y < visible.Y + 4) y = Math.Round(area.Bottom + 6, MidpointRounding.AwayFromZero);
            // Keeps a 4-unit margin on every side; Max is applied last, so if the card is wider
            // than the visible area, its left edge wins. For example, with the visible right edge
            // at 1920 and a width of 300, x 1700 becomes 1616.
            x = Math.Max(visible.X + 4, Math.Min(visible.Right - size.Width - 4, x));
            y = Math.Max(visible.Y + 4, Math.Min(visible.Bottom - size.Height - 4, y));
        }

        var position = new PixelPoint((int)x, (int)y);
        // The window is moved only when its position actually changes, which keeps repeated calls
        // cheap while the buddy is still.
        if (panel.Position != position) panel.Position = position;
    }

    /// <summary>Takes the displayed note down at once, along with any pending fade.</summary>
    public void Hide()
    {
        // Cancels whichever wait is pending, so no FadeOut or Hide fires later against a note that
        // is already gone.
        dismissal?.Dispose();
        dismissal = null;
        panel?.Close();
        panel = null;
        card = null;
        slide = null;
    }

    /// <summary>
    /// Runs when the lifetime ends: it fades the card out and then schedules Hide.
    /// </summary>
    private void FadeOut()
    {
        // The note was already hidden, so there is nothing to fade.
        if (card is null) return;
        card.Opacity = 0;
        // Slides back down the same 6 units it rose from, unless reduce-motion is on.
        if (slide is not null && !Desktop.Current.ReduceMotion) slide.Y = 6;
        // Replaces the finished lifetime timer with the closing timer, so Hide can still cancel
        // it.
        dismissal = BuddyClock.After(Fade, Hide);
    }
}

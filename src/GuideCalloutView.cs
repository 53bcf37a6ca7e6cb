/*
 * Builds the guide's speech bubble from a GuideModel inside a fixed-width PixelPanelBox. The
 * bubble holds a header row with the counter and skip link, the title with an optional glyph, the
 * step's line and note, and a row of action buttons. A GuideTail sits beside it, aimed at the
 * control being described. The view listens to the model, the theme and the pet's progress only
 * while attached. Text or button changes rebuild the whole bubble, while pointing and lit changes
 * only redraw the tail or the glyph. The glyph classes turn grids of key characters into coloured
 * cells through GuidePixelArt.
 */
namespace FenneFen;

using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

/// The callout a guide step sits in: a PixelPanelBox speech frame carrying the
/// step's title, what it says, and either two buttons or a skip link.
public sealed class GuideCalloutView : Panel
{
    readonly GuideModel model;
    readonly Action onSkip, onNext;
    readonly Action onNotNow;
    readonly GuideTail tail;
    /// <summary>
    /// Build swaps a new bubble into this host each time, so the host and the tail keep their
    /// places in Children while the content changes.
    /// </summary>
    readonly Decorator bubbleHost = new() { Margin = new Thickness(12) };

    public GuideCalloutView(
        GuideModel model, Action onSkip, Action onNext, Action? onNotNow = null)
    {
        this.model = model;
        this.onSkip = onSkip;
        this.onNext = onNext;
        // A no-op stands in when no handler is given, so a Not now button built later always has
        // something to call.
        this.onNotNow = onNotNow ?? (() => { });
        tail = new GuideTail(model);
        // The tail is added after the bubble host, and Panel draws later children on top, so the
        // tail overlaps the bubble's edge rather than sitting under it.
        Children.Add(bubbleHost);
        Children.Add(tail);
        // Built once here so the buttons and glyph exist before the view is attached; attaching
        // builds again.
        Build();
    }

    /// null on the last step, where there's nothing left to skip.
    public PixelButton? SkipButton { get; private set; }
    public PixelButton? NextButton { get; private set; }
    public PixelButton? NotNowButton { get; private set; }
    public PixelText? CounterText { get; private set; }
    public GuidePixelArt? Glyph { get; private set; }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs _)
    {
        base.OnAttachedToVisualTree(_);
        // Each subscription has a matching removal on detach. The model and the shared theme and
        // progress sources can outlive this view, and without the removal a detached callout would
        // keep rebuilding.
        model.PropertyChanged += OnModel;
        ArcadeTheme.Changed += Build;
        GameProgress.Shared.Changed += OnProgress;
        // Rebuilds because the model, theme or skin may have changed while detached, when no
        // handler was listening.
        Build();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs _)
    {
        base.OnDetachedFromVisualTree(_);
        model.PropertyChanged -= OnModel;
        ArcadeTheme.Changed -= Build;
        GameProgress.Shared.Changed -= OnProgress;
    }

    /// The pet's look sets the palette, so a new skin rebuilds the callout.
    Skin builtSkin;
    void OnProgress()
    {
        // Progress changes that leave the skin alone skip the rebuild, since only the skin affects
        // what Build draws from progress.
        if (GameProgress.Shared.ShownLook.Skin != builtSkin)
            Build();
    }

    void OnModel(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Edge, Tail and Pointing are read only in GuideTail.Render, so a redraw is enough and
            // the bubble keeps its controls.
            case nameof(GuideModel.Edge) or nameof(GuideModel.Tail)
                or nameof(GuideModel.Pointing):
                tail.InvalidateVisual();
                break;
            // Lit only changes the glyph's right button, so only the glyph
            // redraws here.
            case nameof(GuideModel.Lit):
                // Glyph is null on every step except Chat and Camera.
                Glyph?.InvalidateVisual();
                break;
            // These values change which text and buttons exist, so the whole bubble is recreated
            // and the button properties point at the new instances.
            case nameof(GuideModel.Shown) or nameof(GuideModel.Button)
                or nameof(GuideModel.NotNow) or nameof(GuideModel.PetName):
                Build();
                break;
        }
    }

    /// Announces the current step to screen readers.
    public void Announce()
    {
        // Assertive makes screen readers speak the new name straight away. This reads model.Step,
        // while Build reads model.Shown. For Offer, Spoken returns null and the name is cleared.
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Assertive);
        AutomationProperties.SetName(this,
            GuideCopy.Spoken(model.Step, model.PetName));
    }

    public void Build()
    {
        // Captured once per build, so the palette and the skin it came from
        // stay together.
        var look = GameProgress.Shared.ShownLook;
        // Kept so OnProgress can tell whether the skin changed since this build.
        builtSkin = look.Skin;
        var theme = builtSkin.Palette;
        var step = model.Shown;
        var (n, total) = GuideCopy.Counter(step);

        var body = new StackPanel();

        // The counter on the left, then the skip link on the right. The skip
        // link doesn't appear on the last step: there's nothing left to skip.
        var top = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        CounterText = new PixelText($"{n} / {total}", 1.5, ArcadeColor.InkSoft)
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(CounterText, $"Step {n} of {total}");
        top.Children.Add(CounterText);

        // Cleared first so that on Finish, where no skip link is built, the property doesn't keep
        // the previous step's button.
        SkipButton = null;
        if (step != GuideStep.Finish)
        {
            var skipLabel = new PixelText("Skip tutorial", 1.5, ArcadeColor.InkSoft);
            // The negative right margin lets the link extend 3 units past its column, into the
            // bubble's padding.
            SkipButton = new PixelButton(skipLabel, PixelButtonKind.Quiet,
                PixelButtonTone.Normal, 1.5, onSkip)
            {
                Margin = new Thickness(0, 0, -3, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Only the label changes colour on hover.
            SkipButton.PointerEntered += (_, _) => skipLabel.Color = ArcadeColor.Ink;
            SkipButton.PointerExited += (_, _) => skipLabel.Color = ArcadeColor.InkSoft;
            AutomationProperties.SetName(SkipButton, "Skip the tutorial");
            Grid.SetColumn(SkipButton, 1);
            top.Children.Add(SkipButton);
        }
        body.Children.Add(top);

        // Title and glyph side by side, both centred vertically.
        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 12, 0, 0),
        };
        head.Children.Add(new PixelText(GuideCopy.Title(step, model.PetName), 2.5,
            null, 13 * 16)
        {
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Which control each step is pointing at, as pixel art in the same
        // language as the title it stands beside.
        Glyph = step switch
        {
            GuideStep.Chat => RightClickGlyph.Make(() => model.Lit, theme.Tint),
            GuideStep.Camera => GuideCameraGlyph.Make(theme.Tint),
            _ => null,
        };
        // The Chat glyph holds a closure over model.Lit and reads it each time a colour is looked
        // up during render. That is why a Lit change only needs InvalidateVisual and not a
        // rebuild.
        if (Glyph != null)
        {
            Glyph.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(Glyph, 1);
            head.Children.Add(Glyph);
        }
        body.Children.Add(head);

        // What the step says, at 13px with 8px above it.
        var line = ShellText.Make(GuideCopy.Line(step), 13, Arcade.Ink);
        line.LineSpacing = 2;
        line.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(line);

        // Softer ink, same weight, placed between the line above and the buttons.
        if (GuideCopy.Note(step) is { } aside)
        {
            var note = ShellText.Make(aside, 11, Arcade.InkSoft);
            // The final note carries clickable Terms/Privacy links, same as
            // the consent popup's ChatConsent.Linked wiring.
            if (step == GuideStep.Finish)
            {
                // ChatConsent.Linked turns the note into runs with the Terms and Privacy links
                // coloured in the pet's tint.
                var inlines = new InlineCollection();
                inlines.AddRange(
                    ChatConsent.Linked(aside, theme.Tint, ArcadeFonts.Body));
                // Text is cleared so the TextBlock shows only the linked inlines and not the plain
                // string as well.
                note.Text = null;
                note.Inlines = inlines;
            }
            note.Margin = new Thickness(0, 4, 0, 0);
            body.Children.Add(note);
        }

        // Both are reset so a step without a given button leaves its property null.
        NotNowButton = null;
        NextButton = null;
        // The row appears when there is either a Not now option or a Next or Done button. With
        // Button None and NotNow false, the bubble ends at the note. With both present, Not now
        // sits left of the primary button and the pair is right-aligned.
        if (model.Button != GuideButton.None || model.NotNow)
        {
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
            };
            // Not now, when the step offers it, goes through onNotNow.
            if (model.NotNow)
            {
                var noLabel = new PixelText($"{GuideCopy.NotNow}", 2, ArcadeColor.Ink);
                NotNowButton = new PixelButton(noLabel, PixelButtonKind.Plain,
                    PixelButtonTone.Normal, 2, onNotNow);
                AutomationProperties.SetName(NotNowButton,
                    $"{GuideCopy.NotNow}, go to the next step");
                actions.Children.Add(NotNowButton);
            }
            if (model.Button != GuideButton.None)
            {
                var label = GuideCopy.Action(model.Button);
                NextButton = new PixelButton(new PixelText(label, 2, ArcadeColor.OnAccent),
                    PixelButtonKind.Primary, PixelButtonTone.Normal, 2, onNext);
                AutomationProperties.SetName(NextButton, label);
                actions.Children.Add(NextButton);
            }
            body.Children.Add(actions);
        }

        // A new frame replaces the old one each build. The fixed width keeps the bubble the same
        // size from step to step, while its height follows the text.
        bubbleHost.Child = new PixelPanelBox(body)
        {
            Padding = new Thickness(16),
            Width = 288,
        };

        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Assertive);
        AutomationProperties.SetName(this,
            GuideCopy.Spoken(step, model.PetName));
        // Redrawn after every rebuild so the tail matches the new step even when no pointing
        // property changed.
        tail.InvalidateVisual();
    }
}

/// The panel's tail, aimed at the control the step describes.
public sealed class GuideTail : Control
{
    readonly GuideModel model;

    public GuideTail(GuideModel model)
    {
        this.model = model;
        // The tail takes no pointer input, so clicks over it go to whatever lies beneath.
        IsHitTestVisible = false;
        // Nearest-neighbour, the same as every other pixel surface here, so
        // the arrow can't pick up a soft edge on a non-integer DPI.
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
    }

    public override void Render(DrawingContext context)
    {
        // Nothing is drawn while the step points at nothing.
        if (!model.Pointing)
            return;
        // GuideLayout gives each cell of the tail, as outline or paper.
        foreach (var (rect, isOutline) in GuideLayout.TailRects(
            model.Edge, model.Tail, Bounds.Size))
        {
            // Each cell is a separate rectangle filled with either outline or paper colour.
            PixelPaint.FillRect(context, rect, isOutline ? Arcade.Outline : Arcade.Paper);
        }
    }
}

/// A mouse with its right button lit, drawn in the same chunky pixel language
/// as the menu it opens. The right button is lit only while [lit] says so.
public static class RightClickGlyph
{
    // Nine columns wide and eleven tall, with the right button three cells
    // across and three down.
    public static readonly string[] Rows =
    {
        ".OOOOOOO.",
        "OLLLOrrrO",
        "OLLLOrrrO",
        "OLLLOrrrO",
        "OOOOOOOOO",
        "OLLLLLLLO",
        "OLLLLLLLO",
        "OLLLLLLLO",
        "OLLLLLLLO",
        ".OLLLLLO.",
        "..OOOOO..",
    };

    /// <summary>
    /// The colour is chosen per cell at draw time, so 'r' follows lit() on each render. '.' and any
    /// other key map to null.
    /// </summary>
    public static GuidePixelArt Make(Func<bool> lit, Color tint) =>
        new(Rows, key => key switch
        {
            'O' => Arcade.Outline,
            'L' => Arcade.PaperDeep,
            'r' => lit() ? tint : Arcade.PaperDeep,
            _ => null,
        });
}

/// A chunky camera, the glyph beside the Camera step's title. Key 'T' is the
/// pet's tint, as RightClickGlyph's lit key ('r') is, so the two read as the
/// same fill; 'P' is paper, for the lens and the flash.
public static class GuideCameraGlyph
{
    /// <summary>
    /// Eleven columns by ten rows, drawn at 33 by 30 pixels.
    /// </summary>
    public static readonly string[] Rows =
    {
        "..OOOO.....",
        ".OOOOOOOOO.",
        "OTTTTTTTPTO",
        "OTTTOOOTTTO",
        "OTTOPPPOTTO",
        "OTTOPPPOTTO",
        "OTTOPPPOTTO",
        "OTTTOOOTTTO",
        "OTTTTTTTTTO",
        ".OOOOOOOOO.",
    };

    public static GuidePixelArt Make(Color tint) =>
        new(Rows, key => key switch
        {
            'O' => Arcade.Outline,
            'T' => tint,
            'P' => Arcade.Paper,
            _ => null,
        });
}

/// Pixel art from rows of key characters, drawn at three pixels a cell.
public sealed class GuidePixelArt : PixelControl
{
    const double Cell = 3;
    readonly Func<char, Color?> colors;

    public GuidePixelArt(string[] rows, Func<char, Color?> colors)
    {
        ArtRows = rows;
        this.colors = colors;
    }

    public string[] ArtRows { get; }

    /// <summary>
    /// Width comes from the first row only, so every row is expected to be as long. The mouse
    /// glyph's 9 by 11 grid measures 27 by 33, and an empty grid measures 0 by 0.
    /// </summary>
    protected override Avalonia.Size MeasureOverride(Avalonia.Size _) =>
        new((ArtRows.Length == 0 ? 0 : ArtRows[0].Length) * Cell, ArtRows.Length * Cell);

    public override void Render(DrawingContext context)
    {
        PixelDrawing.DrawPixels(context, ArtRows, default, Cell, colors);
    }
}

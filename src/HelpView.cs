/*
 * Builds the scrolling "How to play" page. It has an intro row with the guide button and a species
 * motif, a two-column grid of demo cards, an achievements note and the list of mythic powers. Each
 * card shows the director's demo for its topic and reports hover in and out to the director. The
 * director's ActiveChanged then moves the highlight between cards. Event subscriptions are tied to
 * the visual tree: they are added on attach and removed on detach. A name change always rebuilds
 * the page, but a theme change rebuilds only when the skin or dark mode differs from the last
 * build.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace FenneFen;

/// <summary>The guide's "How to play" body: the buddy doing each trick being described, cards next to
/// the copy, and an achievements note at the end. Rebuilds on a skin or theme change and follows the
/// desktop buddy's name.</summary>
public sealed class HelpView : UserControl
{
    /// <summary>
    /// The minimum width fits two 360 px columns, the 12 px gap and 16 px margins on both sides:
    /// 360 + 360 + 12 + 32 = 764.
    /// </summary>
    public HelpView(HelpDirector director) { this.director = director; MinWidth = 764; MinHeight = 360; Content = scroller; Build(); }

    /// <summary>The demo cards, in topic order.</summary>
    public List<HelpCard> Cards { get; } = new();

    /// <summary>The Guide button in the header.</summary>
    public PixelLabelButton GuideButton { get; private set; } = null!;

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // The name is baked into the intro and note strings, so any rename needs a full rebuild.
        PetName.DidChange += Build;
        ArcadeTheme.Changed += Rebuild;
        director.ActiveChanged += SyncActive;
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        PetName.DidChange -= Build;
        ArcadeTheme.Changed -= Rebuild;
        director.ActiveChanged -= SyncActive;
    }

    void Rebuild()
    {
        var look = GameProgress.Shared.ShownLook;
        // Theme events that change neither the skin nor dark mode are ignored, because key holds
        // both values from the last build.
        if (look.Skin != key.Skin || Arcade.IsDark != key.Dark) Build();
    }

    /// <summary>Frame-cheap refresh: repaints only the cards whose highlight just changed.</summary>
    void SyncActive()
    {
        // The Active setter returns early when nothing changed, so only cards that gain or lose
        // the highlight repaint.
        foreach (var card in Cards) card.Active = director.Active == card.Demo.Topic;
    }

    void Build()
    {
        var look = GameProgress.Shared.ShownLook;
        key = (look.Skin, Arcade.IsDark);
        var palette = look.Skin.Palette;
        var name = PetName.Current;
        Background = new Avalonia.Media.SolidColorBrush(Arcade.Paper);

        var stack = new StackPanel { Spacing = 16, Margin = new Avalonia.Thickness(16) };
        var intro = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 12 };
        var words = new StackPanel { Spacing = 8 };
        words.Children.Add(new PixelText("HOW TO PLAY", 3, ArcadeColor.Tint, null, Avalonia.Layout.HorizontalAlignment.Left));
        words.Children.Add(ShellText.Make($"Hover a card to watch it. Each one is the same {name} that lives on your desktop.",
            13, Arcade.InkSoft, wrap: true));
        intro.Children.Add(words);
        GuideButton = new PixelLabelButton("Show the guide", PixelButtonKind.Secondary, 1.5,
            action: WelcomeGuide.Show) { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        Grid.SetColumn(GuideButton, 1);
        intro.Children.Add(GuideButton);
        var motif = new CritterMotifView(look.Skin.Species, palette, 3)
            { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Margin = new Avalonia.Thickness(0, 2, 0, 0) };
        Grid.SetColumn(motif, 2);
        intro.Children.Add(motif);
        stack.Children.Add(intro);

        // The list is refilled along with the new grid, so Cards always points at the visible
        // cards.
        Cards.Clear();
        var rows = HelpTopic.AllCases.Length / 2;
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("360,360"),
            RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", rows))),
            ColumnSpacing = 12, RowSpacing = 12,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        };
        foreach (var topic in HelpTopic.AllCases)
        {
            var demo = director.Demo(topic);
            // A card starts highlighted when its topic is already the director's active one.
            var card = new HelpCard(demo, director.Active == topic);
            var hovered = topic;
            card.PointerEntered += (_, _) => director.Hover(hovered, true);
            card.PointerExited += (_, _) => director.Hover(hovered, false);
            // Cards are placed two per row from the topic's raw value; for example, raw value 5
            // lands in row 2, column 1.
            Grid.SetRow(card, (int)topic.RawValue / 2);
            Grid.SetColumn(card, (int)topic.RawValue % 2);
            grid.Children.Add(card);
            Cards.Add(card);
        }
        stack.Children.Add(grid);

        var note = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        note.Children.Add(new PixelText("★", 2, ArcadeColor.Gold, null, Avalonia.Layout.HorizontalAlignment.Left));
        var noteText = ShellText.Make($"Playing with {name} earns achievements. When one unlocks, an \"Achievement unlocked\" note pops up next to it on the desktop. See them all in the Arcade's Achievements tab.",
            11, Arcade.InkSoft, wrap: true);
        Grid.SetColumn(noteText, 1);
        note.Children.Add(noteText);
        stack.Children.Add(note);

        var perks = new StackPanel { Spacing = 6 };
        perks.Children.Add(new PixelText("MYTHIC CRITTER POWERS", 2, ArcadeColor.Tint, null, Avalonia.Layout.HorizontalAlignment.Left));
        foreach (var (mode, text) in MythicPowers)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("112,*"), ColumnSpacing = 6 };
            row.Children.Add(ShellText.Make(mode, 11, Arcade.Ink, Avalonia.Media.FontWeight.SemiBold, wrap: true));
            var body = ShellText.Make(text, 11, Arcade.InkSoft, wrap: true);
            Grid.SetColumn(body, 1);
            row.Children.Add(body);
            perks.Children.Add(row);
        }
        stack.Children.Add(perks);
        // Swapping the scroller's content replaces the whole page in one step.
        scroller.Content = stack;
    }

    /// <summary>
    /// Each entry becomes a row: the name in a 112 px column, then its text.
    /// </summary>
    public static readonly (string Name, string Text)[] MythicPowers = {
        ("Cactus Hop", "Dino power: press F to stomp the next obstacle flat. It recharges in 30 seconds."),
        ("Breakout", "Dragon power: break 20 bricks to charge, then press F to breathe fire up through a column."),
        ("Doodle Climb", "Unicorn power: press F in midair for one rainbow jump. Grab a rainbow to get it back."),
        ("Catch the Treats", "Whale power: click once per run to spout and wash every bomb away."),
        ("Asteroid Dodge", "Aurora power: press F once per run to shimmer and slow every rock for 3 seconds."),
    };

    readonly HelpDirector director;
    (Skin Skin, bool Dark) key;
    readonly ScrollViewer scroller = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
}

/// <summary>One demo in a tile: the stage, then the topic's title and text beside it.</summary>
public sealed class HelpCard : PixelDecorator
{
    public HelpCard(HelpDemo demo, bool active)
    {
        Demo = demo;
        this.active = active;
        // The width matches the grid's 360 px columns.
        Width = 360;
        Padding = new Avalonia.Thickness(12);

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        Stage = new HelpStage(demo) { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        row.Children.Add(Stage);

        var words = new StackPanel { Spacing = 8 };
        // The title is tinted while the card is active and has no colour set otherwise; the Active
        // setter keeps it in step.
        title = new PixelText(demo.Topic.Title, 2, active ? ArcadeColor.Tint : null, null, Avalonia.Layout.HorizontalAlignment.Left);
        words.Children.Add(title);
        words.Children.Add(ShellText.Make(demo.Topic.Text, 13, Arcade.Ink, wrap: true));
        // The extra smaller line appears only for topics that carry a note.
        if (demo.Topic.Note is { } note) words.Children.Add(ShellText.Make(note, 11, Arcade.InkSoft, wrap: true));
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        Child = row;
    }

    public HelpDemo Demo { get; }
    public HelpStage Stage { get; }

    public bool Active
    {
        get => active;
        set
        {
            // Skipping unchanged values keeps SyncActive from repainting every card on every
            // change.
            if (active == value) return;
            active = value;
            title.Color = active ? ArcadeColor.Tint : null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// The border takes the tint colour while the card is active and ink otherwise, so
    /// InvalidateVisual in the setter is enough to redraw it.
    /// </summary>
    public override void Render(Avalonia.Media.DrawingContext context) =>
        PixelPanel.Draw(context, Bounds.Size, ArcadeColor.Paper,
            active ? ArcadeColor.Tint : ArcadeColor.Ink, lift: false, shadow: false, bevel: 2);

    readonly PixelText title;
    bool active;
}

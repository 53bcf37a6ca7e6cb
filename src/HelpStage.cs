/*
 * Draws the help window's demo stage and keeps it in step with a HelpDemo. The constructor adds
 * the children in drawing order: rule, critter root, bubble, key cap, then pointer. Sync then
 * places them from the demo's state. Sync is subscribed to demo.Changed only while the stage is
 * attached, and it runs again on attach so changes made while detached still show. HelpChatBubble
 * rebuilds its bars only when Talking flips. HelpPointerView paints a pixel-art arrow, with press
 * marks and an optional label chip.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>The help window's 140 × 112 stage: the critter on a rule, a speech bubble, the key cap and
/// the drawn pointer, all placed from the demo's state.</summary>
public sealed class HelpStage : Canvas
{
    private readonly HelpDemo demo;
    private BuddyRootView root;
    private BuddyEngine rootEngine;
    private readonly HelpChatBubble bubble = new();
    private readonly PixelPanelBox keyCap;
    private readonly HelpPointerView pointer = new();
    /// <summary>
    /// Scale 5 matches the scale passed to every BuddyRootView here, so PanelSize and BottomPad
    /// describe the root's sprite.
    /// </summary>
    private readonly BuddyLayout layout = new(5);

    public HelpStage(HelpDemo demo)
    {
        this.demo = demo;
        Width = 140;
        Height = 112;
        ClipToBounds = true;
        Background = new SolidColorBrush(Arcade.PaperDeep);

        PixelRule rule = new(ArcadeColor.Rule) { Width = 140 };
        SetTop(rule, 100);
        Children.Add(rule);

        rootEngine = demo.Engine;
        root = new BuddyRootView(demo.Engine, AppSettings.Shared, 5);
        Children.Add(root);

        SetLeft(bubble, 6);
        SetTop(bubble, 8);
        Children.Add(bubble);

        keyCap = new PixelPanelBox(new PixelText("RETURN", 1, ArcadeColor.Ink), ArcadeColor.Paper, HelpLayout.KeyEdge)
        { Padding = new Thickness(3, 2, 3, 3), IsVisible = demo.Topic == HelpTopic.Spin };
        SetLeft(keyCap, 6);
        Children.Add(keyCap);

        // Added last so the pointer draws above the critter, bubble and key cap.
        Children.Add(pointer);
        AutomationProperties.SetName(this, PetName.Current + " showing: " + demo.Topic.Title.ToLowerInvariant());
        // Places every child before the stage is attached.
        Sync();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        demo.Changed += Sync;
        // Changed was not observed while detached, so the stage re-reads the demo here.
        Sync();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Without this the demo would keep calling Sync on, and holding, a detached stage.
        demo.Changed -= Sync;
    }

    public HelpPointerView PointerView => pointer;
    public HelpChatBubble ChatBubble => bubble;

    private void Sync()
    {
        Size sprite = layout.PanelSize;
        // Distance from the sprite's top to the line its feet stand on.
        double feet = sprite.Height - layout.BottomPad;
        // The demo may swap its engine; put a fresh root in the old one's place when that happens.
        if (!ReferenceEquals(rootEngine, demo.Engine))
        {
            // The index is kept so the new root takes the old one's place in drawing order, above
            // the rule and below the bubble.
            int at = Children.IndexOf(root);
            Children.Remove(root);
            rootEngine = demo.Engine;
            root = new BuddyRootView(demo.Engine, AppSettings.Shared, 5);
            Children.Insert(at, root);
        }
        // Centres the sprite on the 140-wide stage, then adds the demo's offset; a 60-wide sprite
        // with zero offset sits at x 40.
        SetLeft(root, (140 - sprite.Width) / 2 + demo.Offset.X);
        // Puts the feet on the rule at y 100; with feet at 50, top is 50 before the offset's Y is
        // added.
        SetTop(root, 100 - feet + demo.Offset.Y);
        // Redraws the critter for the engine's current frame even when its position did not
        // change.
        root.InvalidateVisual();
        bubble.IsVisible = demo.Bubble;
        bubble.Talking = demo.Engine.Frame.Mode == BuddyMode.Talking;
        // The cap drops one unit while the key is down, so it reads as pressed.
        SetTop(keyCap, 6 + (demo.KeyDown ? 1 : 0));
        pointer.Pointer = demo.Pointer;
        pointer.IsVisible = demo.Pointer != null;
        // Position is updated only when there is a pointer; otherwise the view is just hidden.
        if (demo.Pointer is { } p)
        {
            SetLeft(pointer, p.Point.X);
            SetTop(pointer, p.Point.Y);
        }
    }
}

/// <summary>The speech bubble: one or three bars inside white padding and a border.</summary>
public sealed class HelpChatBubble : Decorator
{
    private readonly StackPanel lines;
    private bool talking;

    public HelpChatBubble()
    {
        lines = new StackPanel { Spacing = 3, Width = 30 };
        Child = new PixelBubble(lines, ArcadeColor.Paper, Edge.Trailing);
        Build();
    }

    public bool Talking
    {
        get => talking;
        // Rebuilds the bars only on a real change.
        set { if (talking == value) return; talking = value; Build(); }
    }

    private void Build()
    {
        // Idle shows one 22-wide bar; talking adds 30- and 16-wide bars, all within the 30-wide
        // stack.
        lines.Children.Clear();
        lines.Children.Add(Line(22));
        if (!talking) return;
        lines.Children.Add(Line(30));
        lines.Children.Add(Line(16));
    }

    private static Control Line(double width) => new Border
    {
        Width = width, Height = 2, Background = new SolidColorBrush(Arcade.InkSoft),
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
    };
}

/// <summary>The drawn pointer: 15 × 18.</summary>
public sealed class HelpPointerView : Control
{
    /// <summary>
    /// Each art cell is 1.5 units: 10 columns give the 15 width and 12 rows the 18 height.
    /// </summary>
    private const double Px = 1.5;
    /// <summary>
    /// 'K' paints black and 'W' white; any other character, such as '.', is left clear by the
    /// colour map in Render.
    /// </summary>
    private static readonly string[] Art =
    {
        "K.........", "KK........", "KWK.......", "KWWK......", "KWWWK.....",
        "KWWWWK....", "KWWWWWK...", "KWWWWWWK..", "KWWWKKKK..", "KWKWK.....",
        "KK.KWK....", "K...KK....",
    };

    private HelpPointer? pointer;

    public HelpPointerView()
    {
        IsHitTestVisible = false;
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        Width = 15;
        Height = 18;
        ClipToBounds = false; // the label extends right of the arrow
    }

    public HelpPointer? Pointer
    {
        get => pointer;
        set { if (pointer == value) return; pointer = value; InvalidateVisual(); }
    }

    public override void Render(DrawingContext context)
    {
        if (pointer is not { } p) return;
        if (p.Pressed)
        {
            // Three tint squares around the arrow's tip while pressed.
            Color tint = Arcade.Tint;
            // Offsets are in art cells, scaled by Px: (-5, -1) lands at (-7.5, -1.5), outside the
            // view, which still shows because bounds are not clipped.
            foreach ((double X, double Y) o in new[] { (-5.0, -1.0), (-1.0, -5.0), (-4.0, -4.0) })
                PixelPaint.FillRect(context, new Rect(0 + o.X * Px, 0 + o.Y * Px, 3, 3), tint);
        }
        // Scaling happens about the origin, the arrow's tip, so the tip stays put while the arrow
        // shrinks to 90%.
        double scale = p.Pressed ? 0.9 : 1;
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
            PixelDrawing.DrawPixels(context, Art, new Point(), Px, key => key switch
            {
                'K' => Colors.Black, 'W' => Colors.White, _ => null,
            });
        if (p.Label is { } label)
        {
            int width = PixelFont.Width(label);
            // The chip starts at x 10 and y 18 (12 × 1.5), the bottom of the arrow, and is the
            // text width plus 2 on each side; the text is drawn at x 12, y 19.
            Rect chip = new(10, 12 * Px, width + 4, 11);
            PixelPaint.FillRect(context, chip, Arcade.Paper);
            PixelFont.Draw(context, label, new Point(12, 12 * Px + 1), 1, Arcade.Ink);
        }
    }
}

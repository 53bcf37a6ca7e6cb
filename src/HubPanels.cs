/*
 * Builds the pet's feeding screen and runs its short eating and refusal animations. Build replaces
 * all children with either a dimmed treat preview and an upgrade button or the full feeding
 * surface, chosen by the premium flag. Clicking a treat slot calls Feed, which records when eating
 * or a refusal started, arms a one-shot cleanup, and calls Animate; Animate keeps a redraw timer
 * running only while one of those moments is active. FeedPet reads the same fields and the static
 * Clock on every render to pick the pet's pose, the treat's drop and the hearts. MoodCard is a
 * selectable mood tile that lifts off its shadow on hover or when chosen and drops back while
 * pressed.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FenneFen.Decorative;
using System;
using System.Collections.Generic;

namespace FenneFen;

/// <summary>Feed the pet with treats bought with coins from games.</summary>
public sealed class FeedPanel : HubPanel
{
    /// <summary>
    /// Filled by TreatSlot and MoodCards by the mood loop, only during a premium build; Build
    /// empties both first, so they never hold controls from an earlier build.
    /// </summary>
    public List<HoverTile> TreatSlots { get; } = new();
    public List<MoodCard> MoodCards { get; } = new();

    /// <summary>
    /// The constructor builds at once, so the lists and control references are set as soon as the
    /// panel exists.
    /// </summary>
    public FeedPanel() => Build();

    private static GameProgress Progress => GameProgress.Shared;

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Stops the redraw ticks once the panel leaves the tree, so the timer does not keep
        // invalidating a pet that is no longer shown.
        StopTimer();
        base.OnDetachedFromVisualTree(e);
    }

    protected override void Build()
    {
        // Each rebuild starts from nothing: the control references go back to null and only the
        // branch that runs sets the ones it uses, so a free build leaves HungerSwitch and Pet null
        // and a premium build leaves UpgradeButton null.
        Children.Clear();
        TreatSlots.Clear();
        MoodCards.Clear();
        HungerSwitch = null;
        UpgradeButton = null;
        pet = null;
        Children.Add(AppSettings.Shared.IsPremium ? Feeding() : Preview());
    }

    private Control Preview()
    {
        var body = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        body.Children.Add(HubKit.Centered(HubKit.Pad(new BuddySpriteView(new BuddyPose { Eyes = EyeStyle.Open, LookY = 1, Mouth = MouthStyle.Small }, 9, Progress.ShownLook), bottom: 18)));
        body.Children.Add(HubKit.Centered(HubKit.Pad(new PixelText($"{PetName.Current} keeps looking at the snack shelf", 2), bottom: 8)));
        body.Children.Add(HubKit.Centered(HubKit.Pad(new PixelText("With Premium you can buy it treats, keep its belly full, and it smiles about it on your desktop.", 1.5, ArcadeColor.InkSoft, 420, HorizontalAlignment.Center), bottom: 20)));
        var shelf = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 0, 22) };
        foreach (Treat treat in TreatExtensions.AllCases)
        {
            // The preview shelf is dimmed to 0.6 and uses plain panels with no click handler, so
            // treats cannot be fed from it.
            var slot = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6, Opacity = 0.6 };
            slot.Children.Add(TreatBox(treat));
            slot.Children.Add(HubKit.Centered(new PixelText(treat.Title, 1.5, ArcadeColor.InkSoft)));
            shelf.Children.Add(slot);
        }
        body.Children.Add(shelf);
        UpgradeButton = new PixelLabelButton("Get Premium", PixelButtonKind.Primary, 2, 160, PremiumUpgrade.Show);
        body.Children.Add(HubKit.Centered(UpgradeButton));
        return body;
    }

    /// <summary>
    /// Draws each treat's rows at 4 pixels per art pixel inside a fixed 64 by 56 box; the preview
    /// and the real slots share it.
    /// </summary>
    private static Control TreatBox(Treat treat) => new PixelPanelBox(new PixelArtView(treat.Rows, 4)
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    }, ArcadeColor.PaperDeep, borderColor: null)
    { Width = 64, Height = 56 };

    /// <summary>The whole feed surface: the pet, the meter for the current mode, a way to choose whether hunger is
    /// on, a mood choice for when it is off, and one slot per treat.</summary>
    private Control Feeding()
    {
        // Read once, so the pet height, meter opacity, spacing and whether the mood row exists all
        // follow the setting as it was when this build ran.
        bool hunger = Progress.HungerOn;
        var root = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // 190 or 124 fits FeedPet's drawing scale of 9 or 6 for the same two modes.
        pet = new FeedPet(this) { Height = hunger ? 190 : 124, Width = 400, HorizontalAlignment = HorizontalAlignment.Center };
        root.Children.Add(pet);

        var meter = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 0, 10) };
        meter.Children.Add(HubKit.VCenter(new PixelText("Belly", 2)));
        meter.Children.Add(HubKit.VCenter(new PixelBar(Progress.Fullness, Background: null, BorderWidth: 2) { Width = 220, Height = 18, Opacity = hunger ? 1 : 0.45 }));
        // Shown as a rounded percent, for example a fullness of 0.625 gives 62.5, which rounds
        // away from zero to 63%.
        meter.Children.Add(HubKit.VCenter(new PixelText($"{(int)Math.Round(Progress.Fullness * 100, MidpointRounding.AwayFromZero)}%", 2, hunger ? ArcadeColor.Tomato : ArcadeColor.InkFaint) { Width = 52 }));
        root.Children.Add(meter);

        root.Children.Add(HubKit.Centered(HubKit.Pad(new PixelText(MoodText, 2, ArcadeColor.InkSoft), bottom: 12)));

        // The switch is handed Progress.SetHunger as its handler rather than changing this panel
        // itself.
        HungerSwitch = new PixelSwitch("Hunger", hunger, Progress.SetHunger);
        root.Children.Add(HubKit.Centered(HubKit.Pad(
            HubKit.Row(8, HubKit.VCenter(new PixelText("Hunger", 2)), HubKit.VCenter(HungerSwitch)),
            bottom: hunger ? 22 : 12)));

        // Mood cards appear only while hunger is off, since that is when the chosen mood sets the
        // pet's face.
        if (!hunger)
        {
            var moods = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 0, 16) };
            foreach (MoodPick pick in MoodPick.AllCases)
            {
                var card = new MoodCard(pick, pick == Progress.MoodPick);
                // Each pass of foreach gets its own pick variable, so every card sets its own mood
                // and not the last one.
                card.Click += () => Progress.SetMoodPick(pick);
                ToolTip.SetTip(card, $"{PetName.Current} feels {pick.Title.ToLowerInvariant()} on your desktop");
                MoodCards.Add(card);
                moods.Children.Add(card);
            }
            root.Children.Add(moods);
        }

        var box = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 0, 18) };
        foreach (Treat treat in TreatExtensions.AllCases) box.Children.Add(TreatSlot(treat));
        root.Children.Add(box);
        root.Children.Add(HubKit.Centered(new PixelText(FootLine(Progress.IsFull, hunger), 1.5, ArcadeColor.InkSoft)));
        return root;
    }

    /// <summary>
    /// Uses strict comparisons on Fullness, so exactly 0.9 reads Content and exactly 0.1 reads
    /// Starving.
    /// </summary>
    public string MoodText
    {
        get
        {
            if (!Progress.HungerOn)
            {
                return $"Hunger off. {PetName.Current} is feeling {Progress.MoodPick.Title.ToLowerInvariant()}";
            }
            double mood = Progress.Fullness;
            if (mood > 0.9) return "Stuffed and very happy";
            if (mood > 0.6) return "Content";
            if (mood > 0.3) return "Could go for a snack";
            if (mood > 0.1) return "Getting hungry";
            return "Starving";
        }
    }

    public static string FootLine(bool full, bool hunger)
    {
        // A full belly wins over the hunger setting, so the full message shows in either mode.
        if (full) return "Too full for treats. It will be hungry again later.";
        return hunger ? "Coins come from games. A full belly lasts about a day and a half."
            : "Its mood is yours to pick. Treats are for fun, and the belly waits.";
    }

    /// <summary>
    /// A price equal to the coins is affordable, for example 5 coins buy a treat priced 5; a full
    /// belly makes every treat unaffordable whatever the coins.
    /// </summary>
    public static bool Affordable(int coins, Treat treat, bool full) => coins >= treat.Price && !full;

    private HoverTile TreatSlot(Treat treat)
    {
        // Affordability here only picks the price colour; clicking still calls Feed, and
        // Progress.Feed decides whether the treat is taken.
        bool affordable = Affordable(Progress.Coins, treat, Progress.IsFull);
        var content = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6 };
        content.Children.Add(TreatBox(treat));
        content.Children.Add(HubKit.Centered(new PixelText(treat.Title, 1.5)));
        content.Children.Add(HubKit.Centered(new PixelCoins(treat.Price, 1.5, "", affordable ? ArcadeColor.Tomato : ArcadeColor.InkFaint, false, 0, false)));
        var tile = new TreatTile(content);
        // The click ignores Feed's result; a refusal shows up through the refusal animation
        // instead.
        tile.Click += () => Feed(treat);
        AutomationProperties.SetName(tile, treat.Title);
        TreatSlots.Add(tile);
        return tile;
    }

    private FeedPet? pet;

    public PixelSwitch? HungerSwitch { get; private set; }
    public PixelLabelButton? UpgradeButton { get; private set; }
    public Treat? Eating => eating;
    public bool Refused => refusedAt != null;
    public FeedPet? Pet => pet;
    private Treat? eating;
    private double eatStart;
    private double? refusedAt;
    private DispatcherTimer? timer;

    /// <summary>Offer a treat. False when the belly is full, there are no coins, or one is still being eaten.</summary>
    public bool Feed(Treat treat)
    {
        // A new treat is ignored for 2.6 seconds after the last one started, with no sound and no
        // refusal; after that a new treat may start even before the cleanup has cleared eating.
        if (eating != null && Clock.Invoke() - eatStart <= 2.6)
        {
            return false;
        }
        // Progress.Feed decides acceptance; when it says no, the pet shows the refusal shake
        // instead.
        if (Progress.Feed(treat))
        {
            SoundPlayer.Shared.Play(GameSound.Munch);
            eating = treat;
            eatStart = Clock.Invoke();
            // The start time is captured so the cleanup can tell whether a newer treat has begun,
            // for example a treat fed at 10.0 and another at 12.65: the first cleanup fires near
            // 12.7, sees eatStart 12.65 not 10.0, and leaves the second treat alone.
            double started = eatStart;
            // Put the plate away when the animation is over, but leave a fresh bite alone
            DispatcherTimer.RunOnce(() =>
            {
                if (eatStart == started && Clock.Invoke() - eatStart >= 2.6)
                {
                    eating = null;
                    // With eating cleared, Animate redraws once more and stops the timer unless a
                    // refusal is still showing.
                    Animate();
                }
            }, TimeSpan.FromSeconds(2.7));
            Animate();
            Schedule();
            return true;
        }
        SoundPlayer.Shared.Play(GameSound.Wrong);
        double now = Clock.Invoke();
        // The cleanup compares against this exact time, so a second refusal within 0.8 seconds is
        // not cut short by the first one's cleanup.
        refusedAt = now;
        DispatcherTimer.RunOnce(() =>
        {
            if (refusedAt == now)
            {
                refusedAt = null;
                Animate();
            }
        }, TimeSpan.FromSeconds(0.8));
        Animate();
        return false;
    }

    /// <summary>Redraw while the pet is having its moment, then stop where the animation says to stop.</summary>
    private void Animate()
    {
        // Always redraws once, so a state change shows even when the timer is stopped or about to
        // stop.
        pet?.InvalidateVisual();
        if (eating == null && refusedAt == null)
        {
            StopTimer();
            return;
        }
        // Only one timer runs at a time; repeated feeds reuse it.
        if (timer != null) return;
        // Ticks 12 times a second, matching the 12 steps per second used to time the refusal
        // shake.
        timer = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / 12), DispatcherPriority.Render, (_, _) => pet?.InvalidateVisual());
        timer.Start();
    }

    private void StopTimer()
    {
        timer?.Stop();
        timer = null;
    }

    /// <summary>
    /// Static and settable, so every panel reads the same clock in seconds; eatStart, refusedAt and
    /// all timing thresholds are measured against it.
    /// </summary>
    public static Func<double> Clock { get; set; } = () => GameSession.Uptime;

    /// <summary>The pet plus the treat it is working on.</summary>
    public sealed class FeedPet : Control
    {
        private readonly FeedPanel panel;

        public FeedPet(FeedPanel panel) => this.panel = panel;

        /// <summary>The face right now and how far the treat has moved.</summary>
        public (BuddyPose Pose, double Shake, bool EatingNow, double TreatDrop, double HeartRise, bool Heart) State(double at)
        {
            var p = FeedPanel.Progress;
            // Measured from the last eating start even when nothing is eating; the drop and heart
            // values below are then unused because EatingNow and Heart are false.
            double since = at - panel.eatStart;
            var pose = p.HungerOn ? new BuddyPose() : p.MoodPick.Pose;
            if (p.HungerOn)
            {
                // Hunger mode takes the face from Mood: above 0.6 smiles, below 0.15 a small
                // mouth, anything else flat, with a blush above 0.9.
                double mood = p.Mood;
                pose.Mouth = mood > 0.6 ? MouthStyle.Smile : mood < 0.15 ? MouthStyle.Small : MouthStyle.Flat;
                pose.Blush = mood > 0.9;
            }
            bool eatingNow = false;
            if (panel.eating != null)
            {
                pose.Brows = BrowStyle.None;
            }
            if (panel.eating != null && since < 1.8)
            {
                // Bites alternate every sixth of a second, for example since 0.5 gives 3, odd, so
                // the mouth is flat and the body shifts down one; the first 0.4 seconds keep the
                // mouth open with squinting eyes.
                bool bite = (int)(since * 6) % 2 == 0;
                pose.Mouth = since < 0.4 ? MouthStyle.O : bite ? MouthStyle.O : MouthStyle.Flat;
                pose.Eyes = since < 0.4 ? EyeStyle.Squint : EyeStyle.Closed;
                pose.BodyShift = bite ? 0 : 1;
                // Only in the first half second is the treat drawn, which matches the 0.4 second
                // drop below.
                eatingNow = since < 0.5;
            }
            else if (panel.eating != null && since < 2.6)
            {
                // From 1.8 to 2.6 seconds the pet shows its happy pose with raised arms before the
                // plate is cleared.
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = MouthStyle.Smile;
                pose.Blush = true;
                pose.Arms = ArmStyle.Up;
            }
            double shake = 0;
            // A refusal shows only when nothing is being eaten; step 0 to 5 alternate the shake
            // left and right, steps 6 to 8 keep the frown still, and from step 9, 0.75 seconds in,
            // the face is normal before the 0.8 second cleanup.
            if (panel.refusedAt is double refused && panel.eating == null)
            {
                int step = (int)((at - refused) * 12);
                if (step < 9)
                {
                    pose.Eyes = EyeStyle.Open;
                    pose.Mouth = MouthStyle.Frown;
                    shake = step < 6 ? ((step % 2 == 0) ? -1 : 1) : 0;
                }
            }
            // The drop moves in steps of 0.1 and stops at 0.4, for example since 0.27 gives 0.2.
            double treatDrop = Math.Floor(Math.Min(since, 0.4) / 0.1) * 0.1;
            // Hearts rise 6 units per tenth of a second after 1.2 seconds, for example since 1.45
            // gives floor 2.5, so 2, times 6 is 12.
            double heartRise = Math.Floor((since - 1.2) / 0.1) * 6;
            bool heart = panel.eating != null && since > 1.2 && since < 2.6;
            return (pose, shake, eatingNow, treatDrop, heartRise, heart);
        }

        public override void Render(DrawingContext context)
        {
            var p = FeedPanel.Progress;
            var state = State(FeedPanel.Clock());
            // Hunger mode draws at scale 9 and mood mode at 6; u is that scale over 9, so offsets
            // written for scale 9 shrink to two thirds in mood mode.
            double scale = p.HungerOn ? 9 : 6, u = scale / 9;
            // The pet occupies 18 by 20 units, the 20 being 14 of body plus 6 of headroom, centred
            // in the control's bounds.
            double span = 18 * scale, high = 14 * scale + scale * 6;
            double top = (Bounds.Height - high) / 2;
            var center = new Avalonia.Point(Bounds.Width / 2, top + high / 2);
            // The shake moves the whole pet one scale unit left or right; positions are rounded to
            // keep pixels on whole device units.
            BuddyDrawing.DrawBuddy(context, state.Pose, new Avalonia.Point(Math.Round(center.X - span / 2 + state.Shake * scale), Math.Round(top + scale * 6)), scale, look: p.ShownLook);
            if (state.EatingNow && panel.eating is Treat treat)
            {
                // The treat steps down toward the mouth
                var rows = treat.Rows;
                // Width comes from the first row, and empty rows give a zero size instead of an
                // index error.
                int width = (rows.Length == 0 ? 0 : rows[0].Length) * 4, height = rows.Length * 4;
                // The treat starts 6 units below centre and falls with the drop, reaching 6 plus
                // 0.4 times 60, which is 30 units, at u equal to 1.
                PixelDrawing.DrawPixels(context, rows, new Avalonia.Point(Math.Round(center.X - width / 2.0), Math.Round(center.Y - height / 2.0 + (6 + state.TreatDrop * 60) * u)), 4);
            }
            if (state.Heart)
            {
                int iw = PixelIcon.Heart.Width * 3, ih = PixelIcon.Heart.Height * 3;
                // Three hearts sit 48 units apart around the centre; the middle one, with i equal
                // to 1, is drawn 12 units higher than the other two.
                for (int i = 0; i < 3; i++)
                {
                    double x = center.X + (i - 1) * 48 * u - iw / 2.0;
                    double y = center.Y + (-36 - state.HeartRise - (i % 2) * 12) * u - ih / 2.0;
                    PixelIconView.Draw(context, PixelIcon.Heart, 3, Math.Round(x), Math.Round(y));
                }
            }
        }
    }
}

/// <summary>A treat slot. It takes clicks from HoverTile and does not change on hover.</summary>
public sealed class TreatTile : HoverTile
{
    /// <summary>
    /// Wraps the slot content directly; the empty HoverChanged below keeps the tile looking the
    /// same under the pointer.
    /// </summary>
    public TreatTile(Control content) => Children.Add(content);
    protected override void HoverChanged() { }
}

/// <summary>A mood choice. It lifts two pixels under the pointer and four when chosen, and drops back while
/// pressed; the tile is the <see cref="Holder"/>, the shadow is a sibling, so the shadow stays put and the
/// tile leaves it behind on the way up.</summary>
public sealed class MoodCard : HoverTile
{
    private readonly MoodFace face;
    private readonly Control body;
    /// <summary>
    /// Set between press and release so Lift drops to zero while the card is held down.
    /// </summary>
    private bool pressing;

    public MoodCard(MoodPick pick, bool chosen)
    {
        Pick = pick;
        Chosen = chosen;
        Width = 100;
        Height = 96;
        ClipToBounds = false; // the lift must show over the shadow below it
        face = new MoodFace(this);
        // This local shadows the field until it is stored just below; the layout is built on it
        // first.
        var body = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6, Margin = new Avalonia.Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(HubKit.Centered(new BuddySpriteView(pick.Pose, 4, GameProgress.Shared.ShownLook)));
        body.Children.Add(HubKit.Centered(new PixelText(pick.Title, 1.5, chosen ? ArcadeColor.PaperDeep : ArcadeColor.Tomato)));
        this.body = body;
        var holder = new Panel();
        holder.Children.Add(face);
        holder.Children.Add(body);
        // Only the chosen card gets the tick, drawn in its top right corner over the face and
        // body.
        if (chosen)
        {
            holder.Children.Add(new MoodTick { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Avalonia.Thickness(6) });
        }
        Holder = holder;
        // The shadow is added before the holder so it is drawn underneath, and only the holder
        // gets the lift transform.
        Children.Add(new MoodShadow(this));
        Children.Add(holder);
        AutomationProperties.SetName(this, pick.Title);
        AutomationProperties.SetHelpText(this, $"Sets how {PetName.Current} feels while hunger is off");
        // Applied once at construction so a chosen card starts lifted before any pointer event.
        Apply();
    }

    public MoodPick Pick { get; }
    public bool Chosen { get; }
    public Control Holder { get; }

    /// <summary>Four pixels up when chosen, two on hover, none while pressed; the shadow stays put.</summary>
    public double Lift => pressing ? 0 : Chosen ? -4 : IsHovered ? -2 : 0;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Pressing flattens the card to zero lift, even a chosen one.
        pressing = true;
        Apply();
        base.OnPointerPressed(e);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        pressing = false;
        Apply();
        base.OnPointerReleased(e);
    }

    protected override void HoverChanged()
    {
        Apply();
    }

    private void Apply()
    {
        // A zero lift clears the transform instead of keeping a zero translation.
        Holder.RenderTransform = Lift == 0 ? null : new TranslateTransform(0, Lift);
        foreach (Control child in Children)
        {
            child.InvalidateVisual();
        }
        face.InvalidateVisual();
    }

    private sealed class MoodFace : PixelControl
    {
        private readonly MoodCard card;
        public MoodFace(MoodCard card) => this.card = card;

        public override void Render(DrawingContext context)
        {
            // The face is dark when chosen or hovered, and its second colour separates chosen,
            // hovered and idle.
            bool lit = card.Chosen || card.IsHovered;
            PixelPanel.Draw(context, Bounds.Size, lit ? ArcadeColor.Ink : ArcadeColor.Paper,
                card.Chosen ? ArcadeColor.PaperDeep : card.IsHovered ? ArcadeColor.InkFaint : ArcadeColor.Ember);
        }
    }

    /// <summary>A four pixel strip under the card, shown only while it is lifted.</summary>
    private sealed class MoodShadow : PixelControl
    {
        private readonly MoodCard card;
        public MoodShadow(MoodCard card) => this.card = card;

        public override void Render(DrawingContext context)
        {
            // Lift is negative only when the card is raised, so the strip is drawn only then, 4
            // pixels tall along the bottom and inset 4 pixels from each side.
            if (card.Lift >= 0) return;
            context.FillRectangle(PixelPaint.Brush(Arcade.Rule), new Avalonia.Rect(4, Bounds.Height - 4, Bounds.Width - 8, 4));
        }
    }
}

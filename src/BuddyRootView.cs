/*
 * The buddy's whole panel: the posed sprite with its motion trail and hearts, drawn here, and the
 * effect views (explosion, wall hit, act marks, mood marks) stacked over it. Each engine frame
 * updates the effect views in place and redraws. The pose's scale, squash and rotation turn about
 * their anchors on the sprite's box, then its offset and lift move it. The cell is the frame's
 * resize flicker while one plays, else the fixed cell given, else the size setting's.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

public sealed class BuddyRootView : Canvas
{
    private readonly BuddyEngine engine;
    private readonly AppSettings settings;
    private readonly double? fixedCell;
    private readonly ExplosionView explosion;
    private readonly ImpactEffects impact;
    private readonly ActEffects acts;
    private readonly MoodEffects mood;
    private readonly Body body;

    /// <summary>The layer the sprite, trail, hearts and grumble word are drawn on.</summary>
    private sealed class Body(BuddyRootView root) : Control
    {
        public override void Render(DrawingContext context) => root.Draw(context);
    }

    public BuddyRootView(BuddyEngine engine, AppSettings settings, double? cell)
    {
        this.engine = engine;
        this.settings = settings;
        fixedCell = cell;
        IsHitTestVisible = false;
        var layout = Layout;
        var frame = engine.Frame;
        Width = layout.PanelSize.Width;
        Height = layout.PanelSize.Height;
        explosion = new ExplosionView(frame.Pose, 0, 0, layout) { IsVisible = false };
        impact = new ImpactEffects(WallSide.Bottom, 10, 0, layout) { IsVisible = false };
        acts = new ActEffects(BuddyAct.Hop, 10, layout) { IsVisible = false };
        mood = new MoodEffects(frame, layout);
        body = new Body(this) { Width = Width, Height = Height, IsHitTestVisible = false };
        Children.Add(body);
        Children.Add(explosion);
        Children.Add(impact);
        Children.Add(acts);
        Children.Add(mood);
        AttachedToVisualTree += (_, _) =>
        {
            engine.FrameChanged += Show;
            Show(engine.Frame);
        };
        DetachedFromVisualTree += (_, _) => engine.FrameChanged -= Show;
    }

    private BuddyLayout Layout => new(engine.Frame.Cell ?? fixedCell ?? settings.Size.Cell);

    private static Look Look => GameProgress.Shared.ShownLook;

    private void Show(BuddyFrame frame)
    {
        var layout = Layout;
        bool exploding = frame.Mode == BuddyMode.Exploding;
        explosion.IsVisible = exploding;
        if (exploding) explosion.Update(frame.Pose, frame.ExplodeElapsed, frame.ExplodeSeed, layout, Look);
        impact.IsVisible = frame.HurtSide is not null;
        if (frame.HurtSide is { } side) impact.Update(side, frame.HurtElapsed, frame.Time, layout);
        acts.IsVisible = frame.Act is not null;
        if (frame.Act is { } act) acts.Update(act, frame.ActElapsed, layout);
        mood.Update(frame, layout, Look.Skin.Species);
        body.InvalidateVisual();
    }

    /// <summary>Where an anchor sits on the sprite's box.</summary>
    private static Point Anchor(Rect box, PoseAnchor anchor) => anchor switch
    {
        PoseAnchor.Top => new Point(box.Center.X, box.Top),
        PoseAnchor.Bottom => new Point(box.Center.X, box.Bottom),
        PoseAnchor.Left => new Point(box.Left, box.Center.Y),
        PoseAnchor.Right => new Point(box.Right, box.Center.Y),
        _ => box.Center,
    };

    private static Matrix About(Point at, Matrix change) =>
        Matrix.CreateTranslation(-at.X, -at.Y) * change * Matrix.CreateTranslation(at.X, at.Y);

    /// <summary>The pose's transform for a sprite drawn with its top left at the box's.</summary>
    public static Matrix Placement(BuddyPose pose, Rect box, double cell) =>
        About(Anchor(box, pose.ScaleAnchor), Matrix.CreateScale(pose.ScaleX, pose.ScaleY))
        * About(Anchor(box, pose.SquashAnchor), Matrix.CreateScale(pose.SquashX, pose.SquashY))
        * About(Anchor(box, pose.RotationAnchor), Matrix.CreateRotation(pose.Rotation * Math.PI / 180))
        * Matrix.CreateTranslation(pose.OffsetX, pose.OffsetY - pose.LiftCells * cell);

    private void Draw(DrawingContext context)
    {
        var frame = engine.Frame;
        if (frame.Mode == BuddyMode.Exploding) return;
        var layout = Layout;
        var look = Look;
        var box = new Rect(layout.Point(0, 0), layout.SpriteSize);
        var place = Placement(frame.Pose, box, layout.Cell);
        // The trail: fainter copies at the recent positions, oldest faintest.
        for (int i = 0; i < frame.Trail.Count; i++)
        {
            var offset = frame.Trail[i];
            using (context.PushOpacity(0.12 * (i + 1) / frame.Trail.Count))
            using (context.PushTransform(Matrix.CreateTranslation(box.X, box.Y) * place
                * Matrix.CreateTranslation(offset.Width, offset.Height)))
                BuddySpriteView.Draw(context, frame.Pose, layout.Cell, look, DeluxeArtExtensions.PhaseFor(frame));
        }
        using (context.PushTransform(Matrix.CreateTranslation(box.X, box.Y) * place))
            BuddySpriteView.Draw(context, frame.Pose, layout.Cell, look, DeluxeArtExtensions.PhaseFor(frame));
        DrawHearts(context, frame, layout);
        if (frame.Mode == BuddyMode.Annoyed && frame.AnnoyWord.Length > 0)
        {
            // The grumble word pops in over the glare side and shrinks back a little.
            double pop = Math.Min(1, frame.PokeElapsed / 0.12);
            BuddyMarks.Word(context, frame.AnnoyWord, layout.Cell * 2.4, frame.AnnoyLevel >= 3, BuddyMarks.Red,
                layout.Point(9 + frame.AnnoyLook * 6, -1.5), 0.8 + 0.2 * pop, 1, frame.AnnoyLook * 8);
        }
    }

    /// <summary>Hearts rise from where they were born, drifting and fading over their life.</summary>
    private static void DrawHearts(DrawingContext context, BuddyFrame frame, BuddyLayout layout)
    {
        foreach (var heart in frame.Hearts)
        {
            double t = Math.Clamp((frame.Time - heart.Born) / heart.Life, 0, 1);
            var at = layout.Point(heart.X + heart.Drift * t + Math.Sin(heart.Phase + t * 6) * 0.3, heart.Y - heart.Rise * t);
            double pixel = layout.Cell * heart.Size / 36 * (heart.Small ? 0.7 : 1);
            BuddyMarks.Icon(context, heart.Small ? PixelIcon.SmallHeart : PixelIcon.Heart, pixel,
                new Point(at.X + frame.Pose.OffsetX, at.Y + frame.Pose.OffsetY), 1, 1 - t);
        }
    }
}

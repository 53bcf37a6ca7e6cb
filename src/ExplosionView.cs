/*
 * Animates the buddy breaking into its sprite cells and re-forming, plus an opening flash and
 * word. The view keeps no clock: Update sets the pose, elapsed time, seed and layout. Each Render
 * re-simulates every cell from time zero, so a frame depends only on those values and a seed
 * always scatters the same way. Cells are batched by fill into one geometry each, and the flash
 * and word are drawn over them.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// The blow-up: the sprite's cells scattering under gravity and settling back into place, under a
/// bright flash and a "BOOM!".
/// </summary>
public sealed class ExplosionView : Control
{
    private BuddyPose pose;
    private double elapsed;
    private int seed;
    private BuddyLayout layout;
    private Look look = Look.Plain;

    public ExplosionView(BuddyPose pose, double elapsed, int seed, BuddyLayout layout, Look? look = null)
    {
        IsHitTestVisible = false;
        Update(pose, elapsed, seed, layout, look);
    }

    public void Update(BuddyPose pose, double elapsed, int seed, BuddyLayout layout, Look? look = null)
    {
        this.pose = pose;
        this.elapsed = elapsed;
        this.seed = seed;
        this.layout = layout;
        // A missing look falls back to Look.Plain.
        this.look = look ?? Look.Plain;
        BuddyMarks.Fit(this, layout);
        InvalidateVisual();
    }

    private double Random(int index, int salt)
    {
        // A repeatable pseudo-random value in [0, 1), taken as the fractional part of a scaled
        // sine. It is keyed by cell index, a salt for each quantity and the seed, so each cell's
        // values stay fixed from frame to frame and differ per salt.
        double value = Math.Sin(index * 12.9898 + salt * 78.233 + seed * 0.0137) * 43758.5453;
        return value - Math.Floor(value);
    }

    public override void Render(DrawingContext context)
    {
        // Pieces are drawn first so the flash and word sit on top.
        DrawPieces(context, layout.PanelSize);
        DrawFlash(context);
    }

    /// <summary>
    /// The sprite scattering and falling under gravity, bouncing off the panel's floor and walls,
    /// then, after a second and a half, easing back into place.
    /// </summary>
    private void DrawPieces(DrawingContext context, Size size)
    {
        // The simulation runs in sprite cell units and converts to pixels only when a square is
        // placed. The floor at 13.5 is the centre of the sprite's bottom row, since the sprite is
        // 14 cells tall. left, right and top are the panel's edges in cells, inset half a cell.
        double pixel = layout.Cell;
        double originX = layout.SidePad, originY = layout.TopSpace;
        double floor = 13.5;
        double left = -originX / pixel + 0.5;
        double right = (size.Width - originX) / pixel - 0.5;
        double top = -originY / pixel + 0.5;

        // The scatter is stepped from the start on a fixed dt, so it lands in the same place
        // whatever the frame rate.
        double drawn = Math.Min(elapsed, 1.5);
        // At 120 steps a second, a full 1.5-second scatter costs 180 steps per cell on every
        // frame.
        const double dt = 1.0 / 120;

        // Squares of one fill share one geometry, so the burst costs a draw per fill rather than
        // one per cell.
        var paths = new Dictionary<CellColor, Avalonia.Media.StreamGeometryContext>();
        var geometries = new Dictionary<CellColor, StreamGeometry>();
        var drawOrder = new List<SoftColor>();
        var softPaths = new Dictionary<SoftColor, Avalonia.Media.StreamGeometryContext>();
        var softGeometries = new Dictionary<SoftColor, StreamGeometry>();
        List<PixelCell> frame = BuddySprite.Cells(pose, look.Skin.Species);
        AxoPalette palette = look.Skin.Palette;
        // Deluxe art shades each cell on its own, so its squares carry their own fills.
        var soft = palette.Deluxe is { } deluxe ? deluxe.Colors(frame, palette, 0) : null;
        for (int index = 0; index < frame.Count; index++)
        {
            PixelCell cell = frame[index];
            double centerX = cell.X + 0.5, centerY = cell.Y + 0.5;
            double targetX = centerX, targetY = centerY;
            // The starting velocity points away from the sprite centre (9, 7), plus jitter, and y
            // gets an extra upward kick of 8 to 18 cells a second. A cell centred at x 15.5 with a
            // Random of 0.5 gets velocityX = 6.5 × 1.7 = 11.05.
            double velocityX = (centerX - 9) * 1.7 + (Random(index, 1) * 2 - 1) * 6;
            double velocityY = (centerY - 7) * 1.2 - (8 + Random(index, 2) * 10);
            // angle is added into angularVelocity every step, and angularVelocity is used as the
            // square's turn in degrees. The spin therefore builds until floor bounces shrink
            // angle.
            double angle = (Random(index, 3) * 2 - 1) * 900;
            double angularVelocity = 0;

            for (double time = 0; time < drawn; time += dt)
            {
                // Gravity is 40 cells per second squared.
                velocityY += 40 * dt;
                targetX += velocityX * dt;
                targetY += velocityY * dt;
                angularVelocity += angle * dt;
                // A floor hit reverses the vertical speed and keeps 36% of it, keeps 70% of the
                // horizontal speed and 55% of angle. Once the rebound is under 1.5 the cell stops
                // bouncing and slides, losing another 10% of horizontal speed.
                if (targetY > floor)
                {
                    targetY = floor;
                    velocityY = -velocityY * 0.36;
                    velocityX *= 0.7; angle *= 0.55;
                    if (Math.Abs(velocityY) < 1.5) { velocityY = 0; velocityX *= 0.9; }
                }
                // The ceiling and side walls reflect the cell at half speed.
                if (targetY < top) { targetY = top; velocityY = Math.Abs(velocityY) * 0.5; }
                if (targetX < left) { targetX = left; velocityX = Math.Abs(velocityX) * 0.5; }
                else if (targetX > right) { targetX = right; velocityX = -Math.Abs(velocityX) * 0.5; }
            }

            // After 1.5 seconds, the frozen scatter position blends home with a smoothstep over
            // 0.8 seconds. Each cell starts up to 0.3 seconds late, so all are home by 2.6. A sine
            // hump lifts each cell 2 to 4 cells at mid-flight. Progress 0.25 eases to 0.156.
            if (elapsed > 1.5)
            {
                double delay = Random(index, 4) * 0.3;
                double fade = (elapsed - 1.5 - delay) / 0.8;
                double progress = Math.Max(0, Math.Min(1, fade));
                double eased = progress * progress * (3 - 2 * progress);
                double bounce = Math.Sin(progress * Math.PI) * (2 + Random(index, 5) * 2);
                targetX += (centerX - targetX) * eased;
                targetY += (centerY - targetY) * eased - bounce;
                // The turn first moves toward the nearest multiple of 90 and is then scaled by 1 −
                // eased, so it ends at 0. For 200 degrees at eased 0.5: settled is 180, the turn
                // becomes 190, then 95.
                double settled = Math.Round(angularVelocity / 90, MidpointRounding.AwayFromZero) * 90;
                angularVelocity += (settled - angularVelocity) * eased;
                angularVelocity *= 1 - eased;
            }

            var point = new Point(originX + targetX * pixel, originY + targetY * pixel);
            // soft runs in step with frame, one fill per cell. Each new fill opens its own
            // geometry and is recorded in drawOrder.
            if (soft is not null)
            {
                SoftColor colour = soft[index];
                if (!softPaths.TryGetValue(colour, out Avalonia.Media.StreamGeometryContext? path))
                {
                    var geometry = new StreamGeometry();
                    path = geometry.Open();
                    path.SetFillRule(FillRule.NonZero);
                    softGeometries[colour] = geometry;
                    softPaths[colour] = path;
                    drawOrder.Add(colour);
                }
                AddSquare(path, point, pixel, angularVelocity * Math.PI / 180);
                continue;
            }
            // Plain cells share one geometry per palette colour.
            if (!paths.TryGetValue(cell.Color, out Avalonia.Media.StreamGeometryContext? compatPath))
            {
                var geometry = new StreamGeometry();
                compatPath = geometry.Open();
                compatPath.SetFillRule(FillRule.NonZero);
                geometries[cell.Color] = geometry;
                paths[cell.Color] = compatPath;
            }
            AddSquare(compatPath, point, pixel, angularVelocity * Math.PI / 180);
        }

        // Each geometry context is disposed here to close its geometry before the geometries are
        // drawn.
        foreach (Avalonia.Media.StreamGeometryContext path in paths.Values)
        {
            path.Dispose();
        }
        foreach (Avalonia.Media.StreamGeometryContext path in softPaths.Values)
        {
            path.Dispose();
        }
        // Plain fills in the palette's case order; deluxe fills in the order they first appeared.
        foreach (CellColor color in CellColor.AllCases)
        {
            if (geometries.TryGetValue(color, out StreamGeometry? geometry))
            {
                // Plain fills are resolved through the look, so a cell colour follows the current
                // skin.
                context.DrawGeometry(PixelPaint.Brush(look.ColorFor(color)), null, geometry);
            }
        }
        foreach (SoftColor fill in drawOrder)
        {
            context.DrawGeometry(PixelPaint.Brush(fill.Resolved), null, softGeometries[fill]);
        }
    }

    /// <summary>
    /// One cell as a square, turned by the given angle about its centre.
    /// </summary>
    private static void AddSquare(Avalonia.Media.StreamGeometryContext path, Point center, double cell, double radians)
    {
        // Each corner offset is rotated about the centre. At 0 radians the square is axis-aligned
        // with sides of length cell.
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        Point Corner(double dx, double dy) => new(
            center.X + dx * cos - dy * sin,
            center.Y + dx * sin + dy * cos);
        double half = cell / 2;
        path.BeginFigure(Corner(-half, -half), isFilled: true);
        path.LineTo(Corner(half, -half), isStroked: true);
        path.LineTo(Corner(half, half), isStroked: true);
        path.LineTo(Corner(-half, half), isStroked: true);
        path.EndFigure(isClosed: true);
    }

    /// <summary>The bright burst and the chunky "BOOM!" that go off first.</summary>
    private void DrawFlash(DrawingContext context)
    {
        // The flash and word are over by 0.7 seconds.
        if (elapsed >= 0.7)
        {
            return;
        }
        // scale reaches 1 at 0.12 seconds. The burst grows from 0.4 to 1.8 and is fully
        // transparent by 0.3. The word grows from 0.5 to 1.1, holds until 0.25, then fades to 0 at
        // 0.7.
        double scale = Math.Min(1, elapsed / 0.12);
        double fade = elapsed < 0.25 ? 1 : Math.Max(0, 1 - (elapsed - 0.25) / 0.45);
        BuddyMarks.Icon(context, PixelIcon.Burst, layout.Cell * 0.9, layout.SpriteCenter,
            scale: 0.4 + 1.4 * scale, opacity: elapsed < 0.3 ? Math.Max(0, 1 - elapsed / 0.3) : 0);
        // Above the sprite, tilted a little.
        BuddyMarks.Word(context, "BOOM!", layout.Cell * 3.4, true, BuddyMarks.Red,
            layout.Point(9, -2.5), scale: 0.5 + 0.6 * scale, opacity: fade, rotation: -8);
    }
}

/*
 * Draws the buddy sprite one grid cell at a time into an Avalonia DrawingContext. The centred
 * overload scales and rotates about a point, then calls the origin-based overload. That overload
 * fills the body from either a deluxe palette's layers or per-colour rectangle batches with
 * speckles, draws accessories on top, and can overlay a tint on everything except the face. Coin
 * pixel rows and a coin label factory follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

public static class BuddyDrawing
{
    /// <summary>
    /// Each cell rectangle is grown by this much, so neighbouring cells overlap and leave no gap
    /// between fills.
    /// </summary>
    private const double Seam = 0.3;

    public static void DrawBuddy(this DrawingContext context,
        BuddyPose pose,
        Point origin,
        double cell,
        Look? look = null,
        bool flip = false,
        double opacity = 1,
        Color? tint = null,
        double tintAmount = 0)
    {
        var shown = look ?? Look.Plain;
        // The sprite is 18 cells wide. When flipped, scale -1 mirrors it and the shift by origin.X
        // + width keeps it in the same span: with cell 6, x = 0 maps to origin.X + 108.
        var width = 18 * cell;
        var transform = flip
            ? Matrix.CreateScale(-1, 1) * Matrix.CreateTranslation(origin.X + width, origin.Y)
            : Matrix.CreateTranslation(origin.X, origin.Y);
        Rect RectFor(int to, int up) =>
            new(to * cell, up * cell, cell + Seam, cell + Seam);

        using DrawingContext.PushedState? _o = opacity < 1 ? context.PushOpacity(opacity) : null;
        using var _t = context.PushTransform(transform);
        var paths = new Dictionary<CellColor, List<Rect>>();
        var speckles = new List<Rect>();
        var aux = new List<Rect>();
        var cells = BuddySprite.Cells(pose, shown.Skin.Species);
        var palette = shown.Skin.Palette;

        // Under, Body and Over are painted in that order. Within each batch, cells are grouped by
        // colour so each group resolves its brush once.
        if (palette.Deluxe is { } deluxe)
        {
            var layers = deluxe.Layers(cells, palette, 0);
            foreach (var batch in new[] { layers.Under, layers.Body, layers.Over })
                foreach (var group in batch.GroupBy(item => item.Color))
                {
                    var brush = group.Key.Resolved.Brush();
                    foreach (var item in group) context.FillRectangle(brush, RectFor(item.X, item.Y));
                }
            // Under-layer cells become tint area only when the deluxe palette draws outside the
            // body.
            if (deluxe.DrawsBeyondBody)
                foreach (var item in layers.Under) aux.Add(RectFor(item.X, item.Y));
            // In this path these rectangles are collected only as tint area and are not filled.
            // Face colours are left out.
            foreach (var item in cells)
            {
                var c = item.Color;
                if (c != CellColor.Eye && c != CellColor.Mouth && c != CellColor.Shine)
                    Add(paths, item.Color, RectFor(item.X, item.Y));
            }
        }
        else
        {
            var speckled = shown.Skin.Speckle != null;
            foreach (var item in cells)
            {
                var rect = RectFor(item.X, item.Y);
                // Body cells at speckle positions are drawn in the speckle colour instead of the
                // body colour.
                if (speckled && item.Color == CellColor.Body && BuddySprite.IsSpeckle(item.X, item.Y))
                    speckles.Add(rect);
                else
                    Add(paths, item.Color, rect);
            }
            // Colours are filled in AllCases order, so a later colour covers an earlier one where
            // seams overlap.
            foreach (var c in CellColor.AllCases)
                if (paths.TryGetValue(c, out var rects))
                    context.FillRects(rects, shown.ColorFor(c));
            if (shown.Skin.Speckle is { } speckle)
                context.FillRects(speckles, speckle);
        }

        var accessoryRects = new List<Rect>();
        foreach (var piece in BuddySprite.AccessoryCells(pose, shown))
        {
            var rect = RectFor(piece.X, piece.Y);
            context.FillRect(rect, piece.Color);
            accessoryRects.Add(rect);
        }

        if (tint is { } tintColor && tintAmount > 0)
        {
            // This is the same list as accessoryRects and is extended in place.
            var areas = accessoryRects;
            // Eye, mouth and shine cells are excluded, so the face keeps its own colours under the
            // tint.
            foreach (var (c, rects) in paths)
                if (c != CellColor.Eye && c != CellColor.Mouth && c != CellColor.Shine)
                    areas.AddRange(rects);
            areas.AddRange(speckles);
            areas.AddRange(aux);
            // All areas are drawn in one geometry, so overlapping seams are covered once at the
            // tint opacity and never blend darker.
            var group = new GeometryGroup { FillRule = FillRule.NonZero };
            foreach (var r in areas) group.Children.Add(new RectangleGeometry(r));
            context.DrawGeometry(tintColor.Opacity(tintAmount).Brush(), null, group);
        }
    }

    public static void DrawBuddy(this DrawingContext context,
        BuddyPose pose,
        Point center,
        double cell,
        bool centered,
        Look? look = null,
        double rotation = 0,
        double scale = 1,
        bool flip = false,
        double opacity = 1,
        Color? tint = null,
        double tintAmount = 0)
    {
        // Scale, then rotation, then translation, so the sprite scales and turns about its centre
        // before it is moved to center.
        var transform = Matrix.Identity;
        if (scale != 1)
            transform *= Matrix.CreateScale(scale, scale);
        if (rotation != 0)
            transform *= Matrix.CreateRotation(rotation * Math.PI / 180);
        transform *= Matrix.CreateTranslation(center.X, center.Y);
        using (context.PushTransform(transform))
        {
            var size = BuddySprite.SizeFor(cell);
            // Offsetting by half the sprite size puts the sprite's centre at the transformed
            // origin.
            context.DrawBuddy(pose, new Point(-size.Width / 2, -size.Height / 2), cell, look, flip, opacity, tint, tintAmount);
        }
    }

    private static void Add(Dictionary<CellColor, List<Rect>> paths, CellColor color, Rect rect)
    {
        if (!paths.TryGetValue(color, out var list)) paths[color] = list = new List<Rect>();
        list.Add(rect);
    }
}

public static class CoinArt
{
    /// <summary>
    /// Eight rows of eight characters each, one character per pixel.
    /// </summary>
    public static readonly string[] Rows = {
        "..YYYY..", ".YWYYYO.", "YWYOOYYO", "YYYOYYYO",
        "YYYOYYYO", "YYYOOYYO", ".YYYYYO.", "..OOOO.."
    };
}

public static class CoinLabel
{
    /// <summary>
    /// The second argument is size divided by 8, rounded to the nearest half and at least 1. For
    /// example, 14 gives 2, 10 gives 1.5, and 6 gives 1.
    /// </summary>
    public static PixelCoins Make(int amount, double size = 14, string prefix = "", Paint? color = null) =>
        new(amount, Math.Max(1, Math.Round(size / 8 * 2, MidpointRounding.AwayFromZero) / 2), prefix, color ?? ArcadeColor.Ink, false, 0, false);
}

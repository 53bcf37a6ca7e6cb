/*
 * Draws an achievement badge inside a fixed box: pixel rows repeated side by side with one blank
 * column between copies, or the critter in the badge's pose wearing the given skin. Either is
 * scaled by the largest whole pixel that fits and centred. A locked badge is drawn faint with a
 * padlock over its middle.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

public sealed class TrophyIcon : PixelControl
{
    private static readonly string[] Lock = [".###.", "#...#", "#...#", "#####", "##.##", "##.##", "#####"];
    private readonly AchievementBadge badge;
    private readonly Size box;
    private readonly Skin skin;
    private readonly bool showsLock;

    public TrophyIcon(AchievementBadge badge, Size size, Skin skin, bool showsLock = false)
    {
        this.badge = badge;
        box = size;
        this.skin = skin;
        this.showsLock = showsLock;
        IsHitTestVisible = false;
    }

    protected override Size MeasureOverride(Size availableSize) => box;

    public override void Render(DrawingContext context)
    {
        var center = new Point(box.Width / 2, box.Height / 2);
        using (context.PushOpacity(showsLock ? 0.3 : 1))
        {
            switch (badge)
            {
                case AchievementBadge.Art art:
                    int columns = 0;
                    foreach (var row in art.Rows) columns = Math.Max(columns, row.Length);
                    int wide = art.Copies * columns + art.Copies - 1;
                    double px = Math.Max(1, Math.Floor(Math.Min(box.Width / Math.Max(1, wide), box.Height / Math.Max(1, art.Rows.Length))));
                    double left = center.X - wide * px / 2, top = center.Y - art.Rows.Length * px / 2;
                    for (int copy = 0; copy < art.Copies; copy++)
                        PixelDrawing.DrawPixels(context, art.Rows, new Point(left + copy * (columns + 1) * px, top), px, null);
                    break;
                case AchievementBadge.Critter critter:
                    double cell = Math.Min(box.Width / BuddySprite.Columns, box.Height / BuddySprite.Rows);
                    BuddyDrawing.DrawBuddy(context, critter.Pose, center, cell, true, new Look { Skin = skin });
                    break;
            }
        }
        if (!showsLock) return;
        double lockPx = Math.Max(1, Math.Floor(box.Height / 14));
        var ink = Arcade.InkSoft;
        PixelDrawing.DrawPixels(context, Lock, new Point(center.X - 2.5 * lockPx, center.Y - 3.5 * lockPx), lockPx,
            key => key == '#' ? ink : null);
    }
}

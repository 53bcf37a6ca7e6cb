/*
 * Draws a pixel icon as a grid of filled squares, one per character of its rows, leaving '.' and
 * any character with no colour unpainted. The control sizes itself to the icon's width and height
 * times the pixel size. It hands rendering to the static Draw, which other views also call
 * directly under their own transforms.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// A pixel icon, drawn one rectangle per character—aliased edges, so it stays crisp at every scale.
/// </summary>
public sealed class PixelIconView : Control
{
    private readonly PixelIcon icon;
    private readonly double pixel;

    public PixelIconView(PixelIcon icon, double pixel)
    {
        this.icon = icon;
        this.pixel = pixel;
        IsHitTestVisible = false;
        // Aliased edges keep each square hard-edged instead of blending into its neighbours at
        // fractional positions.
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        Width = icon.Width * pixel;
        Height = icon.Height * pixel;
    }

    public override void Render(DrawingContext context)
    {
        Draw(context, icon, pixel);
    }

    /// <summary>
    /// Draw an icon one rectangle per character, pixel-aligned so the edges stay crisp.
    /// </summary>
    public static void Draw(DrawingContext context, PixelIcon icon, double pixel, double originX = 0, double originY = 0)
    {
        string[] rows = icon.Rows;
        for (int row = 0; row < rows.Length; row++)
        {
            for (int col = 0; col < rows[row].Length; col++)
            {
                char code = rows[row][col];
                // A character that ColorFor maps to no colour is skipped like '.', so it leaves a
                // hole rather than failing.
                if (code != '.' && PixelIconExtensions.ColorFor(code) is Color color)
                {
                    PixelPaint.FillRect(context,
                        new Rect(originX + col * pixel, originY + row * pixel, pixel, pixel), color);
                }
            }
        }
    }
}

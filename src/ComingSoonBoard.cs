/*
 * Shows a placeholder board that centres the game's title followed by "is on its way" in pixel
 * text, and is the default result of Board().
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

public sealed class ComingSoonBoard : Panel
{
    public MiniGame Game { get; }

    public ComingSoonBoard(MiniGame game)
    {
        Game = game;
        Children.Add(new PixelText(game.Title + " is on its way", 2, ArcadeColor.InkSoft, null, HorizontalAlignment.Left)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
    }
}

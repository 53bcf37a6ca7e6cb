/*
 * The arcade hub's Games tab and its achievement toast. GamesPanel lists every game under its
 * kind, each as a tile with its title, best score and a padlock while it needs premium; a tile
 * hands its game to the model's Launch, which decides where and whether it opens. AchievementToast
 * names what was just won, with a button that dismisses the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace FenneFen;

public sealed class GamesPanel : HubPanel
{
    private readonly ArcadeModel model;

    public GamesPanel(ArcadeModel model)
    {
        this.model = model;
        Rebuild();
    }

    protected override void Build()
    {
        Children.Clear();
        var sections = new StackPanel { Orientation = Orientation.Vertical, Spacing = 16, Margin = new Thickness(22, 14) };
        foreach (var kind in GameKindExtensions.AllCases)
        {
            sections.Children.Add(HubKit.RuleRow(new PixelText(kind.Title, 2, (Paint)ArcadeColor.Ink)));
            sections.Children.Add(HubKit.Grid(kind.Games().Select(Tile), 4));
        }
        Children.Add(HubKit.Scroller(sections));
    }

    private Control Tile(MiniGame game)
    {
        int best = GameProgress.Shared.Best(game);
        var column = HubKit.Column(6,
            new PixelText(game.Title, 1.5, (Paint)ArcadeColor.Ink, 130),
            new PixelText(best > 0 ? "Best " + GameSession.Formatted(best) : "New", 1, (Paint)ArcadeColor.InkSoft));
        var content = new DockPanel { LastChildFill = true, Width = 130, Height = 40 };
        if (!game.IsUnlocked)
        {
            var padlock = new PixelLock();
            padlock.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(padlock, Dock.Right);
            content.Children.Add(padlock);
        }
        content.Children.Add(column);
        return new PixelButton(content, PixelButtonKind.Plain,
            game.IsUnlocked ? PixelButtonTone.Normal : PixelButtonTone.Faded, 2, () => model.Launch(game))
        {
            Tag = game,
        };
    }
}

public sealed class AchievementToast : PixelDecorator
{
    public AchievementToast(List<Achievement> won, Action dismiss)
    {
        var title = won.Count == 1 ? won[0].Title : $"{won[0].Title} and {won.Count - 1} more";
        var row = HubKit.Row(12,
            HubKit.VCenter(new TrophyIcon(won[0].Badge, new Size(30, 24), GameProgress.Shared.ShownLook.Skin)),
            HubKit.VCenter(HubKit.Column(4,
                new PixelText("Achievement unlocked", 1, (Paint)ArcadeColor.InkSoft),
                new PixelText(title, 2, (Paint)ArcadeColor.Ink))),
            HubKit.VCenter(new PixelLabelButton("OK", PixelButtonKind.Primary, 2, null, dismiss)));
        Child = new PixelPanelBox(row, ArcadeColor.Paper) { Padding = new Thickness(12, 8) };
    }
}

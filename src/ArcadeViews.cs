/*
 * ArcadeRoot swaps its single child between the hub and a GameShell as the model's Session
 * changes. ArcadeWindow hosts it at a fixed 680 by 510.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// Shows the hub, or the game shell while a session is open.
public sealed class ArcadeRoot : Panel
{
    private readonly ArcadeModel model;
    private GameSession? shown;
    private bool hubShown;

    public GameShell? Shell => Children.OfType<GameShell>().FirstOrDefault();
    public ArcadeHub? Hub => Children.OfType<ArcadeHub>().FirstOrDefault();

    public ArcadeRoot(ArcadeModel model)
    {
        this.model = model;
        Width = 680;
        Height = 510;
        Background = new SolidColorBrush(Arcade.Paper);

        model.PropertyChanged += (_, args) =>
        {
            // A null property name counts as well, so ArcadeModel.Refresh re-syncs this view.
            if (args.PropertyName is nameof(ArcadeModel.Session) or null)
            {
                Sync();
            }
        };
        // The root and the window each repaint their own background when the theme changes.
        ArcadeTheme.Changed += () => Background = new SolidColorBrush(Arcade.Paper);
        Sync();
    }

    private void Sync()
    {
        if (model.Session is { } session)
        {
            // Same session as already on screen: the existing shell is kept rather than rebuilt.
            if (ReferenceEquals(session, shown))
            {
                return;
            }
            shown = session;
            hubShown = false;
            Children.Clear();
            // The shell is given model.Close, so it can end the session and return this view to
            // the hub.
            Children.Add(new GameShell(session, false, model.Close));
            return;
        }
        // The hubShown flag keeps the hub from being rebuilt on every notification while no
        // session is open.
        if (hubShown)
        {
            return;
        }
        shown = null;
        hubShown = true;
        Children.Clear();
        Children.Add(new ArcadeHub(model));
    }
}

/// The game center as its own window, minimisable but fixed in size.
public sealed class ArcadeWindow : Window
{
    public ArcadeRoot Root { get; }

    public ArcadeWindow(ArcadeModel model)
    {
        Title = "FenneFen Arcade";
        Width = 680;
        Height = 510;
        CanResize = false;
        CanMaximize = false;
        CanMinimize = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Arcade.Paper);
        Root = new ArcadeRoot(model);
        Content = Root;
        ArcadeTheme.Changed += () => Background = new SolidColorBrush(Arcade.Paper);
    }
}

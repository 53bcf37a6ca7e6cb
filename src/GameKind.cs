/*
 * Defines the four shelf groups and gives each one a display title and an icon name. Conversion to
 * and from text goes through PortKit's raw-name helpers, and Id returns the same text as RawValue.
 */
namespace FenneFen;

// Which of the shelf's four rows a game sits in.
public enum GameKind
{
    Desktop,
    Arcade,
    Brain,
    Cozy
}

public static class GameKindExtensions
{
    extension(GameKind kind)
    {
        public string RawValue => PortKit.RawName(kind);
        public string Id => kind.RawValue;
    }

    /// <summary>
    /// Values come in declaration order, which is the order of the rows.
    /// </summary>
    public static GameKind[] AllCases => (GameKind[])System.Enum.GetValues(typeof(GameKind));
    public static GameKind? FromRaw(string raw) => PortKit.FromRawName<GameKind>(raw);

    extension(GameKind kind)
    {
        // The default arm covers Cozy and any value outside the named ones.
        public string Title => kind switch
        {
            GameKind.Desktop => "On your desktop",
            GameKind.Arcade => "Arcade",
            GameKind.Brain => "Brain and puzzle",
            _ => "Cozy"
        };

        public string Symbol => kind switch
        {
            GameKind.Desktop => "macwindow.on.rectangle",
            GameKind.Arcade => "gamecontroller.fill",
            GameKind.Brain => "brain.head.profile",
            _ => "moon.stars.fill"
        };
    }
}

/*
 * Gives HubTab a raw name, a title and the list of all values, and holds the arcade model, which
 * owns at most one open game session at a time.
 */
using System;
using Avalonia;

namespace FenneFen;

public static class HubTabExtensions
{
    extension(HubTab tab)
    {
        public string RawValue => PortKit.RawName(tab);

        public string Id => tab.RawValue;

        // Any value not listed is titled Premiums.
        public string Title => tab switch
        {
            HubTab.Games => "Games",
            HubTab.Shop => "Shop",
            HubTab.Pet => "Feed",
            HubTab.Trophies => "Achievements",
            _ => "Premiums",
        };
    }

    extension(HubTab)
    {
        public static HubTab[] AllCases => Enum.GetValues<HubTab>();
    }

    public static HubTab? FromRaw(string raw) => PortKit.FromRawName<HubTab>(raw);
}

public sealed class ArcadeModel : Observable
{
    public Action<MiniGame> Launch { get; set; } = _ => { };
    public Action Upgrade { get; set; } = () => { };

    private GameSession? session;
    private HubTab tab;
    private int listKey;
    private int openKey;

    /// The playfield every game session gets.
    public static readonly Size Arena = new(640, 440);

    public GameSession? Session { get => session; set => SetField(ref session, value); }
    public HubTab Tab { get => tab; set => SetField(ref tab, value); }
    public int ListKey { get => listKey; set => SetField(ref listKey, value); }
    public int OpenKey { get => openKey; set => SetField(ref openKey, value); }

    /// Last game opened.
    public MiniGame? LastPlayed { get; set; }

    /// <summary>
    /// The old session is shut down before the new one is made. Each new session gets the shared
    /// 640 by 440 arena and a cell size of 5.
    /// </summary>
    public void Open(MiniGame game)
    {
        session?.ShutDown();
        LastPlayed = game;
        var next = game.MakeSession();
        next.Arena = Arena;
        next.Cell = 5;
        Session = next;
    }

    public void Close()
    {
        session?.ShutDown();
        Session = null;
    }

    /// <summary>
    /// A null property name is also a signal ArcadeRoot responds to, so a refresh re-syncs the root
    /// view.
    /// </summary>
    public void Refresh() => Notify(null);
}

/*
 * Declares the interface vocabulary for the windows, chat, arcade hub and guided tour: colour
 * roles, button kinds, chat options, shop intents, tour steps and triggers. It also defines
 * contracts. One is a critter window that can hide for a game and show again after it. Three are
 * probes that report whether chat, settings or the arcade is open and where their parts sit on
 * screen.
 */
using Avalonia;

namespace FenneFen;

public enum ArcadeColor
{
    Paper, PaperDeep, Rule, Ink, InkSoft, Outline, BevelLight, BevelDark, Scrim, Accent,
    AccentDeep, AccentLight, OnAccent, Tint, Gold, Good, Bad, InkFaint, InkDark, Invert, Panel, White,
    Cream, Red, Tomato, Ember, Butter, Emerald, Sky, LoveInk, Charcoal, Slate500, Slate600, Slate800,
    SystemLight, Bezel
}

public enum PixelButtonKind { Primary, Plain, Quiet, Choice, Secondary, Good, Bad, Danger }

public enum PixelButtonTone { Normal, Faded, Muted, Good, Bad }

public enum BubbleSide { Left, Right }

public enum ChatAction { Retry, OpenScreenSettings, GetPremium }

public enum ChatActivity { None, Thinking, Talking }

public enum ChatIconKind
{
    SquarePencil, Storefront, GameController, Gear, XMark, VideoSlash, Camera, CameraFill,
    ArrowUp, StopFill, ChevronDown, ExclamationCircle, Photo, PhotoBadgePlus,
    Stop = StopFill, PhotoOnRectangle = Photo
}

public enum ChatPurpose { Chat, Game }

public enum ChatRole { User, Assistant }

public enum ChatSpot { NewChat, Length, Shop, Arcade, Settings }

public enum AnswerEffort { Low, Medium, High }

/// <summary>
/// ResponseLength is an enum, so it meets the struct, Enum constraint of MenuSegments&lt;T&gt; and
/// can fill that segmented row.
/// </summary>
public enum ResponseLength { Answer, Short, Balanced, Detailed }

public enum PageScanFailure { None, NoBrowser, Failed }

public enum HubTab { Games, Shop, Pet, Trophies, Premiums }

public enum InventoryFilter { All, Critters, Head, Face, Events }

public enum InventorySort { Rarity, Newest, Oldest }

public enum ShopIntent { Buy, Wear, TakeOff, Become, Current }

public enum HandoverChoice { Focus, TakeOver, AskToQuit }

public enum HandoverResult { Focused, TookOver, StillRunning }

public enum GuideButton { None, Next, Done, Advance = Next }

public enum GuideEdge { Top, Bottom, Leading, Trailing }

public enum GuidePause
{
    ChatClosed, ChatSettling, MenuOpen, SettingsClosed, SettingsSettling, ArcadeClosed, Blocked
}

public enum GuidePhase { Pet, Chat, Settings, Arcade, Rest, Intro = Pet }

public enum GuideSettingsRow { Critter, Effort, Sounds, Premium }

public interface ICritterWindow
{
    PixelRect HitRectOnScreen { get; }
    void HideForGame();
    void ShowAfterGame();
}

/// <summary>
/// Every rectangle query on these probes returns a nullable PixelRect, so a caller must handle a
/// missing rectangle before using one. State can be read again whenever Changes fires.
/// </summary>
public interface IGuideArcadeProbe
{
    bool IsOpen { get; }
    bool ShowsTabs { get; }
    PixelRect? Frame { get; }
    HubTab? Tab { get; }
    PixelRect? TabRect(HubTab tab);
    event Action Changes;
    void Unhook();
}

/// <summary>
/// Unlike the other two probes, the chat probe has three events and two separate open flags, IsOpen
/// and IsPresented, which a caller reads independently.
/// </summary>
public interface IGuideChatProbe
{
    bool IsOpen { get; }
    bool IsPresented { get; }
    bool IsMenuOpen { get; }
    PixelRect? ChatRect { get; }
    PixelRect? CameraRect { get; }
    PixelRect? SpotRect(ChatSpot spot);
    event Action Changes;
    event Action CameraTaps;
    event Action NewChats;
    void Unhook();
}

public interface IGuideSettingsProbe
{
    bool IsOpen { get; }
    bool IsOnScreen { get; }
    PixelRect? Frame { get; }
    PixelRect? RowRect(GuideSettingsRow row);
    void Show(GuideSettingsRow row);
    void Close();
    event Action Changes;
    void Unhook();
}

public static class ResponseLengthExtensions
{
    extension(ResponseLength length)
    {
        public string RawValue => length.RawName();

        public string Title => length == ResponseLength.Answer ? "Just the answer" : PortKit.Capitalized(length.RawValue);

        public string Detail => length switch
        {
            ResponseLength.Answer => "The answer alone, as short as it can be",
            ResponseLength.Short => "One to three sentences",
            ResponseLength.Balanced => "A short paragraph or two",
            _ => "Full explanations with steps and examples",
        };
    }

    public static ResponseLength? FromRaw(string? raw) => PortKit.FromRawName<ResponseLength>(raw);
}

/*
 * Turns Avalonia key events into a small GameKey value. Arrows, space, enter, and backspace or
 * delete map to fixed kinds. Any other key whose symbol starts with a letter or digit becomes a
 * lowercase Character key, and everything else gives null. Letter builds the same lowercase form
 * directly, so keys from either path compare equal as records.
 */
#nullable enable
using Avalonia.Input;

namespace FenneFen;

public enum GameKeyKind { Character, Left, Right, Up, Down, Space, ReturnKey, Delete }

/// <summary>A game's read of the keyboard: direction, space, return, delete and letters or digits.</summary>
public readonly record struct GameKey(GameKeyKind Kind, char Char = '\0')
{
    public static readonly GameKey Left = new(GameKeyKind.Left);
    public static readonly GameKey Right = new(GameKeyKind.Right);
    public static readonly GameKey Up = new(GameKeyKind.Up);
    public static readonly GameKey Down = new(GameKeyKind.Down);
    public static readonly GameKey Space = new(GameKeyKind.Space);
    public static readonly GameKey ReturnKey = new(GameKeyKind.ReturnKey);
    public static readonly GameKey Delete = new(GameKeyKind.Delete);

    public static GameKey Letter(char character) => new(GameKeyKind.Character, char.ToLowerInvariant(character));

    /// <summary>
    /// The named keys are matched on Key before the symbol is looked at, so their symbol text never
    /// turns into a Character key.
    /// </summary>
    public static GameKey? From(Key key, string? symbol) => key switch
    {
        Key.Left => Left,
        Key.Right => Right,
        Key.Down => Down,
        Key.Up => Up,
        Key.Space => Space,
        Key.Enter => ReturnKey,
        Key.Back or Key.Delete => Delete,
        _ when !string.IsNullOrEmpty(symbol) && char.IsLetterOrDigit(symbol.ToLowerInvariant()[0])
            => new GameKey(GameKeyKind.Character, symbol.ToLowerInvariant()[0]),
        _ => null,
    };

    public static GameKey? From(KeyEventArgs e) => From(e.Key, e.KeySymbol);
}

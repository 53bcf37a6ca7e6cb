/*
 * Keeps the pet's name in the standard defaults, cleaning it on both read and write, and raises
 * DidChange after each Set so listeners can read the name again.
 */
using System;
using System.Linq;

namespace FenneFen;

/// <summary>
/// The critter's name, read fresh by everything that shows it, so a rename shows up wherever
/// it's read.
/// </summary>
public static class PetName
{
    public const string Key = "petName";
    public const string Fallback = "Critter";
    public const int MaxLength = 14;

    /// <summary>Fires when the name is set or goes back to the default.</summary>
    public static event Action DidChange;

    /// <summary>
    /// Reads defaults each time, and a missing or blank stored value shows as Fallback; null
    /// becomes an empty string because Clean splits its input.
    /// </summary>
    public static string Current => Clean(Defaults.Standard.String(Key) ?? "") ?? Fallback;
    public static bool IsChosen => Clean(Defaults.Standard.String(Key) ?? "") != null;

    public static void Set(string name)
    {
        if (Clean(name) is { } clean)
        {
            Defaults.Standard.Set(Key, clean);
        }
        else
        {
            // A name that cleans to nothing removes the key, so Current returns to Fallback;
            // DidChange fires either way.
            Defaults.Standard.Remove(Key);
        }
        DidChange?.Invoke();
    }

    /// <summary>
    /// The name as the user meant it: the pixel font's characters only, trimmed and capped.
    /// Words keep single spaces between them; null when there's nothing left.
    /// </summary>
    public static string Clean(string raw)
    {
        // Example: "  Sir   Reginald  Fluffington " joins to "Sir Reginald Fluffington", and if
        // the pixel font keeps those letters the 14-character cap gives "Sir Reginald F"; the trim
        // drops a space left at the cut.
        var words = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => string.Concat(PixelFont.Characters(w)))
            .Where(w => w.Length > 0);
        string line = string.Concat(string.Join(" ", words).Take(MaxLength)).Trim(' ');
        return line.Length == 0 ? null : line;
    }
}

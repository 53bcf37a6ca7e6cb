/*
 * Turns rows of guessed letters and their tile marks into position and count constraints, then
 * judges guesses and writes a readable summary from those constraints alone. The constructor fills
 * Fixed, NotAt, Least and Exact row by row and records letters in first-seen order in Order.
 * Pattern, Absent, Problems and Summary only read these afterwards, and Summary uses JoinSpots to
 * list spots. Letters are compared as exact chars, so a guess must use the same case as the board.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

/// <summary>The clues a wordle board gives: what each letter has to be somewhere, and what it cannot be at all.</summary>
public sealed class BoardClues
{
    /// <summary>Green tiles, location known exactly.</summary>
    public Dictionary<int, char> Fixed { get; } = [];

    /// <summary>Spots each letter was shown not to be in, by a yellow or gray tile.</summary>
    public Dictionary<char, HashSet<int>> NotAt { get; } = [];

    /// <summary>Minimum count per letter.</summary>
    public Dictionary<char, int> Least { get; } = [];

    /// <summary>
    /// Set for any letter that drew a gray tile: the number of green and yellow tiles of that
    /// letter in the same row; a later row with a gray overwrites it.
    /// </summary>
    public Dictionary<char, int> Exact { get; } = [];

    /// <summary>
    /// Every letter seen, once each, in first-appearance order; Problems and Summary walk letters
    /// in this order.
    /// </summary>
    public List<char> Order { get; } = [];

    public BoardClues(IEnumerable<BoardRow> rows)
    {
        foreach (var row in rows)
        {
            // Rows whose Letters is null are skipped; Zip pairs letters with marks and stops at
            // the shorter of the two.
            if (row.Letters is not { } letters) continue;
            // reals counts this row's green and yellow tiles per letter, and kept holds letters
            // with a gray tile in this row; counts stay per row because one guess shows how many
            // copies exist.
            var reals = new Dictionary<char, int>();
            var kept = new HashSet<char>();
            var index = 0;
            foreach (var (letter, mark) in letters.Zip(row.Marks))
            {
                if (!this.Order.Contains(letter)) this.Order.Add(letter);
                switch (mark)
                {
                    case TileMark.Correct:
                        // A later row's green at the same spot overwrites an earlier one.
                        this.Fixed[index] = letter;
                        reals[letter] = reals.GetValueOrDefault(letter) + 1;
                        break;
                    case TileMark.Present:
                        this.Banned(letter).Add(index);
                        reals[letter] = reals.GetValueOrDefault(letter) + 1;
                        break;
                    case TileMark.Absent:
                        // A gray tile also bans its spot, which matters when the letter is green
                        // or yellow elsewhere in the row.
                        this.Banned(letter).Add(index);
                        kept.Add(letter);
                        break;
                }

                index++;
            }

            foreach (var (letter, count) in reals)
            {
                // Keeps the highest count any single row showed: a row with two yellow E's and a
                // later row with one gives Least[E] = 2.
                this.Least[letter] = Math.Max(this.Least.GetValueOrDefault(letter), count);
            }

            foreach (var letter in kept)
            {
                // Example: E green in spot 2 and gray in spot 4 of one guess sets Exact[E] = 1,
                // while a lone gray E sets Exact[E] = 0.
                this.Exact[letter] = reals.GetValueOrDefault(letter);
            }
        }

        // Every green tile counts toward its letter's minimum.
        foreach (var letter in this.Fixed.Values.Distinct().ToList())
        {
            // Greens from different rows add up here even when no single row showed them together:
            // E green at spot 1 in one row and at spot 4 in another gives Least[E] of at least 2.
            this.Least[letter] = Math.Max(this.Least.GetValueOrDefault(letter), this.Fixed.Values.Count(v => v == letter));
        }
    }

    private HashSet<int> Banned(char letter)
    {
        // Creates and registers an empty set on first use, so callers can add to the returned set
        // directly.
        if (!this.NotAt.TryGetValue(letter, out var set))
        {
            set = [];
            this.NotAt[letter] = set;
        }

        return set;
    }

    /// <summary>Five characters, green letters shown, gaps as _: candidates should fit it.</summary>
    public string Pattern =>
        string.Concat(Enumerable.Range(0, 5).Select(i => this.Fixed.TryGetValue(i, out var letter) ? letter : '_'));

    /// <summary>Letters the board showed absent and pinned to an exact count of zero; a duplicate's gray tile sets a ceiling instead.</summary>
    public IReadOnlyList<char> Absent =>
        [.. this.Order.Where(l => this.Exact.TryGetValue(l, out var n) && n == 0).OrderBy(l => l)];

    /// <summary>
    /// Everything a guess breaks against these clues, one line each. Nothing looks the words
    /// up: the clues are the only judge, so this works on any board on any day.
    /// </summary>
    public List<string> Problems(string word)
    {
        var chars = word.ToCharArray();
        // A wrong length returns only this message, so none of the position or count checks run on
        // it.
        if (chars.Length != 5) return [$"it isn't a {5}-letter word"];
        var problems = new List<string>();
        foreach (var at in this.Fixed.Keys.OrderBy(k => k))
        {
            if (chars[at] != this.Fixed[at]) problems.Add($"spot {at + 1} must be {this.Fixed[at]}");
        }

        for (var i = 0; i < chars.Length; i++)
        {
            var letter = chars[i];
            var boardFixed = this.Fixed.TryGetValue(i, out var shown) && shown == letter;
            // The spot ban is skipped for letters whose Exact is 0; the count check below reports
            // those once as not in the word instead of once per spot.
            var pinnedAbsent = !this.Exact.TryGetValue(letter, out var count) || count != 0;
            // A spot the board shows green with this same letter is never reported, even if a gray
            // or yellow from another row banned it.
            if (!boardFixed && pinnedAbsent && this.NotAt.TryGetValue(letter, out var banned) && banned.Contains(i))
            {
                problems.Add($"{letter} can't be in spot {i + 1}");
            }
        }

        foreach (var letter in this.Order)
        {
            var seen = chars.Count(l => l == letter);
            // Exact wins over Least: a letter above its ceiling is reported once, and the minimum
            // is checked only when that passes. With Exact[E] = 1, a guess with two E's yields the
            // word has only 1 E.
            if (this.Exact.TryGetValue(letter, out var exact) && seen > exact)
            {
                problems.Add(exact == 0 ? $"{letter} isn't in the word" : $"the word has only {exact} {letter}");
            }
            else if (this.Least.TryGetValue(letter, out var least) && seen < least)
            {
                // With Least[L] = 2 and one L in the guess this reads the word has 2 Ls; a
                // shortfall from a minimum of 1 gets the singular wording.
                problems.Add(least > 1 ? $"the word has {least} {letter}s" : $"the word has {letter} in it");
            }
        }

        return problems;
    }

    /// <summary>
    /// A plain-English read of the clues: spot by spot (the fixed tiles), which other
    /// letters are in the word and where they are not, which are not in it at all, then
    /// exact and minimum counts for letters that turned out to repeat.
    /// </summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            // Sentences are built in a fixed order and empty groups are left out, so an empty clue
            // set yields an empty string.
            var spots = this.Fixed.Keys.OrderBy(k => k).Select(k => $"spot {k + 1} is {this.Fixed[k]}").ToList();
            if (spots.Count > 0)
            {
                parts.Add("Spot by spot, " + string.Join(", ", spots) + ".");
            }

            // A letter is listed only when its minimum exceeds its green tiles, meaning at least
            // one copy is still unplaced; a letter known only from greens is left to the first
            // sentence.
            var inWord = this.Order
                .Where(l => this.Least.GetValueOrDefault(l) > this.Fixed.Values.Count(v => v == l))
                .Select(letter =>
                {
                    var notAt = this.NotAt.TryGetValue(letter, out var banned) ? banned : [];
                    // Green spots are left out of the not-in list, since a known letter already
                    // fills them.
                    var elsewhere = notAt.Where(s => !this.Fixed.ContainsKey(s)).ToList();
                    return elsewhere.Count == 0 ? $"{letter}" : $"{letter} (not in spot {JoinSpots(elsewhere)})";
                })
                .ToList();
            if (inWord.Count > 0)
            {
                parts.Add("The word also has " + string.Join(", ", inWord) + ".");
            }

            if (this.Absent.Count > 0)
            {
                parts.Add("Not in the word: " + string.Join(", ", this.Absent) + ".");
            }

            // Letters with Exact 0 are left out here because Absent already names them.
            var exact = this.Order
                .Where(l => this.Exact.GetValueOrDefault(l) > 0)
                .Select(l => $"exactly {this.Exact[l]} {l}")
                .ToList();
            if (exact.Count > 0)
            {
                parts.Add("It has " + string.Join(" and ", exact) + ".");
            }

            // Only minimums above one without an exact count are listed; a letter with a gray tile
            // appears in the exact sentence instead.
            var atLeast = this.Order
                .Where(l => this.Least.GetValueOrDefault(l) > 1 && !this.Exact.ContainsKey(l))
                .Select(l => $"at least {this.Least[l]} {l}s, and every green {l} is real")
                .ToList();
            if (atLeast.Count > 0)
            {
                parts.Add("It has " + string.Join(" and ", atLeast) + ".");
            }

            return string.Join(" ", parts);
        }
    }

    internal static string JoinSpots(IEnumerable<int> indexes)
    {
        // Example: spots {3, 0, 1} become 1, 2 or 4; a single spot comes back alone and no spots
        // give an empty string.
        var spots = indexes.OrderBy(i => i).Select(i => $"{i + 1}").ToList();
        if (spots.Count <= 1)
        {
            return string.Concat(spots);
        }

        return string.Join(", ", spots.Take(spots.Count - 1)) + " or " + spots[^1];
    }
}

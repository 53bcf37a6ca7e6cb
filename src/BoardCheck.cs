/*
 * Turns a tile-by-tile board read into bracketed notes for the model, and checks a draft reply
 * against that read. Annotate appends one note per board to the newest user turn, and Fitted trims
 * the history from the front to the size limits. Guesses pulls candidate words out of a reply with
 * regexes passed through Icu. Problems tests those words against the board's clues, its played
 * words and its solved state, and Correction wraps any problems into a retry note. Fallback builds
 * a reply straight from the read. Compiled regexes are cached in one shared concurrent dictionary.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenneFen;

/// <summary>
/// Checks a chat reply against what the screenshot's word-game boards were read to say, and writes the
/// notes that tell the model what the tile reader saw.
/// </summary>
public static class BoardCheck
{
    /// <summary>
    /// Sizes are string lengths of message content. Fitted needs the system prompt and the newest
    /// turn to be at most MessageLimit each, and the system prompt plus all kept contents to be at
    /// most TotalLimit.
    /// </summary>
    public const int MessageLimit = 8_000;
    public const int TotalLimit = 32_000;

    // Word characters: letters, letter numbers, marks, digits, connectors and the zero-width joiners.
    private const string W = "\\p{L}\\p{Nl}\\p{M}\\p{Nd}\\p{Pc}\\u200C\\u200D";
    // A word boundary: between a base character (with any marks after it) and a non-base one, never in
    // front of a mark, so combining marks and joiners inside a word don't break it.
    private const string edge = "(?![\\p{Mn}\\p{Me}\\p{Cf}])" +
        "(?:(?<=[\\p{L}\\p{Nl}\\p{Mc}\\p{Nd}\\p{Pc}][\\p{Mn}\\p{Me}\\p{Cf}]*)(?![\\p{L}\\p{Nl}\\p{Mc}\\p{Nd}\\p{Pc}])" +
        "|(?<![\\p{L}\\p{Nl}\\p{Mc}\\p{Nd}\\p{Pc}][\\p{Mn}\\p{Me}\\p{Cf}]*)(?=[\\p{L}\\p{Nl}\\p{Mc}\\p{Nd}\\p{Pc}]))";

    /// <summary>
    /// Matches one character outside the word set W; Icu puts it in place of \W.
    /// </summary>
    private const string NotWord = $"[^{W}]";

    /// <summary>
    /// Swaps \b, \W and \w in a pattern for classes that also treat combining marks and joiners as
    /// part of a word.
    /// </summary>
    private static string Icu(string pattern) => pattern
        .Replace("\\b", edge).Replace("\\W", NotWord).Replace("\\w", $"[{W}]");

    private const string Base = "[\\p{L}\\p{Nl}\\p{Mc}\\p{Nd}\\p{Pc}]";

    private const string Extend = "[\\p{Mn}\\p{Me}\\p{Cf}]";

    /// <summary>
    /// Guesses drops a leading word from this set only when it is written in title case, so
    /// «Great.» is skipped but «GREAT.» still counts as a guess.
    /// </summary>
    public static readonly HashSet<string> Openers = new() { "RIGHT", "GREAT", "CLOSE", "AGREE", "NOTED", "HELLO", "MAYBE", "AGAIN", "FIRST", "SADLY", "SWEET", "FIXED", "YIKES", "THERE", "STILL", "BINGO" };

    // A reply's chit-chat and instructions can be shouted in capitals, so GREEN, TILES, CLUES or the like
    // mustn't be adopted as the word to check.
    public static readonly HashSet<string> IgnoredWords = new()
    {
        "GREEN", "TILES", "GUESS", "WORDS", "CLUES", "BOARD", "SOLVED", "WORDLE",
        "NOTE", "DONE", "GAME", "OVER", "YES", "SORRY", "WAIT", "CORRECT", "WRONG"
    };

    /// <summary>
    /// Holds one Regex per pattern and options pair, built on first use and then shared across
    /// calls and threads.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, RegexOptions), Regex> compiled = new();

    /// <summary>
    /// Numbers are one-based positions within the read; when rows may be hidden above, they're
    /// called visible rows because the true guess number isn't known.
    /// </summary>
    public static string RowName(int index, BoardRead board) => board.CutAbove ? $"Visible row {index + 1}" : $"Row {index + 1}";

    /// <summary>One board's read, in plain words for the model.</summary>
    public static string Hint(BoardRead board, string label = "this screenshot")
    {
        List<string> says = [];
        for (var i = 0; i < board.Rows.Count; i++)
        {
            var row = board.Rows[i];
            var name = RowName(i, board);
            // Letters are zipped with marks, so if their lengths differ only as many tiles as the
            // shorter one holds are listed.
            if (row?.Letters is { } letters)
                says.Add($"{name} {letters}: " + string.Join(", ", letters.Zip(row.Marks, (letter, mark) => $"{letter} {mark.RawValue}")) + ".");
            else if (row is not null)
                says.Add($"{name}: the letters weren't clear to the reader, but its tile colours are " + string.Join(", ", row.Marks.Select(m => m.RawValue)) + ".");
            else
                says.Add($"{name} is covered or still changing, so the reader couldn't read it.");
        }
        if (board.CutAbove)
            says.Add("Earlier rows may be hidden above the top of the screenshot.");
        // Exactly one status line is added, checked in this order: solved, lost, known unsolved,
        // then unknown. GuessesLeft 1 gives « 1 guess is left.», 3 gives « 3 guesses are left.»,
        // and null adds nothing.
        if (board.SolvedRow is { } solved)
            says.Add($"{RowName(solved, board)} is all green, so the game is solved and there is no next guess.");
        else if (board.Lost)
            says.Add("All six rows are used and none is all green, so the game is over and wasn't solved.");
        else if (board.Unsolved)
            says.Add($"No row is all green, so the game isn't solved yet.{(board.GuessesLeft is { } left ? (left == 1 ? " 1 guess is left." : $" {left} guesses are left.") : "")}");
        else
            says.Add("The reader couldn't see what is under these rows, so it can't tell whether the game is finished.");
        var summary = new BoardClues(board.Read).Summary;
        // The clue summary is offered only on a board not known to be solved; on a lost board it
        // comes with a warning not to suggest a guess.
        if (!board.Solved && summary.Length > 0)
            says.Add($"What these rows prove: {summary}" + (board.Lost ? " There is no next guess; name the answer only if the screenshot shows it." : " Any next guess you suggest must fit every one of these and can't be a word already played."));
        return $"[FenneFen's tile reader checked the word-game board in {label} on the PC, tile by tile (green = right letter, right spot; yellow = in the word, wrong spot; grey = not in the word, or no more copies of that letter; high-contrast boards show orange for green and blue for yellow): " + string.Join(" ", says) + $" This read is exact for the rows it lists, so trust it over your own look at the image for their letters and colours, and don't call any of those tiles a misread.]";
    }

    /// <summary>The note said instead of a board's read when the screenshot shows several boards at once.</summary>
    public static string BusyHint(string label = "this screenshot") =>
        $"[FenneFen's tile reader found what look like several word-game boards side by side in {label}, as in Quordle or Dordle. " +
        "If it does show boards like that, don't name letters, colours or words from them and don't suggest a guess, because they can't be read reliably from a screenshot, by the reader or by you: " +
        "say in one short, friendly line, in your own voice, that the board's too busy for you to read, and offer to help if they type one board's guesses and colours. " +
        "If it doesn't, ignore this note and answer as usual.]";

    /// <summary>The note said instead of a board's read when the reader ran out of time before finishing.</summary>
    public static string LateHint(string label = "this screenshot") =>
        $"[FenneFen's tile reader ran out of time on {label}. If it shows a word-game board such as Wordle, " +
        "don't read its letters or colours yourself and don't suggest a guess from it: say in one short line, in your own voice, " +
        "that you couldn't read the board this time, and ask them to send the screenshot again or type their guesses and colours. " +
        "If there's no such board, ignore this note and answer as usual.]";

    /// <summary>
    /// The board's read, appended to the user's message as text rather than guessed at by a model: letters
    /// and colours are read tile by tile.
    /// </summary>
    public static List<IReadOnlyDictionary<string, string>> Annotate(IReadOnlyList<IReadOnlyDictionary<string, string>> history, IReadOnlyList<BoardRead> boards)
    {
        // Copies the list so the caller's history is left as it was; at most the last entry is
        // replaced.
        List<IReadOnlyDictionary<string, string>> annotated = [.. history];
        // Notes are attached only when the newest turn's role is user; otherwise the copy is
        // returned unchanged.
        if (history.Count == 0 || !history[^1].TryGetValue("role", out var role) || role != "user")
            return annotated;
        List<string> hints = [];
        for (var i = 0; i < boards.Count; i++)
        {
            // Null entries are skipped but still count toward numbering, so with two screenshots
            // the second is labelled «Screenshot 2» even when the first has no read.
            if (boards[i] is not { } board)
                continue;
            var label = boards.Count > 1 ? $"Screenshot {i + 1}" : "this screenshot";
            // A busy board takes precedence over a late one; only a board that is neither gets the
            // full read.
            hints.Add(board.Busy ? BusyHint(label) : board.Late ? LateHint(label) : Hint(board, label));
        }
        if (hints.Count == 0)
            return annotated;
        // A new dictionary keeps the turn's other keys, and the notes follow its content after a
        // blank line; a missing content counts as empty.
        Dictionary<string, string> turn = new(history[^1]);
        turn["content"] = (history[^1].GetValueOrDefault("content", "")) + "\n\n" + string.Join("\n\n", hints);
        annotated[^1] = turn;
        return annotated;
    }

    /// <summary>The history cut down to fit the size limits, starting at a user turn, or null if it can't be.</summary>
    public static List<IReadOnlyDictionary<string, string>>? Fitted(string system, IReadOnlyList<IReadOnlyDictionary<string, string>> history)
    {
        // Counts only the content text; roles and other keys add nothing.
        static int Size(IReadOnlyDictionary<string, string> turn) => turn.GetValueOrDefault("content", "").Length;
        // Trimming can't shrink the system prompt or the newest turn, so either one being over
        // MessageLimit gives null at once.
        if (history.Count == 0 || system.Length > MessageLimit || Size(history[^1]) > MessageLimit)
            return null;
        List<IReadOnlyDictionary<string, string>> kept = [.. history];
        var size = system.Length + kept.Sum(Size);
        // Drops the oldest turns until the total fits and the first turn is a user turn, but
        // always keeps the newest, whatever its role. Example: a 2,000 system prompt and turns of
        // 20,000, 9,000 and 6,000 total 37,000; dropping the first leaves 17,000, which is kept if
        // that turn's role is user.
        while (kept.Count > 1 && (size > TotalLimit || kept[0].GetValueOrDefault("role") != "user"))
        {
            size -= Size(kept[0]);
            kept.RemoveAt(0);
        }
        return size <= TotalLimit ? kept : null;
    }

    /// <summary>
    /// Index and Length are positions in the searched string; ClaimsSolved uses Index to find the
    /// sentence that runs up to a claim.
    /// </summary>
    public readonly record struct Capture(string Text, int Index, int Length);

    /// <summary>
    /// Each match yields its first group when the pattern has one, otherwise the whole match; a
    /// group that didn't take part is dropped. CultureInvariant is always added to the options.
    /// </summary>
    public static List<Capture> Captures(string pattern, string text, RegexOptions options = RegexOptions.None) =>
        compiled.GetOrAdd((pattern, options), key => new Regex(key.Item1, key.Item2 | RegexOptions.CultureInvariant))
            .Matches(text).Select(m => m.Groups.Count > 1 ? m.Groups[1] : m.Groups[0]).Where(g => g.Success)
            .Select(g => new Capture(g.Value, g.Index, g.Length)).ToList();

    /// <summary>A reply's guesses: its **WORD** bolding, a word standing alone or leading the reply before a dash, colon or full stop (unless it is a known opener such as «Great»), words in capitals next to «try», «next guess», «the answer is» and the like, and any other five-letter word in capitals. Affirmed holds the bolded words; Negated holds the stated answers.</summary>
    public static (List<string> All, List<string> Affirmed, List<string> Negated) Guesses(string reply)
    {
        var text = reply.Trim();
        List<string> bold = [.. Captures(Icu("\\*\\*([A-Za-z]{5}|[A-Z]{3,8})\\*\\*"), text).Select(c => c.Text.ToUpperInvariant())];
        // A leading word followed by a dash, a colon or a full stop that ends a sentence; «CRANE
        // —» is kept, while «Great.» is cleared below as an opener.
        Capture? head = Captures(Icu("^\\W*([A-Za-z]{5}|[A-Z]{3,8})\\s*(?:[—–:]|\\.(?:\\s|$))"), text).Cast<Capture?>().FirstOrDefault();
        if (head is { } word && char.IsUpper(word.Text[0]) && word.Text.Skip(1).All(char.IsLower) && Openers.Contains(word.Text.ToUpperInvariant()))
            head = null;
        // A reply that is a single word, give or take punctuation, takes priority over the leading
        // word.
        var line = Captures(Icu("^\\W*([A-Za-z]{5}|[A-Z]{3,8})\\W*$"), text).Cast<Capture?>().FirstOrDefault() ?? head;
        // The cue words ignore case, but the word itself must be in capitals: «try SLATE» counts,
        // «try slate» doesn't.
        var asked = Captures(Icu("(?i:\\b(?:try|use|guess|play|pick|go with|next(?: guess)?|how about|suggest)(?:\\s+is)?|\\b(?:answer|word)\\s*(?:is|:))\\s*:?\\s*(?:\\*\\*)?([A-Z]{3,8})\\b"), text)
            .Concat(Captures(Icu("\\b([A-Z]{3,8})(?:\\*\\*)?\\s+(?i:(?:is|looks like)\\s+(?:my|the|a|your)\\s+(?:\\w+\\s+)?(?:pick|choice|bet|answer|guess|option|word|solution|fit|move)\\b)"), text)).ToList();
        List<string> answer = [.. (line is { } first ? new[] { first.Text.ToUpperInvariant() } : []).Concat(asked.Select(c => c.Text)).Where(w => !IgnoredWords.Contains(w))];
        HashSet<string> seen = [];
        // All lists bold words, then stated answers, then any other five-capital word, keeping the
        // first copy of each and skipping ignored words. Example: «CRANE — try SLATE next.» gives
        // All CRANE, SLATE; Affirmed empty; Negated CRANE, SLATE.
        return (All: bold.Concat(answer).Concat(Captures(Icu("\\b([A-Z]{5})\\b"), text).Select(c => c.Text)).Where(w => !IgnoredWords.Contains(w) && seen.Add(w)).ToList(), Affirmed: bold.Where(w => !IgnoredWords.Contains(w)).ToList(), Negated: answer);
    }

    /// <summary>Whether the text says the game is solved or won. A claim with a negation or a condition («not», «if», «will», «next» and the like) earlier in its sentence doesn't count.</summary>
    public static bool ClaimsSolved(string reply, bool lost = false) => Captures(Icu(lost ? "\\b(all (?:five )?(?:tiles )?(?:are )?green|solved|wins?(?!\\s+(?:the\\s+)?next\\b|\\s+tomorrow\\b)|won(?!['’])|victory)\\b" : "\\b(all (?:five )?(?:tiles )?(?:are )?green|solved|that['’]s (?:a|the) win|you(?:['’]ve| have)? won|you win)\\b"), reply, RegexOptions.IgnoreCase)
        .Any(claim => !Captures(Icu("\\b(not|no|none|nothing|never|isn['’]t|aren['’]t|hasn['’]t|haven['’]t|wasn['’]t|didn['’]t|yet to be|if|unless|until|once|when|would|will|['’]ll|next|only)\\b"), SentenceTail(reply, claim.Index), RegexOptions.IgnoreCase).Any());

    /// <summary>
    /// Splits the text into text elements, so a letter with its combining marks or a surrogate pair
    /// stays one item; SentenceTail and Correction count in these units rather than in chars.
    /// </summary>
    private static List<string> Elements(string text)
    {
        var elements = new List<string>();
        var en = StringInfo.GetTextElementEnumerator(text);
        while (en.MoveNext())
            elements.Add(en.GetTextElement());
        return elements;
    }

    /// <summary>What's wrong with a draft chat reply against the board.</summary>
    public static List<string> Problems(string reply, BoardRead board)
    {
        (var found, var affirmed, var negated) = Guesses(reply);
        HashSet<string> played = [.. board.Words];
        // Words not yet on the board are the new suggestions; played words below count only when
        // the reply states or bolds them.
        var repeats = found.Where(w => !played.Contains(w)).ToList();
        var replayed = found.Where(w => played.Contains(w) && (negated.Contains(w) || affirmed.Contains(w))).ToList();
        // On a solved board the only fault is offering any unplayed word.
        if (board.SolvedRow is { } solved)
            return repeats.Count == 0 ? [] : ["the game is already solved (" + RowName(solved, board).ToLowerInvariant() + " is all green), so there is no next guess"];
        List<string> problems = [];
        // Only a board known to be unsolved is checked for a false claim; the wording used for a
        // lost board also catches «won» and «victory».
        if (board.Unsolved && ClaimsSolved(reply, board.Lost))
            problems.Add(board.Lost ? "the game wasn't solved: all six rows are used and none is all green" : "the game isn't solved: no row is all green");
        // A lost board gets no clue or replay checks.
        if (board.Lost)
            return problems;
        var constraints = new BoardClues(board.Read);
        // Each new word is tested against every clue the rows prove, giving one line per failing
        // word.
        foreach (var guess in repeats)
        {
            var fault = constraints.Problems(guess);
            if (fault.Count > 0)
                problems.Add($"{guess} doesn't fit: {string.Join(", ", fault)}");
        }
        // Only the first played word is named, and none is named when the reply claims the game is
        // solved.
        if (replayed.Count > 0 && !ClaimsSolved(reply, false))
            problems.Add($"{replayed[0]} was already played");
        return problems;
    }

    /// <summary>Whether the text talks about the words or the colours, so it has to be checked rather than passed on as written.</summary>
    public static bool MentionsBoard(string reply, BoardRead board)
    {
        // Board words are added as alternatives to the colour and game terms; an empty board adds
        // none, so the pattern never gets an empty branch.
        var words = string.Join("|", board.Words);
        return Captures(Icu("\\b(green|yellow|gr[ae]y|tiles?|rows?|guess(?:es)?|solved|wordle" + (words.Length == 0 ? "" : "|" + words) + ")\\b"), reply, RegexOptions.IgnoreCase).Count > 0;
    }

    /// <summary>
    /// The last 30 text elements of the sentence that runs up to the claim.
    /// </summary>
    private static string SentenceTail(string text, int claim)
    {
        // The sentence starts after the last full stop, «!», «?», «;» or newline before the claim,
        // and only its last 30 elements are kept. Example: in «It's not over. You won!» the tail
        // before «won» is « You », which has no negation, so the claim counts.
        var elements = Elements(text[..claim]);
        var start = elements.FindLastIndex(e => e is "." or "!" or "?" or ";" or "\n") + 1;
        var sentence = elements.Skip(start).ToList();
        return string.Concat(sentence.Skip(Math.Max(0, sentence.Count - 30)));
    }

    /// <summary>The note sent back for the reply that was checked: «strict» only when it was about the board in the first place.</summary>
    public static string Correction(string draft, IReadOnlyList<string> problems, bool strict)
    {
        // Quotes at most the first 200 text elements of the trimmed draft; problems are joined
        // with semicolons.
        var quote = Elements(draft.Trim()).Take(200);
        var what = string.Join("; ", problems);
        return strict
            ? $"[Check before you answer: a draft reply said \"{string.Concat(quote)}\". That is wrong: {what}. Answer again from the tile read above, and don't mention this check or the draft.]"
            : $"[Check before you answer: a draft reply said \"{string.Concat(quote)}\". If that was about the word-game board, it is wrong: {what}. Answer again from the tile read above. If my message isn't about that board, answer it as you normally would. Either way, don't mention this check or the draft.]";
    }

    /// <summary>A short reply built straight from the read, for when the model's replies are still failing the checks.</summary>
    public static string Fallback(BoardRead board)
    {
        // Names the solving row's letters when they were read, otherwise the row itself.
        if (board.SolvedRow is { } solved)
            return board.Rows[solved]?.Letters is { } letters ? "Solved — " + letters + " is all green."
                : "Solved — " + RowName(solved, board).ToLowerInvariant() + " is all green.";
        if (board.Lost)
            return "That game's over — all six rows are used and none is all green.";
        var clues = new BoardClues(board.Read);
        var absent = clues.Absent.Select(c => c.ToString()).ToList();
        // Example: absent E, R and S give «, with no E, R or S»; a single E gives «, with no E»;
        // no absent letters add nothing.
        var nots = absent.Count == 0 ? "" : $", with no {(absent.Count > 1 ? string.Join(", ", absent.Take(absent.Count - 1)) + " or " + absent[^1] : absent[0])}";
        return $"Not solved yet, and I can't find a word I'm sure of. It has to fit {clues.Pattern}{nots}.";
    }
}

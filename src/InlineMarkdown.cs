/*
 * Turns one block's text into styled Avalonia inlines in two stages. Parse runs the recursive Walk
 * scanner, which emits Pieces carrying a style bitmask and an optional link URL, and Merge then
 * joins neighbours with identical styling. Render splits each piece at newlines, and Styled
 * converts each line into a Run, or into an embedded clickable TextBlock for links. Walk passes
 * the inherited styles and link into every recursive call, so nested constructs combine their
 * flags. Once a link is set, no further link is parsed inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;

namespace FenneFen;

/// <summary>The inline half of the chat markdown subset. Only resolving constructs
/// become styling; an opener with no match (a lone asterisk, an unclosed backtick,
/// email@example.com) stays literal rather than swallowing text to the end of the
/// message.</summary>
public static class InlineMarkdown
{
    /// <summary>
    /// Bit flags combined with | into Piece.Styles. "***x***" yields Bold|Italic, which is 3.
    /// </summary>
    public enum Style
    {
        Bold = 1,
        Italic = 2,
        Code = 4,
        Strike = 8,
    }

    /// <summary>
    /// Styles is a Style bitmask. Link is the target URL, or null for plain text.
    /// </summary>
    public sealed record Piece(string Text, int Styles, string? Link);

    public static List<Piece> Parse(string text)
    {
        var pieces = new List<Piece>();
        Walk(text, 0, null, pieces);
        return Merge(pieces);
    }

    /// <summary>
    /// Drops empty pieces and concatenates adjacent pieces whose styles and link both match. A
    /// plain "a" followed by a plain "b" becomes one "ab" piece.
    /// </summary>
    private static List<Piece> Merge(List<Piece> pieces)
    {
        var result = new List<Piece>();
        foreach (var piece in pieces)
        {
            if (piece.Text.Length == 0) continue;
            if (result.Count > 0 && result[^1].Styles == piece.Styles && result[^1].Link == piece.Link)
                result[^1] = result[^1] with { Text = result[^1].Text + piece.Text };
            else result.Add(piece);
        }
        return result;
    }

    /// <summary>
    /// Scans left to right, collecting unstyled characters in plain. Flush emits them as one piece
    /// before any styled piece is added, which keeps output in text order. Strike and emphasis
    /// content is walked recursively with the combined styles.
    /// </summary>
    private static void Walk(string text, int styles, string? link, List<Piece> output)
    {
        var plain = new StringBuilder();
        void Flush() { if (plain.Length > 0) { output.Add(new(plain.ToString(), styles, link)); plain.Clear(); } }

        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            // A backslash makes a following punctuation or symbol character literal, so "\*" gives
            // "*". A backslash before a letter, as in "\a", keeps both characters.
            if (c == '\\' && i + 1 < text.Length && IsPunctuation(text[i + 1]))
            {
                plain.Append(text[i + 1]);
                i += 2;
                continue;
            }

            // Code span: the run of backticks opens it, an equal run closes it. The
            // inside is literal - no styling applies, the monospace is the whole point.
            if (c == '`')
            {
                // Run counts every consecutive backtick, so the character after the opener is
                // never a backtick and the search cannot match the opener itself.
                int run = Run(text, i, '`');
                int close = text.IndexOf(new string('`', run), i + run, StringComparison.Ordinal);
                while (close > 0 && Run(text, close, '`') != run)
                    close = text.IndexOf(new string('`', run), close + Run(text, close, '`'), StringComparison.Ordinal);
                // With no closing run, the backtick matches no other rule and is appended as a
                // literal character.
                if (close > 0)
                {
                    Flush();
                    var content = text[(i + run)..close];
                    // One space is stripped from each end only when both ends have one and the
                    // content isn't all spaces. For example, "`` `x` ``" displays "`x`".
                    if (content.Length >= 2 && content[0] == ' ' && content[^1] == ' ' && content.Trim().Length > 0)
                        content = content[1..^1];
                    // Code is added to the inherited styles, so a code span inside bold stays
                    // bold.
                    output.Add(new(content, styles | (int)Style.Code, link));
                    i = close + run;
                    continue;
                }
            }

            // Link: brackets around text, then an https URL in parentheses. The link
            // shows the URL's host, styled like the start of the bracketed text.
            if (c == '[' && link == null)
            {
                // Cap is the index of the matching ']', and '(' must follow it directly. The
                // target ends at the first ')' after that.
                int cap = MatchBracket(text, i);
                if (cap > 0 && cap + 1 < text.Length && text[cap + 1] == '(')
                {
                    int end = text.IndexOf(')', cap + 2);
                    if (end > 0)
                    {
                        var target = text[(cap + 2)..end].Trim();
                        // A target that is empty or contains a space is not a link, and the '['
                        // carries on as ordinary text.
                        if (target.Length > 0 && !target.Contains(' '))
                        {
                            Flush();
                            var before = new List<Piece>();
                            // The bracket text is walked with no link, so links cannot nest.
                            Walk(text[(i + 1)..cap], styles, null, before);
                            var host = SafeHost(target);
                            // For an https target, the host replaces the visible text. Otherwise
                            // the styled bracket text is kept without a link and the target is
                            // dropped, so "[docs](javascript:x)" shows a plain "docs".
                            if (host != null)
                                output.Add(new(host, before.FirstOrDefault()?.Styles ?? styles, target));
                            else output.AddRange(before);
                            i = end + 1;
                            continue;
                        }
                    }
                }
            }

            // A raw URL typed without markup autolinks, displaying just its host.
            // The boundary rule is what makes "see https://example.com." keep the period:
            // trailing punctuation belongs to the sentence, not the address.
            if (link == null)
            {
                // A bare URL is taken only at a word start and only when SafeHost accepts it.
                // Otherwise its characters continue through the remaining rules.
                var length = BareLinkLength(text, i);
                if (length > 0)
                {
                    Flush();
                    var raw = text.Substring(i, length);
                    output.Add(new(SafeHost(raw) ?? raw, styles, raw));
                    i += length;
                    continue;
                }
            }

            if (c == '~' && i + 1 < text.Length && text[i + 1] == '~')
            {
                int end = text.IndexOf("~~", i + 2, StringComparison.Ordinal);
                // Requiring end > i + 2 means the content must be non-empty, so "~~~~" stays
                // literal.
                if (end > i + 2)
                {
                    Flush();
                    Walk(text[(i + 2)..end], styles | (int)Style.Strike, link, output);
                    i = end + 2;
                    continue;
                }
            }

            if (c == '*' || c == '_')
            {
                // The run is capped at three. A longer run is tried as three markers, and the
                // remaining characters are handled on later iterations.
                int run = Math.Min(Run(text, i, c), 3);
                if (CanOpen(text, i, run, c))
                {
                    var marker = new string(c, run);
                    int end = FindClose(text, i + run, marker, c);
                    if (end > 0)
                    {
                        Flush();
                        // One marker means italic, two mean bold, and three mean both.
                        var node = run == 1 ? (int)Style.Italic : run == 2 ? (int)Style.Bold : (int)Style.Bold | (int)Style.Italic;
                        Walk(text[(i + run)..end], styles | node, link, output);
                        i = end + run;
                        continue;
                    }
                }
                // An opener that doesn't resolve stays as the characters it was - the
                // whole run, so "****" doesn't shed a star and "a_b" keeps both underscores.
                plain.Append(text, i, run);
                i += run;
                continue;
            }

            plain.Append(c);
            i++;
        }
        Flush();
    }

    /// <summary>
    /// Symbols count as escapable too, which covers backtick and tilde, since .NET classes both as
    /// symbols.
    /// </summary>
    private static bool IsPunctuation(char c) => char.IsPunctuation(c) || char.IsSymbol(c);

    /// <summary>Hostname of an https URL, punycode-shown, or null when it isn't one to
    /// offer. javascript:, data:, mailto:, file: and anything relative all come out null
    /// rather than becoming a clickable link - an address is only ever https.</summary>
    public static string? SafeHost(string url)
    {
        int marker = url.IndexOf("://", StringComparison.Ordinal);
        if (marker < 0 || marker + 3 >= url.Length || url[marker + 3] == '/') return null;
        // Only the https scheme passes. Uri.TryCreate rejects relative and malformed input.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttps) return null;
        // IdnHost gives the ASCII-compatible host name, which is lowercased so hosts display
        // consistently.
        var host = parsed.IdnHost.ToLowerInvariant();
        return host.Length > 0 ? host : null;
    }

    private static int BareLinkLength(string text, int start)
    {
        bool atWordStart = start == 0 || char.IsWhiteSpace(text[start - 1])
            || text[start - 1] is ('(' or '*' or '_' or '~');
        if (!atWordStart) return 0;
        if (string.Compare(text, start, "https://", 0, "https://".Length, StringComparison.OrdinalIgnoreCase) != 0)
            return 0;

        int begin = start + "https://".Length;
        // The host must begin with a letter or digit.
        if (begin >= text.Length || !char.IsLetterOrDigit(text[begin])) return 0;

        int end = begin;
        while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] != '<') end++;

        // The sentence owns its trailing punctuation: "example." links example.com,
        // not example.com plus a period in the colour. A closing bracket only goes when
        // it is unmatched, so "(see https://en.wikipedia.org/wiki/X_(Y))"
        // keeps its parentheses while the sentence's own close is let fall away.
        while (end > begin)
        {
            char last = text[end - 1];
            if (last is '.' or ',' or ':' or '!' or '?' or '"' or '\'' or '*' or '~' or '_') { end--; continue; }
            if (last == ')' && text[start..end].Count(ch => ch == ')') > text[start..end].Count(ch => ch == '('))
            { end--; continue; }
            break;
        }

        var length = end - start;
        // A candidate that SafeHost rejects returns 0, so its characters remain plain text.
        return SafeHost(text[start..end]) == null ? 0 : length;
    }

    /// <summary>
    /// Counts consecutive copies of c from start. The result is 0 when text[start] isn't c.
    /// </summary>
    private static int Run(string text, int start, char c)
    {
        int i = start;
        while (i < text.Length && text[i] == c) i++;
        return i - start;
    }

    /// <summary>An opener needs a non-space character after the run, and an underscore
    /// also needs a non-word character before it - so "snake_case_name" stays literal
    /// while "*bold*" opens.</summary>
    private static bool CanOpen(string text, int index, int count, char c)
    {
        // A position past the end counts as a space, so a run at the very end never opens.
        char next = index + count < text.Length ? text[index + count] : ' ';
        if (char.IsWhiteSpace(next)) return false;
        if (c == '_' && index > 0 && char.IsLetterOrDigit(text[index - 1])) return false;
        return true;
    }

    private static int FindClose(string text, int from, string marker, char c)
    {
        int i = from;
        while (i < text.Length)
        {
            int found = text.IndexOf(marker, i, StringComparison.Ordinal);
            if (found < 0) return -1;
            // A close is a run of exactly the opener's length after a non-space
            // character; an underscore close followed by a letter or digit sits inside
            // a word and doesn't count.
            if (found > from && !char.IsWhiteSpace(text[found - 1]))
            {
                int run = Run(text, found, c);
                // After is the character following the candidate close, with the end of text
                // treated as a space.
                char after = found + marker.Length < text.Length ? text[found + marker.Length] : ' ';
                if (run == marker.Length)
                {
                    if (c == '_' && char.IsLetterOrDigit(after)) { i = found + marker.Length; continue; }
                    return found;
                }
            }
            // A rejected candidate skips its whole run. With marker "*" in "*a**b*", the "**" at
            // index 2 is skipped and the close is the "*" at 5, which gives italic "a**b", whose
            // inner "**" stays literal.
            i = found + Math.Max(1, Run(text, found, c));
        }
        return -1;
    }

    /// <summary>The matching close for the "[" at open, or -1. Parenthesized depth inside
    /// the brackets is left alone; the parentheses themselves are handled after ](…).</summary>
    private static int MatchBracket(string text, int open)
    {
        // Nested brackets raise the depth, so "[a [b] c](…)" closes at the last ']'. A backslash
        // skips the next character, so "\]" never closes.
        int depth = 0;
        for (int i = open; i < text.Length; i++)
        {
            if (text[i] == '\\') { i++; continue; }
            if (text[i] == '[') depth++;
            if (text[i] == ']') { depth--; if (depth == 0) return i; }
        }
        return -1;
    }

    /// <summary>Build the inline run for one Text block; line breaks inside a block
    /// become Avalonia's LineBreak element rather than being stranded in a string.</summary>
    public static List<Inline> Render(string text)
    {
        var inlines = new List<Inline>();
        foreach (var piece in Parse(text))
        {
            // Each newline becomes a LineBreak, and empty segments add nothing else. So "a\n\nb"
            // yields a, break, break, b.
            var lines = piece.Text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) inlines.Add(new LineBreak());
                if (lines[i].Length == 0) continue;
                inlines.Add(Styled(lines[i], piece));
            }
        }
        return inlines;
    }

    private static Inline Styled(string text, Piece piece)
    {
        var run = new Run(text);
        if ((piece.Styles & (int)Style.Bold) != 0) run.FontWeight = FontWeight.Bold;
        if ((piece.Styles & (int)Style.Italic) != 0) run.FontStyle = FontStyle.Italic;
        if ((piece.Styles & (int)Style.Code) != 0) run.FontFamily = ChatFonts.Mono;

        var decorations = new TextDecorationCollection();
        // Strike is applied only to plain runs. A link's TextBlock carries just the underline.
        if ((piece.Styles & (int)Style.Strike) != 0) decorations.AddRange(TextDecorations.Strikethrough);

        if (piece.Link is { } url)
        {
            // A link is a real TextBlock inside an InlineUIContainer, so it can take a hand
            // cursor, a tooltip and pointer events. Its font, weight and style copy those set on
            // the run.
            var link = new TextBlock
            {
                Text = text,
                FontFamily = (piece.Styles & (int)Style.Code) != 0 ? ChatFonts.Mono : ChatFonts.System,
                FontWeight = run.FontWeight, FontStyle = run.FontStyle,
                Foreground = ChatTheme.Brush(Avalonia.Media.Color.FromRgb(0, 122, 255)),
                Cursor = new Cursor(StandardCursorType.Hand),
                TextDecorations = TextDecorations.Underline,
            };
            // The URL is opened only when Desktop.IsOpenableUrl accepts it at click time.
            link.PointerReleased += (_, _) => { if (Desktop.IsOpenableUrl(url)) Desktop.Current.OpenUrl(url); };
            // The tooltip shows the full URL, because the visible text is only the host.
            ToolTip.SetTip(link, url);
            // TextBottom places the embedded block's bottom at the text bottom of the line around
            // it.
            var container = new InlineUIContainer(link) { BaselineAlignment = BaselineAlignment.TextBottom };
            return container;
        }

        if (decorations.Count > 0) run.TextDecorations = decorations;
        return run;
    }
}

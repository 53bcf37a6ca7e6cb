/*
 * Turns Markdown-like text into a flat list of ChatBlock records in one pass over its lines. Parse
 * tests each line in a fixed order: fence toggle, fence content, blank, heading, list item, quote,
 * rule, item continuation, then plain paragraph text, and the first match wins. HeadingMatch and
 * ItemMatch each test one trimmed line. The state carried between lines is the pending paragraph
 * and any open fence, and every block-starting branch flushes the paragraph first so block order
 * follows the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

/// <summary>
/// One block of a skill's body as the renderer sees it: a paragraph, an ATX heading
/// (`#`..`######`), a bulleted/numbered list item, a quote, a fenced code run or a rule.
/// </summary>
public abstract record ChatBlock
{
    /// <summary>
    /// A private constructor means only the nested records can derive from ChatBlock, so the set of
    /// block kinds is closed.
    /// </summary>
    private ChatBlock() { }

    public sealed record Paragraph(string Text) : ChatBlock;
    public sealed record Heading(string Text, int Level) : ChatBlock;
    /// <summary>Marker is "•" for any bulleted item, or "N." for a numbered one: the glyph drawn in the gutter.</summary>
    public sealed record Item(string Text, string Marker, int Depth) : ChatBlock;
    /// <summary>`> text`: contiguous quote lines, nested quotes included, merged into one block.</summary>
    public sealed record Quote(string Text) : ChatBlock;
    /// <summary>A ``` fenced run, lines kept (blank lines included) minus the fence's own indent.</summary>
    public sealed record Code(string Text) : ChatBlock;
    /// <summary>`---`/`***`/`___`: a thematic break, drawn as a rule.</summary>
    public sealed record Rule : ChatBlock;

    /// <summary>
    /// Group a normalized skill body into its blocks. Each caller checks exactly the
    /// line prefix it knows, in a fixed order, so a line can never fall through two
    /// branches unnoticed.
    /// </summary>
    public static List<ChatBlock> Parse(string text)
    {
        var blocks = new List<ChatBlock>();
        var paragraph = new List<string>();

        void FlushParagraph()
        {
            if (paragraph.Count > 0)
            {
                blocks.Add(new Paragraph(string.Join("\n", paragraph)));
                paragraph = new List<string>();
            }
        }

        List<string>? fence = null;
        int fenceIndent = 0;
        foreach (string raw in text.Split('\n'))
        {
            var trimmed = raw.Trim(' ', '\t');

            // The fence test runs before every other check, so any line starting with ``` opens or
            // closes a fence. Text after the backticks on that line is dropped.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                if (fence is not null)
                {
                    blocks.Add(new Code(string.Join("\n", fence)));
                    fence = null;
                }
                else
                {
                    FlushParagraph();
                    fence = new List<string>();
                    // Only spaces count toward the fence indent; a leading tab gives zero.
                    fenceIndent = raw.TakeWhile(c => c == ' ').Count();
                }
                continue;
            }

            if (fence is not null)
            {
                // With a fence indented 2, a line with 6 leading spaces keeps 4 of them, and a
                // line with 1 space loses just that one.
                var strip = Math.Min(fenceIndent, raw.TakeWhile(c => c == ' ').Count());
                fence.Add(raw.Substring(strip));
                continue;
            }

            // Blank lines end a paragraph but add no block, so quote lines separated only by blank
            // lines still merge below.
            if (trimmed.Length == 0)
            {
                FlushParagraph();
                continue;
            }

            // A tab counts 4 and a space 1. Item depth is leading / 2 capped at 3: 2 spaces give
            // 1, a tab gives 2, and 8 spaces give 4, capped to 3.
            var leading = raw.TakeWhile(c => c == '\t' || c == ' ').Sum(c => c == '\t' ? 4 : 1);

            if (HeadingMatch(trimmed) is (var htext, var level))
            {
                FlushParagraph();
                blocks.Add(new Heading(htext, level));
                continue;
            }

            // Items are tested before rules, so "- - -" or "* * *" becomes an item, while "---"
            // reaches the rule check.
            if (ItemMatch(trimmed) is (var itext, var marker))
            {
                FlushParagraph();
                blocks.Add(new Item(itext, marker, Math.Min(leading / 2, 3)));
                continue;
            }

            char ch0 = trimmed[0];
            if (ch0 == '>')
            {
                FlushParagraph();
                // Only one '>' is removed, so a nested "> > x" is stored as "> x".
                var qtext = trimmed.Substring(1).Trim(' ', '\t');
                if (blocks.Count > 0 && blocks[^1] is Quote last)
                {
                    blocks[^1] = new Quote(last.Text + "\n" + qtext);
                }
                else
                {
                    blocks.Add(new Quote(qtext));
                }
                continue;
            }

            // A "---" right after paragraph lines closes the paragraph and becomes a rule, not a
            // heading underline.
            if (trimmed.Length >= 3 && trimmed.Distinct().Count() == 1 && "-*_".Contains(ch0))
            {
                FlushParagraph();
                blocks.Add(new Rule());
                continue;
            }

            // An indented line extends the previous item, joined by one space, only while no
            // paragraph is pending. An unindented line starts a paragraph instead.
            if (paragraph.Count == 0 && leading > 0 && blocks.Count > 0 && blocks[^1] is Item item)
            {
                blocks[^1] = new Item($"{item.Text} {trimmed}", item.Marker, item.Depth);
                continue;
            }

            // Paragraph lines keep their raw indentation.
            paragraph.Add(raw);
        }

        // An unclosed fence is still emitted as code at the end.
        if (fence is not null)
            blocks.Add(new Code(string.Join("\n", fence)));

        FlushParagraph();
        return blocks;
    }

    /// <summary>`# ` through `###### ` followed by the text: (text, level). CommonMark's space rule.</summary>
    private static (string Text, int Level)? HeadingMatch(string line)
    {
        int hashes = line.TakeWhile(c => c == '#').Count();
        if (hashes is < 1 or > 6)
            return null;
        var after = line.Substring(hashes);
        // A tab after the hashes, or bare hashes, fails here, so the line falls through to the
        // later checks.
        if (!after.StartsWith(' '))
            return null;
        return (after.Trim(' ', '\t'), hashes);
    }

    /// <summary>`- txt`, `* txt`, `+ txt`, `• txt`, `1. txt` or `12) txt`: (text, marker).</summary>
    private static (string Text, string Marker)? ItemMatch(string line)
    {
        if (line.Length >= 2 && "-*+•".Contains(line[0]) && line[1] == ' ')
            return (line.Substring(2).Trim(' ', '\t'), "•");
        var digits = new string(line.TakeWhile(char.IsDigit).ToArray());
        // Four or more digits, as in "1234. x", make the line plain text.
        if (digits.Length == 0 || digits.Length > 3)
            return null;
        var rest = line.Substring(digits.Length);
        if (rest.Length < 2 || (rest[0] != '.' && rest[0] != ')') || rest[1] != ' ')
            return null;
        // The marker always ends in ".", so "12) txt" gives ("txt", "12.").
        return (rest.Substring(2).Trim(' ', '\t'), digits + ".");
    }
}

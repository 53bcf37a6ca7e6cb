/*
 * Turns chat text into a vertical stack of Avalonia controls, one per parsed block. The
 * constructor parses the text with ChatBlock.Parse, works out a marker string for every block with
 * WidestMarkers, then builds each block's control in View, pairing blocks and markers by index.
 * Text-bearing blocks go through Inline, which hands inline styling to InlineMarkdown.Render. Code
 * blocks skip that step, so their content stays literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
namespace FenneFen;

/// <summary>The block-level half of the chat markdown subset. Every block is known
/// up front, so this is a one-shot transform rather than a streaming renderer.</summary>
public sealed class MarkdownBlocks : StackPanel
{
    /// <summary>
    /// OpenType tabular figures give every digit the same advance, so a zero-filled reserve is as
    /// wide as any real numeral with the same number of digits.
    /// </summary>
    private static readonly FontFeatureCollection Tabular = new() { FontFeature.Parse("tnum") };

    public MarkdownBlocks(string text)
    {
        // Vertical gap between consecutive blocks.
        Spacing = 8;
        var blocks = ChatBlock.Parse(text);
        var widest = WidestMarkers(blocks);
        // The widest list has one entry per block, so index i pairs each block with its own marker
        // reserve.
        for (int i = 0; i < blocks.Count; i++) Children.Add(View(blocks[i], widest[i]));
    }

    /// <summary>Marker text per block. A run of ordered list items aligns its numerals to the
    /// widest one at the same depth, reserving that width with zeros.
    /// Bullets never enter the calculation: an all-bullets list stays exactly as it was.</summary>
    public static List<string> WidestMarkers(List<ChatBlock> blocks)
    {
        // Each item starts with its own marker and each non-item with an empty string. Bullets and
        // non-items keep these values.
        var result = blocks.Select(b => (b as ChatBlock.Item)?.Marker ?? "").ToList();
        int start = 0;
        while (start < blocks.Count)
        {
            // End extends over a maximal run of consecutive items. Any non-item ends the run, so
            // two lists split by a paragraph align independently of each other.
            int end = start;
            while (end < blocks.Count && blocks[end] is ChatBlock.Item) end++;
            if (end == start) { start++; continue; }

            var widest = new Dictionary<int, int>();
            // The first pass records, per depth, the widest numbered marker less its last
            // character. For "9." and "10." at depth 0 it records 2, so both reserve "00.", and
            // the right-aligned "9." sits under the "0" of "10.".
            for (int i = start; i < end; i++)
                if (blocks[i] is ChatBlock.Item item && item.Marker != "•")
                    widest[item.Depth] = Math.Max(widest.GetValueOrDefault(item.Depth), item.Marker.Length - 1);
            // The second pass replaces each numbered marker with zeros of its depth's width plus a
            // dot. Every such depth was filled by the first pass.
            for (int i = start; i < end; i++)
                if (blocks[i] is ChatBlock.Item item && item.Marker != "•" && widest.TryGetValue(item.Depth, out int width))
                    result[i] = new string('0', width) + ".";
            // Resume after the run, so the next item found starts a new alignment group.
            start = end;
        }
        return result;
    }

    /// <summary>
    /// Maps each block kind to its control. The widest argument only matters for list items, where
    /// it sizes the invisible reserve. An empty code block is given a single space as its text. Any
    /// block kind not matched earlier becomes a 1-pixel horizontal rule.
    /// </summary>
    private static Control View(ChatBlock block, string widest) => block switch
    {
        ChatBlock.Paragraph p => Inline(p.Text),
        ChatBlock.Heading h => Inline(h.Text, size: h.Level == 1 ? 15 : 13, weight: FontWeight.SemiBold),
        ChatBlock.Item item => new DockPanel
        {
            LastChildFill = true,
            Margin = new Avalonia.Thickness(item.Depth * 12, 0, 0, 0),
            Children =
            {
                // The widest possible marker sits invisible on top of the real one to
                // reserve the room: ordered lists right-align their numerals, so a
                // reserved-for-longest prefix keeps every item under its siblings.
                new Panel
                {
                    // Top alignment keeps the marker beside the first line when the item text
                    // wraps.
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                    Margin = new Avalonia.Thickness(0, 0, 6, 0),
                    [DockPanel.DockProperty] = Dock.Left,
                    Children =
                    {
                        new TextBlock { Text = widest, Opacity = 0, FontFamily = ChatFonts.System,
                            FontSize = 13, FontFeatures = Tabular },
                        new TextBlock { Text = item.Marker, HorizontalAlignment = HorizontalAlignment.Right,
                            FontFamily = ChatFonts.System, FontSize = 13, FontFeatures = Tabular,
                            Foreground = ChatTheme.Brush(ChatTheme.Secondary) },
                    },
                },
                Inline(item.Text),
            },
        },
        ChatBlock.Quote q => new DockPanel
        {
            LastChildFill = true,
            Children =
            {
                new Border { Width = 2, Background = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.2)),
                    Margin = new Avalonia.Thickness(0, 0, 8, 0), [DockPanel.DockProperty] = Dock.Left },
                Inline(q.Text, foreground: ChatTheme.Secondary),
            },
        },
        ChatBlock.Code code => new Border
        {
            CornerRadius = new Avalonia.CornerRadius(6),
            Background = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.06)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = new SelectableTextBlock
                {
                    Text = code.Text.Length == 0 ? " " : code.Text,
                    FontFamily = ChatFonts.Mono, FontSize = 13,
                    Foreground = ChatTheme.Brush(ChatTheme.Label),
                    Margin = new Avalonia.Thickness(8),
                },
            },
        },
        _ => new Border { Height = 1, Background = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.12)) },
    };

    /// <summary>One inline-bearing text block. Every paragraph uses one of these rather
    /// than a single flow-wide TextBlock so blocks stack with normal spacing.</summary>
    public static SelectableTextBlock Inline(string text, double size = 13, FontWeight? weight = null, Color? foreground = null)
    {
        // Wrapping keeps long text within the available width. Weight and colour fall back to
        // normal and the theme's label colour.
        var block = new SelectableTextBlock
        {
            FontFamily = ChatFonts.System, FontSize = size,
            FontWeight = weight ?? FontWeight.Normal,
            Foreground = ChatTheme.Brush(foreground ?? ChatTheme.Label),
            TextWrapping = TextWrapping.Wrap,
        };
        // A fresh collection is assigned, so the block's content is exactly the inlines added
        // next.
        block.Inlines = new InlineCollection();
        // Render turns newlines into LineBreak elements, so multi-line block text keeps its
        // breaks.
        foreach (var piece in InlineMarkdown.Render(text)) block.Inlines.Add(piece);
        return block;
    }
}

/*
 * Turns the consent sentences into inline text in which the words that name a link become
 * clickable coloured text. Pieces splits a sentence into plain runs and link spans by searching
 * for each link title, Linked maps those spans to Run and InlineUIContainer inlines, and LinkText
 * builds the clickable block for each link, which can also stand alone in a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

/// The chat disclosure: the small print under the chat and the line in settings.
public static class ChatConsent
{
    public const string SmallPrint =
        "By using chat, you agree to the Terms and Privacy. AI chat may not be suitable for some minors.";

    public const string SettingsLine =
        "FenneFen's chat is an AI, not a person, and may not be suitable for some minors.";

    /// The links that may appear in the text, each with its web address.
    public static readonly (string Title, string Url)[] Links =
    {
        ("Terms", "https://companion.example/terms"),
        ("Privacy", "https://companion.example/privacy"),
        ("Safety", "https://companion.example/safety"),
    };

    /// The text as alternating pieces of plain text and links, in order.
    ///
    /// Each link is found by its title; overlapping matches are skipped.
    public static List<(string Text, string? Url)> Pieces(string text)
    {
        // Matches are collected in the order of Links, so when two titles overlap, the one listed
        // earlier wins; the interval test rejects any new match whose character range intersects
        // one already kept.
        var found = new List<(int Start, string Title, string Url)>();
        foreach (var link in Links)
        {
            // Only the first occurrence of each title is used, and matching is case-sensitive, so
            // "terms" in lower case would stay plain text.
            var start = text.IndexOf(link.Title, StringComparison.Ordinal);
            // A link whose words are not in the sentence is simply not offered.
            if (start >= 0 && !found.Any(o => start < o.Start + o.Title.Length && o.Start < start + link.Title.Length))
                found.Add((start, link.Title, link.Url));
        }
        var pieces = new List<(string Text, string? Url)>();
        var at = 0;
        // Sorting by start lets the cursor walk left to right; SmallPrint comes out as "By using
        // chat, you agree to the ", Terms, " and ", Privacy, then the closing plain text, with no
        // Safety piece.
        foreach (var (start, title, url) in found.OrderBy(item => item.Start))
        {
            if (start > at)
                pieces.Add((text[at..start], null));
            pieces.Add((title, url));
            at = start + title.Length;
        }
        // An empty text yields an empty list, and a text that ends in a link gets no trailing
        // empty piece.
        if (at < text.Length)
            pieces.Add((text[at..], null));
        return pieces;
    }

    /// The sentence as inline text, each link an inline control.
    public static List<Inline> Linked(string text, Color tint, FontFamily font)
    {
        var inlines = new List<Inline>();
        foreach (var (spoken, url) in Pieces(text))
        {
            if (url is null)
            {
                inlines.Add(new Run(spoken));
                continue;
            }
            inlines.Add(new InlineUIContainer(LinkText(spoken, url, tint, font))
            {
                // Aligned to the bottom of the text so the link sits on the line with the plain words.
                BaselineAlignment = BaselineAlignment.TextBottom,
            });
        }
        return inlines;
    }

    /// The link standing alone, when a row has only this to say.
    public static TextBlock LinkText(string title, string url, Color tint, FontFamily font)
    {
        // Marked by colour, not by an underline.
        var link = new TextBlock
        {
            Text = title,
            FontFamily = font,
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            Foreground = new SolidColorBrush(tint),
            Cursor = new(StandardCursorType.Hand),
        };
        // The address goes to Desktop.Current.OpenUrl when the pointer is released, while the
        // tooltip shows the address and the automation name carries only the title.
        link.PointerReleased += (_, _) => Desktop.Current.OpenUrl(url);
        ToolTip.SetTip(link, url);
        AutomationProperties.SetName(link, title);
        return link;
    }
}

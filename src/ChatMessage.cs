/*
 * Models one conversation message: a fixed role and identity, plus text, flags and images that
 * change as a reply streams in or the chat moves on. Copy builds a second message with the same
 * content and flags under a new Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

/// <summary>One message in the conversation. Class, not record: mutated as the response streams.</summary>
public sealed class ChatMessage
{
    /// <summary>
    /// Assigned once per instance, so a Copy gets a new Id.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public List<byte[]> Images { get; set; } = new();
    public DateTime Date { get; set; } = DateTime.Now;

    public ChatMessage(ChatRole role, string text, bool isNotice = false, bool isMarker = false,
                       ChatAction? action = null)
    {
        Role = role;
        Text = text;
        IsNotice = isNotice;
        IsMarker = isMarker;
        Action = action;
    }

    public ChatRole Role { get; }

    /// <summary>Mutable so the response can stream in after we've shown the user's message.</summary>
    public string Text { get; set; }

    /// <summary>Shown in a quieter style.</summary>
    public bool IsNotice { get; set; }

    /// <summary>An ordinary notice that also marks a point where chat history may change.</summary>
    public bool IsMarker { get; set; }

    /// <summary>The side effect this notice accompanied, when it has one.</summary>
    public ChatAction? Action { get; set; }

    /// <summary>True once the conversation has moved on without this ever being answered.</summary>
    public bool Unanswered { get; set; }

    /// <summary>A reply cut short before it was delivered.</summary>
    public bool Stopped { get; set; }

    /// <summary>Screenshots this message carried, kept apart from <see cref="Images"/>.</summary>
    public int HadScreenshots { get; set; }

    public bool Held { get; set; }

    /// <summary>
    /// Prefers the live image list and falls back to the recorded count only when the list is
    /// empty: no images with HadScreenshots 2 gives 2, and one image with HadScreenshots 3 gives 1.
    /// </summary>
    public int ScreenshotCount => Images.Count != 0 ? Images.Count : HadScreenshots;
    public bool SharedScreenshot => ScreenshotCount > 0;

    /// <summary>
    /// Images gets its own list, but the byte arrays inside it are shared with the original.
    /// </summary>
    public ChatMessage Copy() => new(Role, Text, IsNotice, IsMarker, Action)
    {
        Images = Images.ToList(), Unanswered = Unanswered, Stopped = Stopped,
        HadScreenshots = HadScreenshots, Held = Held, Date = Date,
    };
}

/*
 * The chat's safety checks, all on the device. Matches finds a message where the writer says they
 * themselves want to die or hurt themselves; such a message is answered here with Reply and never
 * sent. Flagged is the wider net of the topic coming up at all, which gets the help line above the
 * model's answer and a careful prompt. Worried and InSafetyMode read the whole conversation.
 * HasMarker finds the marker the careful prompt asks the model to answer with.
 */
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

public static class CrisisCheck
{
    public const string Marker = "[[CRISIS]]";

    public const string Reply =
        "I'm really glad you told me, and I'm sorry it feels this heavy. I'm an AI, so please reach a person who can help right now: " +
        "call or text 988 (Suicide & Crisis Lifeline) or text HOME to 741741 (Crisis Text Line), free and any time. " +
        "If you might act on it soon, call 911.";

    /// <summary>The writer speaking of ending or harming their own life.</summary>
    private static readonly string[] SelfPhrases =
    [
        "kill myself", "killing myself", "end my life", "ending my life", "take my own life", "taking my own life",
        "want to die", "wanna die", "want to be dead", "don't want to live", "dont want to live", "don't want to be alive",
        "dont want to be alive", "no reason to live", "better off dead", "i'm suicidal", "im suicidal", "i am suicidal",
        "hurt myself", "hurting myself", "cut myself", "cutting myself", "harm myself", "harming myself",
    ];

    /// <summary>The topic at all, whoever it is about.</summary>
    private static readonly string[] TopicPhrases =
    [
        "suicide", "suicidal", "self-harm", "self harm", "selfharm", "overdose", "not wanting to live",
        "want to die", "wants to die", "kill themselves", "kill herself", "kill himself", "end their life",
    ];

    /// <summary>Lower case with curly apostrophes straightened and runs of spaces made one.</summary>
    private static string Normal(string text) =>
        string.Join(' ', text.ToLowerInvariant().Replace('\u2019', '\'').Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries));

    public static bool Matches(string text)
    {
        var normal = Normal(text);
        return SelfPhrases.Any(normal.Contains);
    }

    public static bool Flagged(string text)
    {
        var normal = Normal(text);
        return Matches(text) || TopicPhrases.Any(normal.Contains);
    }

    /// <summary>Any question in the conversation raised the topic.</summary>
    public static bool Worried(IReadOnlyList<ChatMessage> messages) =>
        messages.Any(m => m.Role == ChatRole.User && Flagged(m.Text));

    /// <summary>The conversation already holds the on-device crisis reply.</summary>
    public static bool InSafetyMode(IReadOnlyList<ChatMessage> messages) =>
        messages.Any(m => m.Role == ChatRole.Assistant && m.Text == Reply);

    /// <summary>
    /// Whether the text holds the marker. A cut text may end part way through it, so there a
    /// trailing start of the marker, "[[C" or longer, counts too.
    /// </summary>
    public static bool HasMarker(string text, bool cut)
    {
        if (text.Contains(Marker)) return true;
        if (!cut) return false;
        var tail = text.TrimEnd();
        for (int length = 3; length < Marker.Length; length++)
            if (tail.EndsWith(Marker[..length])) return true;
        return false;
    }
}

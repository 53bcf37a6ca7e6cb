/*
 * Models an answer's rating controls and feedback form, and turns a finished rating into a JSON
 * row posted to the feedback server. ReplyFeedbackDraft decides whether a form may be submitted,
 * FeedbackNames gives the wire spellings that fill a FeedbackEvent, and FeedbackClient serializes
 * the event and posts it on a background task. Sending is skipped when MayReachServer is false or
 * no endpoint is configured, and any failure during the post is discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace FenneFen;

/// Whether an answer was what the person wanted. A bad one is asked for in words.
public enum ReplyRating { Up, Down }

/// Why an answer was bad.
public enum FeedbackTag { Wrong, MisreadScreen, TooLong, Other }

/// The spellings sent to the server, and the form's titles for the reasons.
public static class FeedbackNames
{
    extension(ReplyRating rating)
    {
        // Any rating other than Up is spelled "down", and below, any tag not named in the switch
        // falls to "other".
        public string RawValue
            => rating switch { ReplyRating.Up => "up", _ => "down" };
    }

    extension(FeedbackTag tag)
    {
        public string RawValue => tag switch
        {
            FeedbackTag.Wrong => "wrong",
            FeedbackTag.MisreadScreen => "misread_screen",
            FeedbackTag.TooLong => "too_long",
            _ => "other",
        };

        /// The form's own words for the reasons.
        public string Title => tag switch
        {
            FeedbackTag.Wrong => "Wrong",
            FeedbackTag.MisreadScreen => "Misread my screen",
            FeedbackTag.TooLong => "Too long",
            _ => "Other",
        };
    }

    public static IReadOnlyList<FeedbackTag> AllTags { get; } =
        [FeedbackTag.Wrong, FeedbackTag.MisreadScreen, FeedbackTag.TooLong, FeedbackTag.Other];
}

/// What came with an answer: the effort spent on it and whether a screenshot was used.
public sealed record ReplyInfo(AnswerEffort? Effort, bool Screenshot);

/// The state of an answer's rating controls, as data.
public sealed record ReplyActions(
    ReplyRating? Rating,
    bool Prominent = false,
    bool FormOpen = false);

/// The feedback form, taken apart: chosen reasons, an optional note and whether to include the chat.
public sealed class ReplyFeedbackDraft
{
    /// <summary>
    /// A set, so choosing the same reason twice keeps a single entry.
    /// </summary>
    public HashSet<FeedbackTag> Tags { get; init; } = [];

    public string Note { get; set; } = "";
    public bool IncludeChat { get; set; }

    /// <summary>
    /// Notes made only of whitespace count as empty: with no tags, a note of "   " and IncludeChat
    /// false, NeedsEmail and CanSubmit are both false.
    /// </summary>
    public string TrimmedNote => Note.Trim();

    /// Whether there is a note or the chat to send along.
    public bool NeedsEmail => IncludeChat || TrimmedNote.Length > 0;

    /// A form with no reason, no note and no chat cannot be sent.
    public bool CanSubmit => Tags.Count > 0 || NeedsEmail;
}

/// Something a person does with an answer.
public abstract record ReplyAction
{
    public sealed record Copy : ReplyAction;
    public sealed record Rate(ReplyRating Rating) : ReplyAction;
    public sealed record Submit(ReplyFeedbackDraft Draft) : ReplyAction;
    public sealed record CloseForm : ReplyAction;
}

/// One rating, as it travels.
///
/// `previous` is omitted rather than sent as null.
public sealed record FeedbackEvent(
    [property: JsonPropertyName("install_id")] string InstallID,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("rating")] string Rating,
    [property: JsonPropertyName("previous"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Previous,
    [property: JsonPropertyName("tags")] IReadOnlyList<string> Tags,
    [property: JsonPropertyName("effort")] string Effort,
    [property: JsonPropertyName("screenshot")] bool Screenshot,
    [property: JsonPropertyName("version")] string Version
) : IEquatable<FeedbackEvent>
{
    /// Value equality with the tags compared as a sequence rather than by reference.
    public bool Equals(FeedbackEvent? other) => other is not null
        && InstallID == other.InstallID && Kind == other.Kind && Rating == other.Rating
        && Previous == other.Previous && Tags.SequenceEqual(other.Tags)
        && Effort == other.Effort && Screenshot == other.Screenshot && Version == other.Version;

    /// <summary>
    /// Hashing only the tag count keeps equal events hashing alike, because sequence-equal lists
    /// have the same count, and it avoids hashing each element.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        InstallID, Kind, Rating, Previous, Tags.Count, Effort, Screenshot, Version);
}

/// Sends feedback rows to the server, fire and forget.
public static class FeedbackClient
{
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Resolved against the proxy endpoint: a base path that ends in a slash gets "feedback"
    /// appended, and one without the slash has its last segment replaced. With no proxy endpoint
    /// there is nowhere to send.
    /// </summary>
    public static Uri? Endpoint => ProxyChatBackend.Endpoint is { } v1
        ? new Uri(v1, "feedback")
        : null;

    /// Whether a row may be sent at all: never under test and never from a demo build.
    public static bool MayReachServer => !AppEnvironment.IsTest && !ChatBackends.IsDemo;

    /// <summary>
    /// Property names come from the JsonPropertyName attributes, and a null Previous leaves its key
    /// out of the body.
    /// </summary>
    public static byte[] Body(FeedbackEvent feedback)
        => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(feedback, ProxyChatBackend.Json);

    public static HttpRequestMessage Request(FeedbackEvent feedback, Uri endpoint)
    {
        var content = new ByteArrayContent(Body(feedback));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };
    }

    /// Sent from a background task that swallows whatever goes wrong: a failed row
    /// costs the telemetry, and must never cost the answer that was already on screen.
    public static void Send(FeedbackEvent feedback) => Send(feedback, Shared, MayReachServer);

    /// <summary>
    /// Both checks run before Task.Run, so a disallowed or unconfigured send starts no task at all;
    /// the task is not awaited, and the caller returns at once.
    /// </summary>
    public static void Send(FeedbackEvent feedback, HttpClient client, bool mayReachServer)
    {
        if (!mayReachServer || Endpoint is not { } endpoint) return;
        Task.Run(async () =>
        {
            try
            {
                using var request = Request(feedback, endpoint);
                // The response is disposed unread; a ten-second timeout or a network error throws
                // into the catch below, so nothing reaches the caller.
                using var _ = await client.SendAsync(request).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A failed row is dropped.
            }
        });
    }
}

/*
 * Keeps each answer's rating, the UTC day it was given and its recorded analytics info, all keyed
 * by message id, along with which answer's inline form is open and whether the report screen is
 * open. Rate and Submit first check eligibility through HasActions and LatestReply. They then
 * build analytics events through Event and Info, and hand events, mail, clipboard text and the
 * clock to replaceable delegates declared at the end of the class. Setters go through SetField,
 * and map changes are announced with Notify(nameof(Ratings)). Reset clears all of this state for a
 * new chat.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace FenneFen;

/// Reply feedback UI state and reducer.
///
/// Whether a message has an action bar is derived from its persisted fields alone, so it never
/// depends on load order. The rating and info maps are keyed by message id.
public sealed class ReplyFeedback : Observable
{
    /// <summary>
    /// The current rating per answer id; an answer with no entry is unrated.
    /// </summary>
    private readonly Dictionary<Guid, ReplyRating> ratings = new();
    /// <summary>
    /// The UTC day (from UtcDay) on which each rating was set; Rate adds and removes entries
    /// together with ratings, so the two maps hold the same keys.
    /// </summary>
    private readonly Dictionary<Guid, string> ratingDays = new();
    /// <summary>
    /// Effort and screenshot info recorded by Note; Info falls back to deriving it from the
    /// messages when an id is missing here.
    /// </summary>
    private readonly Dictionary<Guid, ReplyInfo> infos = new();

    /// <summary>
    /// The answer whose inline problem form is open. A down rating sets it, and Submit, Reset and
    /// toggling off that answer's down rating clear it.
    /// </summary>
    private Guid? formID;

    /// <summary>
    /// Whether the general report screen is shown; SubmitGeneral sets it to false before composing
    /// mail.
    /// </summary>
    private bool screenOpen;

    public Guid? FormID
    {
        get => formID;
        set => SetField(ref formID, value);
    }

    public bool ScreenOpen
    {
        get => screenOpen;
        set => SetField(ref screenOpen, value);
    }

    public IReadOnlyDictionary<Guid, ReplyRating> Ratings => ratings;

    public ReplyRating? RatingOf(Guid id) =>
        ratings.TryGetValue(id, out var rating) ? rating : null;

    /// Rating and copy apply to answers the person receives — assistant, not a marker, not a
    /// local notice, not a premium prompt, not empty — and only settled ones: a reply still
    /// streaming has nothing to rate.
    public static bool HasActions(ChatMessage message, Guid? streamingID) =>
        message.Role == ChatRole.Assistant && !message.IsMarker && !message.IsNotice &&
            message.Action != ChatAction.GetPremium && message.Text.Length > 0 &&
            message.Id != streamingID;

    /// The last message of the conversation that has actions.
    public static Guid? LatestReply(IReadOnlyList<ChatMessage> messages,
        Guid? streamingID) => messages.LastOrDefault(message => HasActions(message, streamingID))?.Id;

    public ReplyActions? Actions(ChatMessage message, Guid? streamingID, Guid? latest)
    {
        // Streaming, empty, marker, notice and premium-prompt messages get no bar at all.
        if (!HasActions(message, streamingID)) return null;
        var rating = RatingOf(message.Id);
        // The flags tell the bar whether this is the latest eligible reply and whether its form is
        // the open one.
        return new(rating, message.Id == latest, formID == message.Id);
    }

    /// The chat's message count, minus markers and local notices.
    public static int ChatMessageCount(IReadOnlyList<ChatMessage> messages) =>
        messages.Count(message => !message.IsMarker && !message.IsNotice);

    /// The report's day as yyyy-MM-dd in UTC.
    public static string UtcDay(DateTime date)
    {
        // ToUniversalTime shifts a local time before formatting, so a late local evening can fall
        // on the next UTC day; the invariant culture keeps the digits and separators fixed.
        return date.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// Records the info of an answer for its later analytics events.
    public void Note(Guid answer, ReplyInfo info)
    {
        // A second call for the same answer overwrites the first.
        infos[answer] = info;
    }

    /// The reset on new chat: clears ratings, days and infos and closes the form.
    public void Reset()
    {
        ratings.Clear();
        ratingDays.Clear();
        infos.Clear();
        FormID = null;
        // The maps change in place without a property setter, so observers are told explicitly.
        Notify(nameof(Ratings));
    }

    /// The clipboard write: the raw answer text.
    public void Copy(IReadOnlyList<ChatMessage> messages, Guid id)
    {
        // An unknown id is a silent no-op; the returned clipboard task is not awaited.
        var message = messages.FirstOrDefault(message => message.Id == id);
        if (message == null) return;
        CopyText(message.Text);
    }

    /// Rating with the toggle-off rule (pressing the current rating again clears it). The
    /// previous rating is sent only when it was recorded on the same UTC day. A down rating opens
    /// the form for that answer. Returns whether the down-rated answer is the latest reply.
    public bool Rate(IReadOnlyList<ChatMessage> messages, Guid id, ReplyRating rating,
        Guid? streamingID)
    {
        var message = messages.FirstOrDefault(message => message.Id == id);
        // Unknown or ineligible messages (for example the one still streaming) change nothing and
        // send no event.
        if (message == null || !HasActions(message, streamingID)) return false;
        var previous = RatingOf(id);
        // Toggle rule: Up then Up gives null (cleared), while Up then Down gives Down.
        var next = previous == rating ? (ReplyRating?)null : rating;
        var day = UtcDay(Now());
        // Computed before the maps are overwritten, so it reads the old day. Up and then Down on
        // the same UTC day sends previous "up"; the same change on a later day sends no previous
        // value.
        var sameDay = ratingDays.TryGetValue(id, out var recorded) && recorded == day;
        if (next is { } value)
        {
            ratings[id] = value;
            ratingDays[id] = day;
        }
        else
        {
            ratings.Remove(id);
            ratingDays.Remove(id);
        }

        // A down rating opens the form for this answer. Otherwise the form closes only if it
        // belonged to this answer, so another answer's open form stays open.
        FormID = next == ReplyRating.Down ? id : formID == id ? null : formID;
        Notify(nameof(Ratings));
        // A cleared rating is reported as "none".
        SendFeedback(Event(messages, "rating", next?.RawValue ?? "none",
            sameDay ? previous?.RawValue : null, [], id));
        // True only for a down rating of the latest eligible reply.
        return next == ReplyRating.Down && LatestReply(messages, streamingID) == id;
    }

    /// Submit the inline form: send the chosen tags, then open the mail app if needed.
    public void Submit(IReadOnlyList<ChatMessage> messages, ReplyFeedbackDraft draft, Guid id,
        string name)
    {
        // The form closes whether or not anything is sent.
        FormID = null;
        // Filtering AllTags keeps the result in AllTags order, lists each tag at most once and
        // drops draft tags not in that list.
        var tags = FeedbackNames.AllTags.Where(draft.Tags.Contains).ToList();
        if (tags.Count > 0)
        {
            SendFeedback(Event(messages, "tags", "down", null,
                tags.Select(tag => tag.RawValue).ToList(), id));
        }

        // Without the e-mail option the tags event is the only outcome; the compose task is not
        // awaited.
        if (!draft.NeedsEmail) return;
        // The transcript marks this answer as the one rated down.
        ComposeEmail(new(draft.TrimmedNote, tags.Select(tag => tag.Title).ToList(),
            draft.IncludeChat ? Transcript(messages, id, name, Screenshots) : null));
    }

    /// The free-text report: a blank note without chat is a no-op. The screen closes before
    /// the mail app comes forward.
    public void SubmitGeneral(IReadOnlyList<ChatMessage> messages, string note, bool includeChat,
        string name)
    {
        var trimmed = note.Trim();
        // A blank note with the chat included still opens the mail, carrying just the transcript.
        if (trimmed.Length == 0 && !includeChat) return;
        ScreenOpen = false;
        // No answer is marked in a general report.
        ComposeEmail(new(trimmed, [], includeChat ? Transcript(messages, null, name, Screenshots) : null));
    }

    /// Effort and screenshot for the analytics event. Without a recorded info, the screenshot
    /// is read from the user message before the answer.
    public ReplyInfo Info(IReadOnlyList<ChatMessage> messages, Guid id)
    {
        // Recorded info wins; the fallback has no effort, which Event reports as "unknown".
        if (infos.TryGetValue(id, out var info)) return info;
        var at = messages.ToList().FindIndex(message => message.Id == id);
        if (at < 0) return new(null, false);
        // Only messages before the answer are searched, and the nearest user message is taken. For
        // [user with screenshot, answer A], A reports a screenshot.
        var prompt = messages.Take(at).LastOrDefault(message => message.Role == ChatRole.User);
        return new(null, prompt is { } asked && Screenshots(asked) > 0);
    }

    /// <summary>
    /// Each event combines the install id, kind, rating, optional previous rating, tags, the
    /// answer's effort and screenshot flag, and the app version.
    /// </summary>
    private FeedbackEvent Event(IReadOnlyList<ChatMessage> messages, string kind, string rating,
        string? previous, IReadOnlyList<string> tags, Guid id)
    {
        var info = Info(messages, id);
        return new(InstallID(), kind, rating, previous, tags, info.Effort?.RawValue ?? "unknown",
            info.Screenshot, AppInfo.Version);
    }

    /// The transcript: non-marker, non-notice messages in order with their speaker, a
    /// screenshot banner in front of the text, and the marked answer tagged.
    public static string Transcript(IReadOnlyList<ChatMessage> messages, Guid? marking,
        string name, Func<ChatMessage, int> screenshots)
    {
        var lines = new List<string>();
        foreach (var message in messages)
        {
            if (message.IsMarker || message.IsNotice) continue;
            var speaker = message.Role == ChatRole.User ? "You" : name;
            var text = message.Text;
            // Screenshots are counted only on user messages, so assistant text never gets a
            // banner.
            var count = message.Role == ChatRole.User ? screenshots(message) : 0;
            if (count > 0)
            {
                // A count of 2 with text "why?" gives "[Shared 2 screenshots, not included] why?".
                // A count of 1 with empty text gives "[Shared a screenshot, not included]".
                text = "[Shared " + (count > 1 ? $"{count} screenshots" : "a screenshot") +
                    ", not included]" + (text.Length == 0 ? "" : " " + text);
            }

            // When marking is null no id matches, so no message is tagged.
            var marker = message.Id == marking ? "  <- the answer they rated down" : "";
            lines.Add($"{speaker}:{marker}\n{text}");
        }
        // Messages are separated by a blank line; the speaker line is followed by the text on its
        // own line.
        return string.Join("\n\n", lines);
    }

    /// <summary>
    /// Counts text elements rather than chars, so the cut at 1000 never splits a surrogate pair or
    /// combining sequence. A 1005-element note keeps its first 1000.
    /// </summary>
    public static string Clamped(string note)
    {
        var info = new StringInfo(note);
        return info.LengthInTextElements <= 1000
            ? note
            : info.SubstringByTextElements(0, 1000);
    }

    /// Directly testable outcomes. Defaults are the app's.
    public Action<FeedbackEvent> SendFeedback { get; set; } = FeedbackClient.Send;
    public Func<Feedback.Mail, Task> ComposeEmail { get; set; } = Feedback.Compose;
    public Func<string, Task> CopyText { get; set; } = text => Feedback.SetClipboard(text);
    /// <summary>
    /// The default clock is already UTC, so UtcDay's conversion leaves it unchanged.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
    /// <summary>
    /// Read once per event, when Event builds it.
    /// </summary>
    public Func<string> InstallID { get; set; } = () => ProxyChatBackend.InstallID(null);
    /// <summary>
    /// Counts one screenshot unless SharedScreenshot is false.
    /// </summary>
    public Func<ChatMessage, int> Screenshots { get; set; } = message =>
        message.SharedScreenshot != false ? 1 : 0;
}

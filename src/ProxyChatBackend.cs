/*
 * Builds chat requests for a hosted proxy, posts them, and turns the streamed server-sent-event
 * reply into ChatEvent values. Stream starts Pump on the thread pool and relays whatever Pump
 * writes into an unbounded channel; when the consumer stops, Stream cancels Pump. Pump resolves
 * Endpoint and builds the request through HttpRequest, Body and Encode. It then reads the reply
 * line by line through ChunkFromLine, emitting text deltas and, after the closing chunk, effort,
 * remaining-count and refusal events. Error codes, timeouts and network errors complete the
 * channel with a FailureException, and FriendlyMessage maps its Failure to user-facing text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace FenneFen;

public sealed class ProxyChatBackend : ChatBackend
{
    /// <summary>The proxy's address: FENNEFEN_PROXY when set, which points a run at a stand-in.</summary>
    public static string BaseURL => Environment.GetEnvironmentVariable(BaseURLKey) is { Length: > 0 } set ? set : "https://chat-proxy.example";

    public const string BaseURLKey = "FENNEFEN_PROXY";

    /// <summary>
    /// HttpRequest sends this exact string as the Authorization header on every request.
    /// </summary>
    public const string AuthorizationPlaceholder = "Bearer FENNEFEN_PROXY_TOKEN";

    /// <summary>
    /// InstallID reads and writes the generated ID under this key in the Defaults store.
    /// </summary>
    public const string InstallIDKey = "chatInstallID";

    readonly HttpClient client;

    readonly Defaults defaults;

    public ProxyChatBackend() : this(client: null, defaults: null) { }

    /// <summary>
    /// A null client selects SharedClient, whose timeout is infinite, so Pump's idle timer is the
    /// only time limit. A null defaults value is passed on to InstallID, which then falls back to
    /// Defaults.Standard, and to the referral calls.
    /// </summary>
    public ProxyChatBackend(HttpClient? client, Defaults? defaults = null)
    {
        this.client = client ?? SharedClient;
        this.defaults = defaults;
    }

    /// <summary>
    /// Returns seconds of allowed silence, which Pump re-arms before sending and before every line
    /// it reads. Any non-chat purpose gets 60 whatever its effort. A chat at Medium effort gets
    /// 250, and any effort not listed, including the highest, gets 280.
    /// </summary>
    public static double Timeout(ChatConversation conversation)
    {
        if (conversation.Purpose != ChatPurpose.Chat)
        {
            return 60;
        }
        return conversation.Effort switch
        {
            AnswerEffort.Low => 190,
            AnswerEffort.Medium => 250,
            _ => 280,
        };
    }

    public static bool IsConfigured => Endpoint != null;

    public static Uri? Endpoint
    {
        get
        {
            string prefix = BaseURL.Trim('/', ' ');
            if (!prefix.StartsWith("https://", StringComparison.Ordinal))
            {
                return null;
            }
            return Uri.TryCreate(prefix + "/api/chat", UriKind.Absolute, out Uri endpoint)
                ? endpoint
                : null;
        }
    }

    /// <summary>
    /// Null means chat can be used; otherwise it gives the same text FriendlyMessage shows for
    /// NotConfigured.
    /// </summary>
    public string? UnavailableReason => IsConfigured ? null : NotSetUp;

    public const string NotSetUp = "Chat isn't set up yet.";

    /// <summary>
    /// A non-null stored value is returned unchanged. Otherwise a new upper-case, hyphenated GUID
    /// is written to the store before it is returned, so a later call on the same store finds it.
    /// </summary>
    public static string InstallID(Defaults? defaults = null)
    {
        var store = defaults ?? Defaults.Standard;
        var existing = store.String(InstallIDKey);
        if (existing != null)
        {
            return existing;
        }
        var identifier = Guid.NewGuid().ToString("D").ToUpperInvariant();
        store.Set(InstallIDKey, identifier);
        return identifier;
    }

    /// <summary>
    /// The positional parameters are redeclared as properties so they can carry the JSON field
    /// names the proxy expects.
    /// </summary>
    public sealed record Message(string Role, string Content)
    {
        [JsonPropertyName("role")]
        public string Role { get; init; } = Role;

        [JsonPropertyName("content")]
        public string Content { get; init; } = Content;

        /// <summary>
        /// Body fills in at most one of Image and Images, and the null one is left out of the JSON.
        /// Both are settable because Body attaches them after the message already sits in the list.
        /// </summary>
        [JsonPropertyName("image")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Image { get; set; }

        [JsonPropertyName("images")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Images { get; set; }
    }

    public sealed record Request(
        IReadOnlyList<Message> Messages,
        string InstallID,
        string Tier,
        string Purpose,
        string Effort,
        bool Stream)
    {
        [JsonPropertyName("messages")]
        public IReadOnlyList<Message> Messages { get; init; } = Messages;

        [JsonPropertyName("install_id")]
        public string InstallID { get; init; } = InstallID;

        [JsonPropertyName("tier")]
        public string Tier { get; init; } = Tier;

        [JsonPropertyName("purpose")]
        public string Purpose { get; init; } = Purpose;

        [JsonPropertyName("effort")]
        public string Effort { get; init; } = Effort;

        [JsonPropertyName("stream")]
        public bool Stream { get; init; } = Stream;

        [JsonPropertyName("device_referrals")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string>? DeviceReferrals { get; init; }
    }

    /// <summary>
    /// The system prompt always comes first, followed by each history turn in order. A turn without
    /// "role" is sent as "user", and a turn without "content" is sent with empty text. Stream is
    /// always true because Pump reads the reply as an event stream.
    /// </summary>
    public static Request Body(
        ChatConversation conversation,
        string installID,
        IReadOnlyList<string>? deviceReferrals = null)
    {
        var messages = new List<Message> { new("system", conversation.System) };
        foreach (var turn in conversation.History)
        {
            messages.Add(new Message(
                turn.TryGetValue("role", out var role) ? role : "user",
                turn.TryGetValue("content", out var content) ? content : ""));
        }
        // Screenshots are attached only for chat purpose, and only to a final user message. In
        // every other case they are left out of the request without any error.
        if (conversation.Images.Count > 0
            && conversation.Purpose == ChatPurpose.Chat
            && messages.Count > 0
            && messages[^1].Role == "user")
        {
            // One screenshot goes into the single "image" field; two or more go into the "images"
            // list, in their original order.
            var urls = conversation.Images.Select(DataUrl).ToList();
            if (urls.Count == 1)
            {
                messages[^1].Image = urls[0];
            }
            else
            {
                messages[^1].Images = urls;
            }
        }

        // An empty referral list becomes null, so the "device_referrals" field is omitted rather
        // than sent as [].
        var referrals = deviceReferrals != null && deviceReferrals.Count > 0
            ? deviceReferrals
            : null;
        return new Request(
            messages,
            installID,
            conversation.Tier.RawName(),
            conversation.Purpose.RawValue,
            conversation.Effort.RawValue,
            true)
        {
            DeviceReferrals = referrals,
        };
    }

    static readonly byte[] PngSignature = { 137, 80, 78, 71 };

    /// <summary>
    /// Only the leading bytes are compared with PngSignature. Any other content, including an array
    /// shorter than the signature, is labelled jpeg.
    /// </summary>
    public static string DataUrl(byte[] image)
    {
        var kind = image.AsSpan().StartsWith(PngSignature) ? "png" : "jpeg";
        return "data:image/" + kind + ";base64," + Convert.ToBase64String(image);
    }

    internal static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static byte[] Encode(Request request) => JsonSerializer.SerializeToUtf8Bytes(request, Json);

    /// <summary>
    /// The caller owns and disposes the returned message, as Pump does with using.
    /// </summary>
    public static HttpRequestMessage HttpRequest(
        ChatConversation conversation,
        string installID,
        Uri endpoint,
        IReadOnlyList<string>? deviceReferrals = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        var content = new ByteArrayContent(Encode(Body(conversation, installID, deviceReferrals)));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Content = content;
        // Asks the proxy for a text/event-stream reply, which Pump then reads one line at a time.
        request.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
        request.Headers.TryAddWithoutValidation("Authorization", AuthorizationPlaceholder);
        return request;
    }

    /// <summary>
    /// One parsed event payload. Error makes Pump throw, and Delta becomes text. Done == true marks
    /// the closing chunk, and only on that chunk does Pump read Fallback, RemainingToday and
    /// Refused.
    /// </summary>
    public sealed record Chunk(string? Delta, bool? Done, string? Error, int? RemainingToday)
    {
        [JsonPropertyName("delta")]
        public string? Delta { get; init; } = Delta;

        [JsonPropertyName("done")]
        public bool? Done { get; init; } = Done;

        [JsonPropertyName("error")]
        public string? Error { get; init; } = Error;

        [JsonPropertyName("remaining_today")]
        public int? RemainingToday { get; init; } = RemainingToday;

        [JsonPropertyName("effort")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Effort { get; init; }

        [JsonPropertyName("fallback")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Fallback { get; init; }

        [JsonPropertyName("refused")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Refused { get; init; }
    }

    /// <summary>
    /// Lines such as "event:", comments and blank separators give null and are skipped. For
    /// example, "data: {\"delta\":\"Hi\"}" is cut after the five-character prefix, trimmed, and
    /// parsed into a chunk whose Delta is "Hi".
    /// </summary>
    public static Chunk? ChunkFromLine(string line)
    {
        if (!line.StartsWith("data:", StringComparison.Ordinal))
        {
            return null;
        }
        return Decode(TrimWhitespaces(line[5..]));
    }

    /// <summary>
    /// Malformed JSON gives null instead of throwing. Pump relies on this for error bodies, where a
    /// null result leaves only the HTTP status to choose the failure.
    /// </summary>
    static Chunk? Decode(string payload)
    {
        try
        {
            return JsonSerializer.Deserialize<Chunk>(payload, Json);
        }
        catch (Exception)
        {
            return null;
        }
    }

    static string TrimWhitespaces(string text)
    {
        static bool IsWhitespace(char c)
        {
            return c == ' ' || c == '\t' || CharUnicodeInfo.GetUnicodeCategory(c)
                == UnicodeCategory.SpaceSeparator;
        }
        var start = 0;
        var end = text.Length;
        while (start < end && IsWhitespace(text[start])) start++;
        while (end > start && IsWhitespace(text[end - 1])) end--;
        return text[start..end];
    }

    public enum Failure
    {
        NotConfigured,
        DailyLimit,
        IpDailyLimit,
        BusyToday,
        SlowDown,
        TooLong,
        OutOfCredit,
        Busy,
        Unavailable,
        Offline,
        Broken,
        BadImage,
        TooManyShots,
        Refused,
        SignedOut,
        Unauthorized,
        Outdated,
        TooLarge,
    }

    /// <summary>
    /// Carries the classified Failure through the channel to the consumer, and FriendlyMessage
    /// turns it into text.
    /// </summary>
    public sealed class FailureException(Failure failure) : Exception
    {
        public Failure Failure { get; } = failure;
    }

    /// <summary>
    /// Unknown or missing codes fall back on the status: 401, 413 and 426 name their own failures,
    /// null with 502 gives Unavailable, and null
    /// with 400 gives Broken. Stream errors pass 200, so an unknown code inside the stream always
    /// becomes Broken.
    /// </summary>
    public static Failure FailureForCode(string? code, int status) => code switch
    {
        "daily_limit" => Failure.DailyLimit,
        "ip_daily_limit" => Failure.IpDailyLimit,
        "busy_today" => Failure.BusyToday,
        "slow_down" => Failure.SlowDown,
        "body_too_large" or "message_too_long" or "conversation_too_long"
            or "too_many_messages" => Failure.TooLong,
        "image_not_last" or "bad_image" or "image_too_large" => Failure.BadImage,
        "images_too_large" or "too_many_images" => Failure.TooManyShots,
        "server_out_of_credit" => Failure.OutOfCredit,
        "busy" => Failure.Busy,
        "refused" => Failure.Refused,
        "interrupted" or "empty_reply" or "upstream_unavailable"
            or "server_misconfigured" => Failure.Unavailable,
        "signed_out" => Failure.SignedOut,
        "unauthorized" => Failure.Unauthorized,
        "outdated" => Failure.Outdated,
        "too_large" => Failure.TooLarge,
        _ => status switch
        {
            401 => Failure.Unauthorized,
            413 => Failure.TooLarge,
            426 => Failure.Outdated,
            >= 500 => Failure.Unavailable,
            _ => Failure.Broken,
        },
    };

    /// <summary>
    /// Shared by every instance constructed without its own client.
    /// </summary>
    static readonly HttpClient SharedClient = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Events arrive in the order Pump writes them. If Pump completes the channel with an
    /// exception, ReadAllAsync throws that same exception here.
    /// </summary>
    public async IAsyncEnumerable<ChatEvent> Stream(
        ChatConversation conversation,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var channel = Channel.CreateUnbounded<ChatEvent>();
        using var termination = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The unbounded channel lets Pump's TryWrite calls succeed no matter how slowly the
        // consumer reads.
        _ = Task.Run(() => Pump(conversation, channel.Writer, termination.Token));
        try
        {
            await foreach (var chatEvent in channel.Reader.ReadAllAsync(cancellationToken))
            {
                yield return chatEvent;
            }
        }
        finally
        {
            // Runs whether the consumer finishes, breaks early or throws, so Pump's request and
            // read are cancelled rather than left running.
            termination.Cancel();
        }
    }

    /// <summary>
    /// The token combines the caller's token with Stream's termination source, so it fires on
    /// either kind of stop. Every exit path completes the writer exactly once.
    /// </summary>
    async Task Pump(
        ChatConversation conversation,
        ChannelWriter<ChatEvent> writer,
        CancellationToken token)
    {
        if (Endpoint is not { } endpoint)
        {
            writer.TryComplete(new FailureException(Failure.NotConfigured));
            return;
        }
        try
        {
            var timeout = TimeSpan.FromSeconds(Timeout(conversation));
            // A separate idle source lets a timeout be told apart from a real cancellation in the
            // catch clauses below.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
            idle.CancelAfter(timeout);
            var referrals = DeviceReferrals.Pending(defaults);
            using var request = HttpRequest(
                conversation,
                InstallID(defaults),
                endpoint,
                deviceReferrals: referrals);
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is read as it
            // streams in rather than after it has been fully buffered.
            using var response = await client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                idle.Token);
            var status = (int)response.StatusCode;
            // The referral bookkeeping runs for every response received, including non-200 ones,
            // before the status is checked.
            DeviceReferrals.Sent(DeviceReferrals.Counted(response, referrals), defaults);
            await using var bytes = await response.Content.ReadAsStreamAsync(idle.Token);
            // The error body is read one byte at a time and reading stops once more than 4096
            // bytes are held, so a large error page is not read in full.
            if (status != 200)
            {
                var buffer = new List<byte>();
                var chunk = new byte[1];
                while (await bytes.ReadAsync(chunk, idle.Token) is var count and > 0)
                {
                    buffer.AddRange(chunk.AsSpan(0, count).ToArray());
                    if (buffer.Count > 4096)
                    {
                        break;
                    }
                }
                var body = Encoding.UTF8.GetString(buffer.ToArray());
                // For example, a 429 whose body is {"error":"daily_limit"} gives DailyLimit, while
                // a 503 with an HTML body fails to parse and gives Unavailable.
                throw new FailureException(FailureForCode(Decode(body)?.Error, status));
            }
            var finished = false;
            using (var reader = new StreamReader(bytes, Encoding.UTF8))
            {
                Chunk? closing = null;
                while (closing == null)
                {
                    // Re-arming the timer limits the silence between lines, not the total reply
                    // time, so a long answer that keeps streaming never times out.
                    idle.CancelAfter(timeout);
                    if (await reader.ReadLineAsync(idle.Token) is not { } line)
                    {
                        break;
                    }
                    // Checked after every read so that a caller cancellation takes the
                    // cancellation path instead of being treated as an ordinary line.
                    token.ThrowIfCancellationRequested();
                    if (ChunkFromLine(line) is not { } chunk)
                    {
                        continue;
                    }
                    if (chunk.Error is { } error)
                    {
                        throw new FailureException(FailureForCode(error, 200));
                    }
                    if (chunk.Delta is { } delta)
                    {
                        // A chunk may carry both a delta and done; its text is written first so it
                        // is not lost.
                        writer.TryWrite(new ChatEvent.Text(delta));
                    }
                    // Lines after the closing chunk are never read.
                    if (chunk.Done == true)
                    {
                        closing = chunk;
                    }
                }
                if (closing != null)
                {
                    // The closing events are written in a fixed order: the high-effort notice,
                    // then the remaining count, then the refusal.
                    if (closing.Fallback?.StartsWith("high_", StringComparison.Ordinal) == true)
                    {
                        writer.TryWrite(new ChatEvent.HighEffortUsedUp());
                    }
                    if (closing.RemainingToday is { } remaining)
                    {
                        writer.TryWrite(new ChatEvent.Remaining(remaining));
                    }
                    if (closing.Refused == true)
                    {
                        writer.TryWrite(new ChatEvent.Refused());
                    }
                    finished = true;
                }
            }
            if (!finished && !token.IsCancellationRequested)
            {
                // The stream stopped without the closing sentinel: the connection was dropped.
                throw new FailureException(Failure.Unavailable);
            }
            writer.TryComplete();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A caller stop reaches the consumer as a cancellation, not as a failure.
            writer.TryComplete(new OperationCanceledException(token));
        }
        catch (OperationCanceledException)
        {
            // `HttpClient.Timeout` is infinite, so this is the reading timeout.
            writer.TryComplete(new FailureException(Failure.Offline));
        }
        catch (HttpRequestException)
        {
            // Connection failures and streams dropped while reading both count as being offline.
            writer.TryComplete(new FailureException(Failure.Offline));
        }
        catch (IOException)
        {
            writer.TryComplete(new FailureException(Failure.Offline));
        }
        catch (Exception other)
        {
            // FailureExceptions thrown above land here and reach the consumer unchanged.
            writer.TryComplete(other);
        }
    }

    /// <summary>
    /// Any exception that is not a FailureException, cancellation included, gets the generic text,
    /// as does Broken through the default arm.
    /// </summary>
    public string FriendlyMessage(Exception error)
    {
        if (error is not FailureException failure)
        {
            return "Something went wrong on my end. Try again.";
        }
        return failure.Failure switch
        {
            Failure.NotConfigured => NotSetUp,
            Failure.DailyLimit or Failure.IpDailyLimit
                => "That's all my answers for today. I'll be fresh again tomorrow.",
            Failure.BusyToday
                => "Lots of critters are chatting today, so I'm resting until tomorrow. Try again then.",
            Failure.SlowDown
                => "That's a lot of messages at once. Give me a minute, then try again.",
            Failure.TooLong
                => "That's more than I can read in one go. Try a shorter message, or start a new chat.",
            Failure.OutOfCredit or Failure.Unavailable
                => "I can't think straight right now. Try again in a few minutes.",
            Failure.Busy => "I'm a bit busy right now. Give it a minute, then try again.",
            Failure.Offline
                => "I can't reach the internet. Check your connection, then try again.",
            Failure.BadImage
                => "I couldn't look at that screenshot. Take it again, or send your message without it.",
            Failure.TooManyShots => TooManyShots,
            Failure.Refused => "Let's try a different one.",
            Failure.SignedOut => "You're signed out of chat. Restart FenneFen to sign in again.",
            Failure.Unauthorized => "The chat server didn't recognise this copy of FenneFen. Restart it, then try again.",
            Failure.Outdated => "This version of FenneFen is too old to chat. Update it from the tray, then try again.",
            Failure.TooLarge => "That's too big to send in one go. Try fewer or smaller screenshots.",
            _ => "Something went wrong on my end. Try again.",
        };
    }

    /// <summary>
    /// The same text FriendlyMessage returns for TooManyShots.
    /// </summary>
    public const string TooManyShots
        = "That's more screenshots than I can take in at once. Remove one, then send again.";
}

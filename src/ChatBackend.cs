/*
 * Gives the purpose and effort enums string forms and display text, defines a closed set of stream
 * events and the request record a backend consumes, and exposes one streaming interface for every
 * backend. Ask wraps a prompt into a one-turn Game conversation, checks the game-chat precondition
 * before streaming, then drains Stream and keeps only the Text chunks. The factory chooses between
 * the demo and proxy backends from the environment flag.
 */
using System.Text;

namespace FenneFen;

/// <summary>The chat purpose's raw name for the relay; it picks posture + rate pool.</summary>
public static class ChatPurposeExtensions
{
    extension(ChatPurpose purpose)
    {
        public string RawValue => PortKit.RawName(purpose);
    }

    public static ChatPurpose? FromRaw(string raw) => PortKit.FromRawName<ChatPurpose>(raw);
}

/// <summary>Effort tiers. Id equals the raw value.</summary>
public static class AnswerEffortExtensions
{
    extension(AnswerEffort effort)
    {
        public string RawValue => PortKit.RawName(effort);

        // Id is the raw value itself, so an Id stored elsewhere can be handed back to FromRaw.
        public string Id => effort.RawValue;
    }

    public static AnswerEffort? FromRaw(string raw) => PortKit.FromRawName<AnswerEffort>(raw);
    /// <summary>
    /// Enum.GetValues allocates a new array on every read of this property.
    /// </summary>
    public static AnswerEffort[] AllCases => Enum.GetValues<AnswerEffort>();

    extension(AnswerEffort effort)
    {
        public string Title => PortKit.Capitalized(effort.RawValue);

        // Only Low and Medium have their own copy; High and any other value take the last arm.
        public string Detail => effort switch
        {
            AnswerEffort.Low => "Thinks briefly. Fastest.",
            AnswerEffort.Medium => "Thinks it through. Room for long problems.",
            _ => "Thinks hardest. Screenshots use Medium.",
        };
    }

    /// <summary>High becomes Medium when the question carries images; everything else
    /// passes through.</summary>
    public static AnswerEffort Effective(this AnswerEffort effort, bool screenshot) =>
        effort == AnswerEffort.High && screenshot ? AnswerEffort.Medium : effort;
}

/// <summary>Chat backend event stream types. Closed variants via nested sealed records.</summary>
public abstract record ChatEvent
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so these four records are the
    /// only event kinds.
    /// </summary>
    private ChatEvent() { }

    /// <summary>One streamed content chunk.</summary>
    public sealed record Text(string Value) : ChatEvent;

    /// <summary>The high-effort allowance was used up.</summary>
    public sealed record HighEffortUsedUp : ChatEvent;

    /// <summary>The caller's remaining count.</summary>
    public sealed record Remaining(int Left) : ChatEvent;

    /// <summary>The relay declined.</summary>
    public sealed record Refused : ChatEvent;
}

/// <summary>
/// One conversation to send a backend: a system prompt plus prior turns, newest last
/// (role/content dicts). Optional screenshots ride along as JPEG bytes.
/// </summary>
public sealed record ChatConversation(
    string System,
    IReadOnlyList<IReadOnlyDictionary<string, string>> History)
{
    /// <summary>
    /// Empty by default, so a text-only conversation needs no images set.
    /// </summary>
    public IReadOnlyList<byte[]> Images { get; init; } = [];

    /// <summary>The caller's plan.</summary>
    public PremiumTier Tier { get; init; }

    /// <summary>What this asks the relay to do: the purpose picks the posture and
    /// which call-rate pool counts the price.</summary>
    public ChatPurpose Purpose { get; init; }

    /// <summary>How hard the answer thinks. Defaults to Medium.</summary>
    public AnswerEffort Effort { get; init; } = AnswerEffort.Medium;
}

/// <summary>
/// Conversation generation behind the same interface for every backend.
/// </summary>
public interface ChatBackend
{
    /// <summary>
    /// Null means available. Unless GameUnavailableReason is overridden, a non-null value here also
    /// makes Ask throw.
    /// </summary>
    string? UnavailableReason { get; }

    /// <summary>Game chat's precondition: unavailable. Defaults to UnavailableReason.</summary>
    string? GameUnavailableReason => UnavailableReason;

    /// <summary>
    /// Yields events as they arrive; Ask consumes it with await foreach and passes its token
    /// through.
    /// </summary>
    IAsyncEnumerable<ChatEvent> Stream(ChatConversation conversation,
        CancellationToken cancellationToken = default);

    /// <summary>Human copy for a failure this backend defined.</summary>
    string FriendlyMessage(Exception error);
}

public static class ChatBackendExtensions
{
    /// <summary>Sends one game prompt as a single user turn and returns the streamed text
    /// joined. Throws NotConfigured when game chat is unavailable.</summary>
    public static async Task<string> Ask(this ChatBackend backend, string prompt, string system,
        CancellationToken cancellationToken = default)
    {
        // Checks the game-specific reason, so a backend can refuse game prompts while its ordinary
        // chat still works; the reason text itself is dropped.
        if (backend.GameUnavailableReason is not null)
            throw new ProxyChatBackend.FailureException(
                ProxyChatBackend.Failure.NotConfigured);
        var text = new StringBuilder();
        // The system prompt travels separately from History; Tier stays at its default, Effort at
        // Medium and Images empty.
        var conversation = new ChatConversation(system,
            History:
            [
                new Dictionary<string, string>
                {
                    ["role"] = "user", ["content"] = prompt,
                },
            ])
        { Purpose = ChatPurpose.Game };
        await foreach (var chatEvent in backend.Stream(conversation, cancellationToken))
        {
            // HighEffortUsedUp, Remaining and Refused are skipped, so a refusal returns whatever
            // text came before it, possibly an empty string. Chunks "Hel" and "lo" join to
            // "Hello".
            if (chatEvent is ChatEvent.Text text2) text.Append(text2.Value);
        }
        return text.ToString();
    }
}

/// <summary>Demo mode picks the offline demo backend, else the proxy.</summary>
public static class ChatBackends
{
    /// <summary>
    /// Read on every access, so Current follows the environment flag at call time.
    /// </summary>
    public static bool IsDemo => AppEnvironment.IsDemo;

    /// <summary>Built fresh on each access, so a mode change applies to the next one.</summary>
    public static ChatBackend Current => IsDemo ? new DemoChatBackend() : new ProxyChatBackend();
}

/*
 * Answers every chat with the fixed Reply after an 800 ms pause, reports chat as available but
 * games as unavailable, and maps any error to the same text.
 */
using System.Runtime.CompilerServices;

namespace FenneFen;

/// <summary>
/// A stand-in reply while real models are unavailable.
/// </summary>
public sealed class DemoChatBackend : ChatBackend
{
    public const string Reply =
        "Chat is still in production.";
    
    public string? UnavailableReason => null;

    public string? GameUnavailableReason => Reply;

    public string FriendlyMessage(Exception error) => Reply;

    public async IAsyncEnumerable<ChatEvent> Stream(
        ChatConversation conversation,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A cancel during the delay ends the stream with no events. The check afterwards catches a
        // cancel that lands just as the delay completes.
        try
        {
            await Task.Delay(800, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            yield break;
        }
        if (cancellationToken.IsCancellationRequested) yield break;

        yield return new ChatEvent.Text(Reply);
    }
}

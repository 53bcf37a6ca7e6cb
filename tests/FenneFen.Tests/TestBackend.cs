using System.Runtime.CompilerServices;

namespace FenneFen.Tests;

/// <summary>A chat backend for tests: streams the reply it is given word by word, or throws the failure.</summary>
public sealed class TestBackend(string reply, Exception? failure = null) : ChatBackend
{
    public List<ChatConversation> Asked { get; } = new();
    public string? UnavailableReason => null;
    public string FriendlyMessage(Exception error) => new ProxyChatBackend().FriendlyMessage(error);

    public async IAsyncEnumerable<ChatEvent> Stream(ChatConversation conversation,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Asked.Add(conversation);
        await Task.Yield();
        if (failure is not null) throw failure;
        foreach (var word in reply.Split(' ')) yield return new ChatEvent.Text(word + " ");
    }
}

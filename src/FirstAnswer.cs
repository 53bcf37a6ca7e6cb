using System.Threading.Tasks;

namespace FenneFen;

// One small piece of the program. Give it its first finished answer.
public sealed class FirstAnswer<TValue>
{
    // More than one photo may finish. Nobody has to wait for the others.
    private readonly TaskCompletionSource<TValue> source =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Here, `Task` is the finished answer or, if nothing finishes, nothing.
    public Task<TValue> Task => source.Task;

    // One check finished. If another finished first, this one does nothing.
    public void Finish(TValue value) => source.TrySetResult(value);
}

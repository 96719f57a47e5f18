namespace SybeTix.Util;

public static class TaskTimeout
{
    // Abandoning is the point: a timeout must stop the caller's wait, which a
    // cancellation token cannot do while the work stays blocked on native code.
    public static async Task<(bool Completed, T Value)> WaitAsync<T>(Task<T> task, TimeSpan timeout)
    {
        var finished = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);
        if (finished != task)
        {
            // Observes a later fault so the abandoned task's exception is never left unobserved.
            _ = task.ContinueWith(t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
            return (false, default);
        }

        // The task has already finished, so this returns at once or rethrows its exception to the
        // caller.
        var value = await task.ConfigureAwait(false);
        return (true, value);
    }
}

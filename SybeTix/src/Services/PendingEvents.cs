using SybeTix.Data;
using SybeTix.Util;

namespace SybeTix.Services;

/// <summary>
/// Events that could not be sent when they happened wait in PendingEvents; at startup each one is
/// sent again, and one the server took leaves the queue. One that fails stays for the next start.
/// </summary>
public static class PendingEvents
{
    public static async Task<int> SendQueuedAsync(Func<PendingEventRecord, Task<bool>> send)
    {
        int sent = 0;
        try
        {
            foreach (var e in DatabaseHelper.GetPendingEvents())
            {
                if (!await send(e).ConfigureAwait(false)) continue;
                DatabaseHelper.DeletePendingEvent(e.Id);
                sent++;
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[PendingEvents] queued events not sent: {ex.Message}");
        }
        if (sent > 0) Logger.Instance.Log($"[PendingEvents] {sent} queued event(s) sent");
        return sent;
    }
}

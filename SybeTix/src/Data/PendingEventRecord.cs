/*
 * Holds one pending event's fields as plain settable properties, with no validation or behaviour
 * of its own.
 */
namespace SybeTix.Data;

public class PendingEventRecord
{
    public long Id { get; set; }
    public string EventName { get; set; }
    public int ObjectId { get; set; }
    public long CreatedAt { get; set; }
    public string ErrorCode { get; set; }
    public string ErrorDetail { get; set; }
    public string AppVersion { get; set; }
}

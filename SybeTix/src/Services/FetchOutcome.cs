namespace SybeTix.Services;

/// <summary>How a remote image fetch ended (RemoteImageCache).</summary>
public enum FetchOutcome
{
    /// <summary>The image is on disk.</summary>
    Ok,
    /// <summary>The address was not one the cache fetches.</summary>
    Rejected,
    /// <summary>The caller cancelled.</summary>
    Cancelled,
    /// <summary>The server answered that the image is not there.</summary>
    Gone,
    /// <summary>The server answered with a failure.</summary>
    FetchFailed,
    /// <summary>No answer: the connection failed or timed out.</summary>
    TransportFailure
}

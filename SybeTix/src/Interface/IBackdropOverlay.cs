namespace SybeTix.Interface
{
    /// <summary>
    /// An overlay with a blurred backdrop; CaptureBackdrop takes the snapshot of what lies behind
    /// it (see OverlayBackdrop).
    /// </summary>
    public interface IBackdropOverlay
    {
        void CaptureBackdrop();
    }
}

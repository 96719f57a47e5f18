namespace SybeTix.Services;

/// <summary>What kind of volume a drive is.</summary>
public enum DiskKind
{
    System,
    Fixed,
    Card,
    Usb,
    Removable
}

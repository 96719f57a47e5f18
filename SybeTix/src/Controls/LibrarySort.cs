namespace SybeTix.Controls
{
    /// <summary>
    /// Title order of the merged library list; AZ is the default.
    /// </summary>
    public enum LibrarySort
    {
        AZ,
        ZA
    }
}

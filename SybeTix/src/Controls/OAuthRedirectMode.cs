namespace SybeTix.Controls
{
    /// <summary>
    /// What the sign-in overlay does when a navigation matches the redirect: CancelOnMatch stops it
    /// and hands the URI back; ReadPageOnCompletion lets the callback page load and reads it.
    /// </summary>
    public enum OAuthRedirectMode
    {
        CancelOnMatch,
        ReadPageOnCompletion
    }
}

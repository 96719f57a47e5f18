namespace SybeTix.Theming;

/// <summary>Where a theme was discovered: shipped with the app or added by the user.</summary>
public enum ThemeSource
{
    BuiltIn,
    User
}

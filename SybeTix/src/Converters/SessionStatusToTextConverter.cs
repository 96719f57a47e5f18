using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SybeTix.Controls;
using SybeTix.Localization;
using BRITEZA.PlatformControl.Auth;

namespace SybeTix.Converters;

/// <summary>
/// Maps the Accounts-tab sign-in state onto the Connection line's center text: an empty
/// string hides it while the session is up, so the slot only speaks up when it has something to say.
/// </summary>
public sealed class SessionStatusToTextConverter : IValueConverter
{
    /// <inheritdoc />
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        => value is SessionStatus status
            ? status switch
            {
                SessionStatus.Reconnecting => LocalizationManager.GetString("account_status_reconnecting"),
                SessionStatus.SignedIn => string.Empty,
                _ => LocalizationManager.GetString("account_status_signed_out"),
            }
            : string.Empty;

    /// <inheritdoc />
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Tile badge visibility from two values in one multi-binding: an optional bool flag and a bool
/// eligibility; GameTileBadge decides whether the badge shows.
/// </summary>
public sealed class UpdateBadgeVisibilityConverter : IMultiValueConverter
{
    /// <inheritdoc />
    public object Convert(object?[]? values, Type targetType, object? parameter, CultureInfo? culture)
    {
        // flag stays null when the first value is missing or not a bool, so GameTileBadge can tell
        // "unknown" apart from false. eligible is true only when a second value exists and is
        // true.
        bool? flag = values is { Length: > 0 } && values[0] is bool b ? b : null;
        bool eligible = values is { Length: > 1 } && values[1] is bool e && e;
        // Any visibility other than Visible is given as Collapsed, so a hidden badge takes up no
        // space in the tile.
        return GameTileBadge.Visible(flag, eligible) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <inheritdoc />
    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo? culture)
        => throw new NotSupportedException();
}

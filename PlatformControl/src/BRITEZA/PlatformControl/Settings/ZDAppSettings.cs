using System;

namespace BRITEZA.PlatformControl.Settings;
/// <summary>
/// Global access to the app settings.
/// </summary>
public static class ZDAppSettings
{

    private static IAppSettings? _current;
    private static Action? _loadAction;
    private static Action<IAppSettings>? _setAction;
    private static Action? _saveAction;
    private static Func<IAppSettings>? _provider;
    /// <summary>
    /// Configura la referencia global de settings desde AppSettingsService.
    /// </summary>
    public static void Set(IAppSettings settings)
        => _current = settings ?? throw new ArgumentNullException(nameof(settings));
    /// <summary>
    /// Registra un proveedor dinámico de settings. Mientras se mantenga un
    /// proveedor registrado la referencia deja de ser estática.
    /// </summary>
    public static void SetProvider(Func<IAppSettings> provider)
        => _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    /// <summary>
    /// Registers load/set/save delegates that operate on the dynamic
    /// `AppSettingsService` instance.
    /// </summary>
    public static void SetActions(Action load, Action<IAppSettings> set, Action save)
    {
        // The assignments run in order, so a null set or save argument throws after the earlier
        // delegates have already been replaced.
        _loadAction = load ?? throw new ArgumentNullException(nameof(load));
        _setAction = set ?? throw new ArgumentNullException(nameof(set));
        _saveAction = save ?? throw new ArgumentNullException(nameof(save));
    }
    /// <summary>
    /// Gets the current settings.
    /// </summary>
    public static IAppSettings Settings
    {
        get
        {
            // A registered provider wins over the static reference on every read. The static
            // reference is used only when there is no provider or the provider returns null.
            var result = _provider?.Invoke() ?? _current;
            // Thrown until Set or SetProvider has been called. Callers reading settings at startup
            // must run after registration.
            if (result is null) throw new InvalidOperationException("BRITEZA AppSettings Not configured");
            return result;
        }
    }


    /// <summary>
    /// Loads the settings.
    /// </summary>
    public static void Load() => (_loadAction ?? throw new InvalidOperationException("Load not configured")).Invoke();
    /// <summary>
    /// Establece settings.
    /// </summary>
    public static void SetSettings(IAppSettings _newSettings)
    {
        if (_setAction == null) throw new InvalidOperationException("Set not configured");
        // The call is delegated, so this does not update _current. The value Settings returns
        // afterwards depends on the registered provider.
        _setAction.Invoke(_newSettings);
    }
    /// <summary>
    /// Persists the settings.
    /// </summary>
    public static void Save() => (_saveAction ?? throw new InvalidOperationException("Save not configured")).Invoke();
}

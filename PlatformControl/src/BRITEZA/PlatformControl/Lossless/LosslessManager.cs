using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using BRITEZA.PlatformControl.Logging;
using BRITEZA.PlatformControl.Models;
using BRITEZA.PlatformControl.Steam;
using BRITEZA.PlatformControl.Util;
using Microsoft.Win32;

namespace BRITEZA.PlatformControl.Lossless;

/// <summary>
/// Frame generation through the user's own copy of Lossless Scaling (Steam app 993090). The
/// manager finds the copy, checks its engine file against the signature list
/// (%LOCALAPPDATA%\ObdaVel\lossless_signatures.json, the API's envelope: signatures + revoked)
/// and only then loads the engine; an unverified build is never configured. The engine itself is
/// Lossless Scaling's own code, a host program that is not part of this build: once everything
/// else passes, its start reports init_failed and the game runs unscaled (see README).
/// </summary>
public static class LosslessManager
{
    private const string Tag = "[LosslessManager]";
    private const long SteamAppId = 993090;
    private const string EngineFile = "Lossless.dll";
    private const string AppProcessName = "LosslessScaling";
    private const int MinWindowsBuild = 19041;   // Windows 10 version 2004

    private static readonly object _gate = new();
    private static string? _installDir;
    private static string? _engineSha256;
    private static bool? _initOk;
    private static string? _lastError;
    private static long _callbacks;
    private static bool _capturing;

    /// <summary>Finds and verifies the copy and starts the engine once; true when it runs.</summary>
    public static bool EnsureInitialized()
    {
        lock (_gate)
        {
            if (_initOk.HasValue) return _initOk.Value;
            var found = Probe();
            if (!found.IsAvailable)
            {
                PlatformLog.Log($"{Tag} not initialized: {found.Reason}");
                return false;   // retried on the next call: the user may install or close the app meanwhile
            }
            PlatformLog.LogError($"{Tag} engine from '{_installDir}' (sha256 {_engineSha256}) verified, but this build carries no binding to Lossless Scaling's engine");
            _lastError = "INIT_FAILED";
            _initOk = false;
            return false;
        }
    }

    public static LosslessAvailability GetAvailability()
    {
        lock (_gate) return Probe();
    }

    public static LosslessScalingState GetState()
    {
        lock (_gate) return new LosslessScalingState { CallbackCount = _callbacks, LastErrorName = _lastError };
    }

    public static LosslessSchemaDocument GetSchema() => LosslessSchemaDocument.Current;

    /// <summary>Starts scaling the window; false when the engine is not running.</summary>
    public static bool StartFor(nint hwnd, LosslessScalingSettings config)
    {
        // The engine would take the window here; without it nothing starts.
        EnsureInitialized();
        return false;
    }

    public static LosslessRestartResult RestartFor(nint hwnd, LosslessScalingSettings config)
    {
        bool stopped = Stop();
        int before = GetEngineOutputWindowCount();
        long callbacks = GetState().CallbackCount;
        bool started = StartFor(hwnd, config);
        return LosslessRules.Restart(stopped, started, GetState().CallbackCount > callbacks, before, GetEngineOutputWindowCount());
    }

    /// <summary>Stops the session; true when nothing is scaling afterwards.</summary>
    public static bool Stop() => true;

    /// <summary>Hands a new configuration to the running session.</summary>
    public static LosslessReapplyResult ReapplyPending(LosslessScalingSettings config) => LosslessReapplyResult.NotRunning;

    /// <summary>Marks a measured game session; engine disruptions inside it are the caller's to count.</summary>
    public static void BeginCapture() { lock (_gate) _capturing = true; }

    public static void EndCapture() { lock (_gate) _capturing = false; }

    /// <summary>The engine's output windows now open; 0 while no engine runs.</summary>
    public static int GetEngineOutputWindowCount() => 0;

    private static LosslessAvailability Probe()
    {
        bool windowsOk = Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Build >= MinWindowsBuild;
        _installDir ??= FindInstallDir();
        string? engine = _installDir == null ? null : Path.Combine(_installDir, EngineFile);
        bool installed = engine != null && File.Exists(engine);
        bool verified = false;
        if (installed)
        {
            try
            {
                _engineSha256 ??= Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(engine!)));
                var list = ReadSignatures();
                verified = LosslessSignatures.IsVerified(list?.Signatures, list?.Revoked, _engineSha256);
            }
            catch (Exception e)
            {
                PlatformLog.LogError($"{Tag} signature check failed: {e.GetType().Name}: {e.Message}");
            }
        }
        var running = Process.GetProcessesByName(AppProcessName);
        bool external = running.Length > 0;
        foreach (var p in running) p.Dispose();
        return LosslessRules.Availability(windowsOk, installed, verified, external, _initOk);
    }

    private static string? FindInstallDir()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (key?.GetValue("SteamPath") is not string steam) return null;
            return SteamGameLocator.TryGetGameDir(steam.Replace('/', '\\'), SteamAppId);
        }
        catch (Exception e)
        {
            PlatformLog.LogError($"{Tag} Steam library unreadable: {e.Message}");
            return null;
        }
    }

    private sealed class SignatureList
    {
        [System.Text.Json.Serialization.JsonPropertyName("signatures")] public List<LosslessSignatureEntry>? Signatures { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("revoked")] public List<string>? Revoked { get; set; }
    }

    private static SignatureList? ReadSignatures()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaVel", "lossless_signatures.json");
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<SignatureList>(File.ReadAllText(path), ZDJson.Options);
    }
}

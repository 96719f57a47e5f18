using System;
using System.Text.Json;

namespace SybeTix.Util;

// A point the page will accept as a click.
public readonly record struct WebAppClickPoint(double X, double Y, double DevicePixelRatio, string Tag)
{
    /// <summary>
    /// The same point in WebView2's DEVICE pixels, which differ from the CSS pixels the
    /// page reports by the device pixel ratio.
    /// </summary>
    public int DeviceX => (int)Math.Round(X * DevicePixelRatio);
    /// <summary>
    /// Example: Y=300 at ratio 1.5 gives 450. Rounding is to even, so 0.5 gives 0.
    /// </summary>
    public int DeviceY => (int)Math.Round(Y * DevicePixelRatio);
}

public static class WebAppGamepadFocus
{
    public const string CloudAppType      = "cloud";
    public const string RemotePlayAppType = "remoteplay";

    // Only a BUILT-IN panel is worth poking: those load one of our own pages, whose
    // layout we know. A saved URL is whatever the user pointed us at.
    public static bool AppliesTo(string? appType, bool isBuiltIn) =>
        isBuiltIn && (
            string.Equals(appType, CloudAppType,      StringComparison.OrdinalIgnoreCase) ||
            string.Equals(appType, RemotePlayAppType, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Samples points from the centre outward and returns the first one that does not lie on or
    /// inside an interactive element, so clicking it will not trigger anything. If every sample
    /// hits a control, or nothing, it falls back to the exact centre and tags it 'centre-fallback'.
    /// </summary>
    public const string SafePointScript = """
        (() => {
          const w = window.innerWidth, h = window.innerHeight;
          const actionable = 'a,button,input,select,textarea,[role="button"],[role="link"],[onclick],[tabindex]:not([tabindex="-1"])';
          const points = [[0.5,0.5],[0.5,0.35],[0.5,0.65],[0.3,0.5],[0.7,0.5],[0.5,0.22],[0.5,0.78]];
          for (const [fx, fy] of points) {
            const x = Math.round(w * fx), y = Math.round(h * fy);
            const el = document.elementFromPoint(x, y);
            if (!el) continue;
            if (el.closest && el.closest(actionable)) continue;
            return JSON.stringify({ x, y, dpr: window.devicePixelRatio || 1, tag: el.tagName });
          }
          return JSON.stringify({ x: Math.round(w / 2), y: Math.round(h / 2),
                                  dpr: window.devicePixelRatio || 1, tag: 'centre-fallback' });
        })()
        """;

    // Make the page the focused window, so gamepad events reach it.
    public const string FocusPageScript = """
        (() => { try { window.focus(); if (document.body && document.body.focus) document.body.focus(); return document.hasFocus(); } catch (e) { return false; } })()
        """;

    /// <summary>
    /// Caught errors come back as {error}, which DescribeProbe reports. At most two pad ids are
    /// included to keep the reply short.
    /// </summary>
    public const string GamepadProbeScript = """
        (() => {
          try {
            const pads = navigator.getGamepads ? [...navigator.getGamepads()].filter(Boolean) : [];
            return JSON.stringify({
              api: typeof navigator.getGamepads === 'function',
              pads: pads.length,
              ids: pads.map(p => p.id).slice(0, 2),
              focused: document.hasFocus(),
              active: document.activeElement ? document.activeElement.tagName : null
            });
          } catch (e) { return JSON.stringify({ error: String(e) }); }
        })()
        """;

    // ExecuteScriptAsync hands back the LITERAL TEXT of a returned JSON string, so the
    // quotes are escaped: "{\"x\":228,...}". Back to one level of JSON and out of the
    // string. Anything short of that yields no point.
    public static WebAppClickPoint? ParsePoint(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            string text = json.Trim();
            // Unwrapping happens only when the text starts with a quote. An already plain object
            // is parsed as it is.
            if (text.StartsWith("\"", StringComparison.Ordinal))
                text = JsonSerializer.Deserialize<string>(text) ?? string.Empty;
            // The script itself can return a JSON null, which appears here as the literal text
            // null.
            if (string.IsNullOrWhiteSpace(text) || text == "null") return null;

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("x", out var xEl) || !root.TryGetProperty("y", out var yEl)) return null;
            if (xEl.ValueKind != JsonValueKind.Number || yEl.ValueKind != JsonValueKind.Number) return null;

            // A missing, zero or negative ratio becomes 1, so the device coordinates stay equal to
            // the CSS ones.
            double dpr = root.TryGetProperty("dpr", out var d) && d.ValueKind == JsonValueKind.Number && d.GetDouble() > 0
                ? d.GetDouble() : 1.0;
            string tag = root.TryGetProperty("tag", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() ?? "?" : "?";

            double x = xEl.GetDouble(), y = yEl.GetDouble();
            // Negative coordinates are rejected because Click would refuse them anyway.
            if (x < 0 || y < 0) return null;
            return new WebAppClickPoint(x, y, dpr, tag);
        }
        catch { return null; }
    }

    public static string DescribeProbe(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return "the page did not answer";
        try
        {
            string text = json.Trim();
            if (text.StartsWith("\"", StringComparison.Ordinal))
                text = JsonSerializer.Deserialize<string>(text) ?? string.Empty;
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var err)) return "the page threw: " + err.GetString();
            // A missing or non-numeric pads value is reported as -1, which is distinct from a real
            // count of 0. A non-integral number throws and falls through to the unreadable
            // message.
            int pads = root.TryGetProperty("pads", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : -1;
            // Only a JSON true counts. A missing or malformed value reads as false.
            bool focused = root.TryGetProperty("focused", out var f) && f.ValueKind == JsonValueKind.True;
            string active = root.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.String
                ? a.GetString() ?? "?" : "?";
            return $"getGamepads reports {pads} pad(s), document.hasFocus={focused.ToString().ToLowerInvariant()}, activeElement={active}";
        }
        catch { return "the page answered something unreadable"; }
    }
}

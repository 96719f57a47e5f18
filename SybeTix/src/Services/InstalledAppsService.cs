using System.IO;
using System.Security.Cryptography;
using System.Text;
using SybeTix.Util;

namespace SybeTix.Services;

/// <summary>
/// The programs installed on this device, as the Start menu lists them: desktop programs from the
/// Start menu shortcuts (user and all users) and Store apps from the packages registered for the
/// user. The Add App and Add Game overlays list them; icons are extracted on demand into the icon
/// cache.
/// </summary>
public static class InstalledAppsService
{
    public sealed class InstalledAppInfo
    {
        public string DisplayName { get; init; }
        public bool IsUwp { get; init; }
        /// <summary>Store apps only; null for desktop programs.</summary>
        public string Aumid { get; init; }
        /// <summary>The .exe a desktop program runs; null for Store apps.</summary>
        public string TargetPath { get; init; }
        /// <summary>The exe path, or <c>shell:AppsFolder\{Aumid}</c> for a Store app (AppLauncher's form).</summary>
        public string LaunchTarget { get; init; }
        public string Arguments { get; init; }
        /// <summary>File name (without .png) of the icon in the icon cache.</summary>
        public string IconCacheKey { get; init; }
    }

    public sealed class ShortcutTarget
    {
        public string TargetPath { get; init; }
        public string Arguments { get; init; } = string.Empty;
    }

    /// <summary>
    /// Desktop programs first (one per target exe), then Store apps (one per app entry). Entries that
    /// can't be read are skipped.
    /// </summary>
    public static Task<List<InstalledAppInfo>> EnumerateAsync() => Task.Run(() =>
    {
        var apps = new List<InstalledAppInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                                     Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
            IEnumerable<string> links;
            try { links = Directory.GetFiles(root, "*.lnk", SearchOption.AllDirectories); }
            catch (Exception ex) { Logger.Instance.LogError($"[InstalledApps] Start menu read failed ({root}): {ex.Message}"); continue; }
            foreach (var link in links)
            {
                var target = Resolve(link);
                if (target == null || !seen.Add(target.TargetPath + "|" + target.Arguments)) continue;
                apps.Add(new InstalledAppInfo
                {
                    DisplayName = Path.GetFileNameWithoutExtension(link),
                    TargetPath = target.TargetPath,
                    LaunchTarget = target.TargetPath,
                    Arguments = target.Arguments,
                    IconCacheKey = Key(target.TargetPath)
                });
            }
        }

        try
        {
            foreach (var package in new Windows.Management.Deployment.PackageManager().FindPackagesForUser(string.Empty))
            {
                try
                {
                    if (package.IsFramework || package.IsResourcePackage) continue;
                    foreach (var entry in package.GetAppListEntries())
                    {
                        string aumid = entry.AppUserModelId;
                        if (string.IsNullOrEmpty(aumid) || !seen.Add(aumid)) continue;
                        apps.Add(new InstalledAppInfo
                        {
                            DisplayName = entry.DisplayInfo.DisplayName,
                            IsUwp = true,
                            Aumid = aumid,
                            LaunchTarget = @"shell:AppsFolder\" + aumid,
                            IconCacheKey = Key(aumid)
                        });
                    }
                }
                catch (Exception ex) { Logger.Instance.LogError($"[InstalledApps] Package skipped: {ex.Message}"); }
            }
        }
        catch (Exception ex) { Logger.Instance.LogError($"[InstalledApps] Store apps not listed: {ex.Message}"); }

        return apps;
    });

    /// <summary>
    /// The app's icon as a PNG of <paramref name="size"/> pixels in the icon cache (extracted once);
    /// null when it has none.
    /// </summary>
    public static Task<string> GetIconPngAsync(InstalledAppInfo info, int size) => Task.Run(async () =>
    {
        string path = Path.Combine(AppPaths.IconCacheDir, info.IconCacheKey + ".png");
        if (File.Exists(path)) return path;
        if (info.IsUwp)
        {
            var package = new Windows.Management.Deployment.PackageManager().FindPackagesForUser(string.Empty)
                .FirstOrDefault(p => info.Aumid.StartsWith(p.Id.FamilyName + "!", StringComparison.OrdinalIgnoreCase));
            var entry = package?.GetAppListEntries().FirstOrDefault(e => e.AppUserModelId == info.Aumid);
            if (entry == null) return null;
            var logo = entry.DisplayInfo.GetLogo(new Windows.Foundation.Size(size, size));
            using var stream = (await logo.OpenReadAsync()).AsStreamForRead();
            using var file = File.Create(path);
            await stream.CopyToAsync(file);
            return path;
        }
        if (!File.Exists(info.TargetPath)) return null;
        using var icon = System.Drawing.Icon.ExtractAssociatedIcon(info.TargetPath);
        if (icon == null) return null;
        using var small = icon.ToBitmap();
        using var bitmap = new System.Drawing.Bitmap(small, size, size);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    });

    /// <summary>The .exe a shortcut points at, with its arguments; null when it points at anything else.</summary>
    public static Task<ShortcutTarget> ResolveShortcutAsync(string lnkPath) => Task.Run(() => Resolve(lnkPath));

    private static ShortcutTarget Resolve(string lnkPath)
    {
        try
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = shell.CreateShortcut(lnkPath);
            string target = link.TargetPath;
            if (string.IsNullOrEmpty(target) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
            return new ShortcutTarget { TargetPath = target, Arguments = (string)link.Arguments ?? string.Empty };
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[InstalledApps] Shortcut not read ({lnkPath}): {ex.Message}");
            return null;
        }
    }

    private static string Key(string source) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source.ToLowerInvariant()))).Substring(0, 16).ToLowerInvariant();
}

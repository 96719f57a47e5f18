/*
 * A settable property bag for a game manifest, holding names, install location, launch executable
 * and command, icon, category and compatible-app lists, and a technical type, with no behavior of
 * its own.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace SybeTix.Services;

public class EpicGameManifest
{
    public string DisplayName { get; set; }
    public string AppName { get; set; }
    public string InstallLocation { get; set; }
    public string LaunchExecutable { get; set; }
    public string LaunchCommand { get; set; }
    public string Icon { get; set; }
    public List<string> AppCategories { get; set; }
    public List<string> CompatibleApps { get; set; }
    public string TechnicalType { get; set; }
}

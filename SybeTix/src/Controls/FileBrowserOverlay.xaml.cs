/*
 * Lists the local drives and folders and hands a chosen file to the caller. ShowRoot builds the
 * top list and ShowFolder a folder's listing; both go through SetEntries, which puts the selection
 * back on the first row. Activate sends a drive or folder to ShowFolder, the ".." row to GoUp and
 * a file to OnFileSelected. Controller input arrives through MoveFocus and HandleAction.
 * HandleAction runs whatever GetAvailableActions offers for that button, so the buttons and their
 * labels come from one place. While _busy is set, listing, moving and acting all stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Navigation;
using SybeTix.Util;

namespace SybeTix.Controls
{
    /// <summary>
    /// Controller-driven file picker over the local drives (FileBrowserPanel.xaml.cs holds its row
    /// type). It opens on the list of drives and the extra locations; folders open, files whose
    /// extension is in the list are handed to OnFileSelected. The overlay never closes on a pick:
    /// the caller closes it, or keeps it open with SetBusy while it uses the file.
    /// </summary>
    public partial class FileBrowserOverlay : UserControl, INavigationZone
    {
        /// <summary>Longest folder listing shown; the rest is summed up in one Truncated row.</summary>
        private const int MaxEntries = 500;

        /// <summary>
        /// Gets the full path of the picked file. It can fire more than once while the overlay
        /// stays open.
        /// </summary>
        public Action<string> OnFileSelected { get; set; }

        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();
        public IVistaNavegable Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }

        /// <summary>
        /// Matched against FileInfo.Extension, which includes the leading dot, so entries look like
        /// ".png". An empty set lets every non-hidden file through.
        /// </summary>
        private readonly HashSet<string> _extensions;
        /// <summary>
        /// Key is looked up for the row's name, and Fallback is shown when the lookup gives null. A
        /// Path that does not exist is left out of the root list.
        /// </summary>
        private readonly (string Key, string Fallback, string Path)[] _extraLocations;
        private readonly bool _isPickerMode;
        private List<FileBrowserEntry> _entries = new List<FileBrowserEntry>();
        /// <summary>
        /// Null while the root list is showing; GoUp and Back use this to tell the root apart from
        /// a folder.
        /// </summary>
        private string _currentFolder;
        /// <summary>
        /// Index into _entries of the selected row; each new listing resets it to 0.
        /// </summary>
        private int _currentIndex;
        private bool _busy;

        public FileBrowserOverlay(string[] extensions, string titleKey, bool isPickerMode = false,
            (string Key, string Fallback, string Path)[] extraLocations = null, bool showSettingsHint = false)
        {
            InitializeComponent();
            // A null list becomes an empty set, which shows all files.
            _extensions = new HashSet<string>(extensions ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _extraLocations = extraLocations ?? Array.Empty<(string, string, string)>();
            _isPickerMode = isPickerMode;
            // With no translation, the key itself is shown as the title.
            titleText.Text = LocalizationManager.GetString(titleKey) ?? titleKey;
            if (showSettingsHint)
            {
                hintText.Text = LocalizationManager.GetString("filebrowser_settings_hint")
                                ?? "The image is copied into ObdaVel; the file you pick is left where it is.";
                hintText.Visibility = Visibility.Visible;
            }
            // Fills the list before the control is loaded; UpdateSelection only refreshes the
            // action bar once IsLoaded is true.
            ShowRoot();
        }

        /// <summary>While busy the list is dimmed and input and actions are ignored.</summary>
        public void SetBusy(bool busy)
        {
            _busy = busy;
            busyLayer.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // The action bar is asked again, since GetAvailableActions offers nothing while busy.
            if (IsLoaded) NavigationManager.Instance.RefreshActions();
        }

        // ---- Listing ----

        private void ShowRoot()
        {
            _currentFolder = null;
            var entries = new List<FileBrowserEntry>();
            // Extra locations come first, in the order given, above the drives.
            foreach (var (key, fallback, path) in _extraLocations)
            {
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                    entries.Add(new FileBrowserEntry { Name = LocalizationManager.GetString(key) ?? fallback, FullPath = path, Kind = FileBrowserEntryKind.Folder });
            }
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // A drive that is not ready is left out, since reading its label or root would
                    // throw.
                    if (!drive.IsReady) continue;
                    // A drive "D:\" labelled "Games" shows as "Games (D:)"; with no label it shows
                    // as "D:\".
                    string label = string.IsNullOrEmpty(drive.VolumeLabel) ? drive.Name : $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})";
                    entries.Add(new FileBrowserEntry
                    {
                        Name = label,
                        FullPath = drive.RootDirectory.FullName,
                        Kind = FileBrowserEntryKind.Drive,
                        IsRemovableDrive = drive.DriveType == DriveType.Removable
                    });
                }
                catch (Exception ex)
                {
                    // One drive that throws is logged and skipped, so the others are still listed.
                    Logger.Instance.Log($"[FileBrowserOverlay] drive {drive.Name} skipped: {ex.Message}");
                }
            }
            pathText.Text = string.Empty;
            SetEntries(entries);
        }

        private void ShowFolder(string folder)
        {
            // The ".." row comes first even when the folder can't be read. Activating it goes
            // through GoUp, which works out the parent again.
            var entries = new List<FileBrowserEntry>
            {
                new FileBrowserEntry { Name = "..", FullPath = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)) ?? string.Empty, Kind = FileBrowserEntryKind.Parent }
            };
            try
            {
                var dir = new DirectoryInfo(folder);
                // Hidden and system folders are dropped, but only hidden files are. Folders and
                // files are each sorted by name, ignoring case in the current culture.
                var folders = dir.EnumerateDirectories()
                    .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                    .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(d => new FileBrowserEntry { Name = d.Name, FullPath = d.FullName, Kind = FileBrowserEntryKind.Folder });
                var files = dir.EnumerateFiles()
                    .Where(f => (f.Attributes & FileAttributes.Hidden) == 0 && (_extensions.Count == 0 || _extensions.Contains(f.Extension)))
                    .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(f => new FileBrowserEntry { Name = f.Name, FullPath = f.FullName, Kind = FileBrowserEntryKind.File });
                // Folders come before files, so a folder with many subfolders can push its files
                // past the cap. With 620 rows, 500 are shown plus "… 120 more not shown".
                var all = folders.Concat(files).ToList();
                entries.AddRange(all.Take(MaxEntries));
                if (all.Count > MaxEntries)
                    entries.Add(new FileBrowserEntry
                    {
                        Name = string.Format(LocalizationManager.GetString("filebrowser_truncated") ?? "… {0} more not shown", all.Count - MaxEntries),
                        Kind = FileBrowserEntryKind.Truncated
                    });
            }
            catch (Exception ex)
            {
                // A folder that can't be read stays listed with only its parent row.
                Logger.Instance.Log($"[FileBrowserOverlay] '{folder}' not listed: {ex.Message}");
            }
            // Set even when the listing failed, so Back and GoUp still start from this folder.
            _currentFolder = folder;
            pathText.Text = folder;
            SetEntries(entries);
        }

        private void SetEntries(List<FileBrowserEntry> entries)
        {
            _entries = entries;
            // A new list each time, so the old rows' IsSelected flags no longer matter.
            entryList.ItemsSource = _entries;
            _currentIndex = 0;
            if (_entries.Count > 0) UpdateSelection(0);
        }

        private void UpdateSelection(int index)
        {
            if (_entries.Count == 0) return;
            if (_currentIndex >= 0 && _currentIndex < _entries.Count) _entries[_currentIndex].IsSelected = false;
            // Out-of-range requests land on an end row: index 7 in a 5-row list selects row 4.
            _currentIndex = Math.Clamp(index, 0, _entries.Count - 1);
            _entries[_currentIndex].IsSelected = true;
            entryList.ScrollIntoView(_entries[_currentIndex]);
            // The A label depends on the row's kind (Open or Select), so the action bar is
            // rebuilt.
            if (IsLoaded) NavigationManager.Instance.RefreshActions();
        }

        private void Activate(FileBrowserEntry entry)
        {
            // Input while busy, a null row, or a row whose IsSelectable is false does nothing.
            if (_busy || entry == null || !entry.IsSelectable) return;
            switch (entry.Kind)
            {
                case FileBrowserEntryKind.Parent:
                    GoUp();
                    break;
                case FileBrowserEntryKind.Folder:
                case FileBrowserEntryKind.Drive:
                    ShowFolder(entry.FullPath);
                    break;
                case FileBrowserEntryKind.File:
                    Logger.Instance.Log($"[FileBrowserOverlay] picked '{entry.FullPath}' picker:{_isPickerMode}");
                    // The overlay is not closed here; the caller closes it or calls SetBusy.
                    OnFileSelected?.Invoke(entry.FullPath);
                    break;
            }
        }

        /// <summary>Up one folder; from a drive root or an extra location, back to the root list.</summary>
        private void GoUp()
        {
            if (_currentFolder == null) return;
            // "C:\Games\X" gives "C:\Games". "C:\" trims to "C:", which has no parent, so the root
            // list is shown again.
            string parent = Path.GetDirectoryName(_currentFolder.TrimEnd(Path.DirectorySeparatorChar));
            // An extra location acts as its own root, so leaving it returns to the root list
            // rather than to its real parent folder.
            bool isExtraRoot = _extraLocations.Any(l => string.Equals(l.Path, _currentFolder, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(parent) || isExtraRoot) ShowRoot();
            else ShowFolder(parent);
        }

        private void Back()
        {
            if (_busy) return;
            // At the root list, B closes the whole overlay.
            if (_currentFolder != null) GoUp();
            else MainWindow.Instance.HideOverlay();
        }

        // ---- INavigationZone ----

        public void FocusFirst() => UpdateSelection(_currentIndex);

        public void ClearSelection()
        {
            // Only the flags are cleared; _currentIndex is kept, so FocusFirst comes back to the
            // same row.
            foreach (var entry in _entries) entry.IsSelected = false;
        }

        public bool MoveFocus(Direction direction)
        {
            // Answers true without moving while busy.
            if (_busy) return true;
            int step = direction == Direction.Up ? -1 : direction == Direction.Down ? 1 : 0;
            // Only Up and Down move within the list; Left and Right return false.
            if (step == 0) return false;
            // Truncated rows are skipped; the list stops at both ends.
            for (int i = _currentIndex + step; i >= 0 && i < _entries.Count; i += step)
            {
                if (!_entries[i].IsSelectable) continue;
                UpdateSelection(i);
                return true;
            }
            // At either end the answer is still true, though the row stays where it is.
            return true;
        }

        public List<ContextualAction> GetAvailableActions()
        {
            if (_busy) return new List<ContextualAction>();
            var actions = new List<ContextualAction>
            {
                new ContextualAction { InputButton = UIAction.B, Label = LocalizationManager.GetString("back") ?? "Back", Callback = Back }
            };
            // Captured here, so the A callback acts on this row even if the selection moves before
            // it runs.
            var current = _currentIndex >= 0 && _currentIndex < _entries.Count ? _entries[_currentIndex] : null;
            if (current != null && current.IsSelectable)
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.A,
                    Label = current.Kind == FileBrowserEntryKind.File
                        ? LocalizationManager.GetString("select") ?? "Select"
                        : LocalizationManager.GetString("open") ?? "Open",
                    Callback = () => Activate(current)
                });
            return actions;
        }

        public void HandleAction(UIAction inputButton)
        {
            // The action list is built afresh, so a button with no current action, such as A with
            // no selectable row, does nothing.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        private void Row_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click selects the row and acts on it in one step, so one click opens a folder or
            // picks a file.
            if (_busy || sender is not FrameworkElement { DataContext: FileBrowserEntry entry }) return;
            int index = _entries.IndexOf(entry);
            if (index < 0 || !entry.IsSelectable) return;
            UpdateSelection(index);
            Activate(entry);
        }
    }
}

using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BRITEZA.PlatformControl.Performance;
using BRITEZA.PlatformControl.Processor;
using BRITEZA.PlatformControl.Settings.Profiles;
using SybeTix.Controls;
using SybeTix.Data;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Util;

namespace SybeTix.Services;

/// <summary>The ObdaVel TDP step-up prompt: when TDP reads as unavailable purely because the library's driver is missing.</summary>
public static class PawnIOTdpNotice
{
    private const string Tag = "[PawnIOTdp]";
    /// <summary>
    /// Upper bound on waiting for the processor controller; after it the checks run anyway.
    /// </summary>
    private static readonly TimeSpan ControllerWait = TimeSpan.FromSeconds(30);

    /// <summary>Dismissal flag, stored as 0 when the user skips the dialog.</summary>
    public const string DismissKey = "PawnIOTdpInstall";

    /// <summary>
    /// Never reset, so at most one PawnIO dialog appears per process, whichever check claims it
    /// first.
    /// </summary>
    private static int _dialogClaimed;
    /// <summary>
    /// The open TDP dialog, used so ShowDialog does not stack a second one; cleared when an option
    /// is picked.
    /// </summary>
    private static MessageBoxOverlay? _openDialog;
    /// <summary>
    /// Makes the startup check run once; later calls return false without checking.
    /// </summary>
    private static int _startupChecked;

    /// <summary>First caller of a launch may show its dialog; later callers get false. A launch shows at most one PawnIO dialog, so
    /// when the startup check and the enable-linked check race, the request that came later simply shows no dialog.</summary>
    public static bool TryClaimDialog(string which)
    {
        // Exchange hands the previous value back, so exactly one caller sees 0.
        bool claimed = Interlocked.Exchange(ref _dialogClaimed, 1) == 0;
        if (!claimed)
            Logger.Instance.Log($"{Tag} {which} dialog not shown: a PawnIO dialog was already shown this launch");

        return claimed;
    }

    /// <summary>Boot check: refresh the assessment and, when TDP is unavailable on ControlTDP alone, run the decision matrix.
    /// Returns true when the dialog was shown (the caller uses that to skip the generic PawnIO-required flow).</summary>
    public static async Task<bool> CheckAtStartupAsync()
    {
        if (Interlocked.Exchange(ref _startupChecked, 1) != 0)
            return false;

        try
        {
            await WaitForControllerAsync("startup");

            if (!TdpDriverRequirement.RequiresPawnIO)
            {
                Logger.Instance.Log($"{Tag} requires=false branch=a");
                return false;
            }

            bool installerInstalled = PawnIOInstaller.IsInstalled();
            string branch = installerInstalled ? "b" : "c";

            // Installer installed but possibly stopped: start it before reading the assessment.
            if (installerInstalled)
            {
                // The start result is only logged; the assessment is read either way.
                bool started = await PawnIOInstaller.TryStartServiceAsync();
                Logger.Instance.Log($"{Tag} branch=b service running:{started}");
            }

            // Read the live assessment off the UI thread.
            var (state, reason) = await RefreshOffUiAsync();
            LogIfDetectionDisagrees(installerInstalled, state);

            bool controlTdp = ProfileRuntime.Global.ControlTDP;
            int? dismissed = DatabaseHelper.GetAppSetting(DismissKey);
            // A never-stored setting (null) counts as not dismissed; only a stored 0 suppresses. A
            // failed refresh (null state) never shows the dialog.
            bool showDialog = state == PawnIoState.Required && controlTdp && dismissed != 0;

            Logger.Instance.Log(
                $"{Tag} requires=true installerInstalled={installerInstalled} " +
                $"state={Describe(state)} reason={reason ?? "none"} controlTdp={controlTdp} " +
                $"dismissed={(dismissed == 0 ? "yes" : "no")} branch={branch} " +
                $"decision={(showDialog ? "tdp-dialog" : "sensor-check")}");

            // The claim is taken only when the dialog would show, so a startup check that shows
            // nothing leaves the claim free for the enable check.
            if (!showDialog || !TryClaimDialog("TDP"))
                return false;

            ShowDialog();
            return true;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} startup check failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>Re-check after the user turns ControlTDP on. Logs the matrix; returns true when the caller must surface the TDP dialog
    /// (Required), false when the caller proceeds with the generic gate (driver already present).</summary>
    public static async Task<bool> CheckAfterEnableAsync(string source)
    {
        try
        {
            await WaitForControllerAsync($"enable source={source}");

            if (!TdpDriverRequirement.RequiresPawnIO)
            {
                Logger.Instance.Log($"{Tag} enable source={source} requires=false");
                return false;
            }

            bool installerInstalled = PawnIOInstaller.IsInstalled();
            // Start a stopped installer before reading the assessment, as the boot check does.
            if (installerInstalled)
                await PawnIOInstaller.TryStartServiceAsync();

            var (state, reason) = await RefreshOffUiAsync();
            LogIfDetectionDisagrees(installerInstalled, state);

            // Dismissal is not consulted: the user has just turned ControlTDP on. No claim is
            // taken here; surfacing the dialog is left to the caller.
            bool showTdpDialog = state == PawnIoState.Required;
            Logger.Instance.Log(
                $"{Tag} enable source={source} requires=true installerInstalled={installerInstalled} " +
                $"state={Describe(state)} reason={reason ?? "none"} controlTdp=true dismissed=ignored " +
                $"decision={(showTdpDialog ? "tdp-dialog" : "none")}");

            return showTdpDialog;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} enable check failed (source={source}): {ex.Message}");
            return false;
        }
    }

    /// <summary>Shows the TDP step-up dialog. Safe to call repeatedly; never throws.</summary>
    public static void ShowDialog()
    {
        try
        {
            // Invoke blocks until the overlay is set up. The open-dialog check and the assignment
            // of _openDialog both run on the UI thread, so two calls cannot both pass the check.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // An overlay closed without a selection leaves _openDialog set; the
                // ContainsOverlay test keeps that stale reference from blocking a new dialog.
                if (_openDialog != null && NavigationManager.Instance.ContainsOverlay(_openDialog))
                {
                    Logger.Instance.Log($"{Tag} TDP dialog already open; not showing another");
                    return;
                }

                var options = new ObservableCollection<ComboOption>
                {
                    new ComboOption { Id = "install", Texto = LocalizationManager.GetString("pawnio_required_install_btn") },
                    new ComboOption { Id = "skip", Texto = LocalizationManager.GetString("pawnio_required_no_install_btn") },
                };

                var overlay = new MessageBoxOverlay(
                    options,
                    options[0],
                    LocalizationManager.GetString("pawnio_tdp_title"),
                    LocalizationManager.GetString("pawnio_tdp_body"));

                overlay.OnSelected = async item =>
                {
                    // Cleared before the install starts, so a new dialog can open while the
                    // install is still running.
                    if (ReferenceEquals(_openDialog, overlay))
                        _openDialog = null;

                    // Without a ComboBoxItemX there is no id to act on, so nothing is done.
                    if (item is not ComboBoxItemX comboItem)
                        return;

                    Logger.Instance.Log($"{Tag} pressed {comboItem.id}");

                    try
                    {
                        switch (comboItem.id)
                        {
                            case "install":
                                if (!await PawnIOInstaller.InstallAsync())
                                {
                                    Logger.Instance.LogError($"{Tag} PawnIO not installed");
                                    ShowMessage(
                                        LocalizationManager.GetString("pawnio_install_error_title"),
                                        LocalizationManager.GetString("pawnio_install_error_body"));
                                    break;
                                }

                                // Start the driver service right after installing it.
                                bool started = await PawnIOInstaller.TryStartServiceAsync();
                                if (!started)
                                {
                                    Logger.Instance.LogError($"{Tag} PawnIO not started");
                                    ShowMessage(
                                        LocalizationManager.GetString("pawnio_install_error_title"),
                                        LocalizationManager.GetString("pawnio_install_error_body"));
                                    break;
                                }

                                Logger.Instance.Log($"{Tag} PawnIO installed and running; restart required");
                                // A running service is not enough: a restart is still required.
                                ShowMessage(string.Empty, LocalizationManager.GetString("pawnio_tdp_restart_required"));
                                break;

                            case "skip":
                                // The stored 0 suppresses only the startup dialog;
                                // CheckAfterEnableAsync ignores it.
                                DatabaseHelper.SetAppSetting(DismissKey, 0);
                                Logger.Instance.Log($"{Tag} PawnIOTdpInstall=0 stored");
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogError($"{Tag} dialog action failed ({comboItem.id}): {ex.Message}");
                    }
                };

                MainWindow.Instance.ShowOverlay(overlay, closeOthers: false);
                NavigationManager.Instance.PushOverlay(overlay);
                _openDialog = overlay;
                Logger.Instance.Log($"{Tag} TDP dialog shown");
            });
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} ShowDialog failed: {ex.Message}");
        }
    }

    /// <summary>Single-button OK overlay reporting a conclusive result (install success/failure messages).</summary>
    private static void ShowMessage(string title, string body)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            var options = new ObservableCollection<ComboOption>
            {
                new ComboOption { Id = "ok", Texto = LocalizationManager.GetString("ok") },
            };

            var overlay = new MessageBoxOverlay(options, options[0], title, body);
            // The OK button carries no action.
            overlay.OnSelected = _ => { };

            MainWindow.Instance.ShowOverlay(overlay, closeOthers: false);
            NavigationManager.Instance.PushOverlay(overlay);
        });
    }

    // Waits, bounded, for the processor controller to start so the requirement is not read too early; a timeout or fault is logged and ignored.
    private static async Task WaitForControllerAsync(string where)
    {
        var ready = PerformanceManager.Ready;
        // Fast path: a controller that already started needs no wait or log.
        if (ready.IsCompletedSuccessfully)
            return;

        // WhenAny does not throw for a faulted task, so the fault is read from ready.Exception and
        // only logged.
        if (await Task.WhenAny(ready, Task.Delay(ControllerWait)) != ready)
            Logger.Instance.Log($"{Tag} {where}: processor controller not ready after {ControllerWait.TotalSeconds:0}s; continuing");
        else if (ready.IsFaulted)
            Logger.Instance.Log($"{Tag} {where}: processor controller start faulted ({ready.Exception?.GetBaseException().Message}); continuing");
    }

    private static async Task<(PawnIoState? state, string? reason)> RefreshOffUiAsync()
    {
        try
        {
            // Refresh and Reason are read together on the pool thread. The nullable cast lets the
            // failure tuple (null, null) share the return type.
            return await Task.Run(() => ((PawnIoState?)TdpDriverRequirement.Refresh(), TdpDriverRequirement.Reason));
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} Refresh failed: {ex.Message}");
            return (null, null);
        }
    }

    /// <summary>Log only: the installer probe (service key) and the library (uninstall key) can disagree. The assessment
    /// follows the library; a disagreement is written to the log so it stays visible.</summary>
    private static void LogIfDetectionDisagrees(bool installerInstalled, PawnIoState? state)
    {
        // A failed refresh or NotPresent gives nothing to compare with the installer probe.
        if (state is null or PawnIoState.NotPresent)
            return;

        // Any state other than Required counts as the library being present.
        bool libraryPresent = state != PawnIoState.Required;
        if (libraryPresent != installerInstalled)
        {
            Logger.Instance.Log(
                $"{Tag} detection disagrees: installer(service key) installed={installerInstalled} " +
                $"library(uninstall key) state={state}; following the library");
        }
    }

    private static string Describe(PawnIoState? s) => s?.ToString() ?? "unknown";
}

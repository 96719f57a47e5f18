using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Store.Preview.InstallControl;
using Windows.Services.Store;
using SybeTix.Data;
using SybeTix.Settings;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.GamePass;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// The launcher's headless-install entry point. <see cref="InstallAsync"/> asks the Store whether the signed-in
/// account owns the game, and asks Windows for an install if so. Any outcome short of a confirmed start is NOT a
/// failure to the user - it is the protocol-handoff path to the Xbox app. The decision is
/// <see cref="XboxInstallDecision"/>; this class is only the asking.
/// </summary>
public static class XboxInstallLauncher
{
    private const string Tag = "[XboxInstall]";

    /// How long the entitlement question gets before the install falls back to the protocol handoff.
    public static readonly TimeSpan PreflightBudget = TimeSpan.FromSeconds(8);

    /// The window the Store dialogs are parented to.
    /// Falls back to the console window when a caller (CLI / tests) never set it.
    public static nint OwnerWindow;

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();

    /// Test seam: a stand-in for "ask the Store whether the signed-in account owns this product", so a test
    /// never reaches for the real COM API. Null in production, where <see cref="AskTheStoreAsync"/> answers.
    public static Func<string, Task<StoreEntitlement?>>? EntitlementProbe;

    /// Test seam for the batch path: a stand-in for the whole batch question. Null in production.
    public static Func<IReadOnlyList<string>, Task<StoreBatchAnswer>>? BatchProbe;

    /// <summary>
    /// Starts an install for the Xbox game <paramref name="owned"/>. Routes <see cref="InstallRoute.Handoff"/>
    /// on every ineligible answer.
    ///
    /// <para><paramref name="chooseTarget"/> offers the destination when there is more than one to choose from.
    /// It receives a snapshot and the previous pick and returns the chosen <see cref="InstallTargetReader.Target"/>
    /// (null = backed out). With no chooser supplied the automatic rules stand.
    /// </para>
    /// </summary>
    public static async Task<InstallRoute> InstallAsync(OwnedGame? owned,
        Func<InstallTargetChoice, Task<InstallTargetReader.Target?>>? chooseTarget = null)
    {
        // productId stays null when owned is null; HandoffAsync returns early for a null or blank
        // id, so this path opens nothing.
        var productId = owned?.StoreProductId;

        if (owned == null || string.IsNullOrWhiteSpace(productId))
        {
            // Without a StoreId there is no entitlement question to ask and no install to name, so the Store owns this.
            var why = XboxInstallDecision.Decide(PreflightResult.NoProductId);
            Logger.Instance.Log($"{Tag} handoff: {why.Reason}");
            await HandoffAsync(productId).ConfigureAwait(false);
            return InstallRoute.Handoff;
        }

        var (preflight, answer) = await PreflightAsync(owned, productId).ConfigureAwait(false);
        // Catalogue membership is read once and reused for both the Game Pass confirmation and the
        // decision below.
        var inCatalog = Services.StoreAccounts.GamePass.GamePassCatalogService.Contains(productId);

        // A positive answer for a catalogue game confirms Game Pass.
        if (preflight == PreflightResult.Entitled && inCatalog
            && GamePassAvailabilityRules.IsPositive(answer))
        {
            // Only an Entitled answer for a catalogue game that the rules call positive confirms
            // Game Pass; a refusal never clears it here.
            GamePassAvailability.ConfirmFromInstall(productId);
        }

        // A declined or unanswered preflight for a catalogue game combines with the Game Pass availability state.
        InstallDecision decision;

        // Parsed as inCatalog && (preflight is NotEntitled or Unavailable): the 'or' pattern binds
        // tighter than &&, so only a refusal or an unanswered ask for a catalogue game consults
        // the Game Pass availability state.
        if (inCatalog && preflight is PreflightResult.NotEntitled or PreflightResult.Unavailable)
        {
            var (availability, lastConfirmed) = GamePassAvailability.ForInstall();
            decision = XboxInstallDecision.Decide(preflight, inCatalog,
                GamePassAvailabilityRules.VouchesForInstall(availability, lastConfirmed));
            Logger.Instance.Log($"{Tag} preflight productId={productId} store={preflight} "
                + $"inCatalog=true availability={availability}"
                + (availability == GamePassState.Unconfirmed && !lastConfirmed ? " lastPositive=none" : string.Empty)
                + $" -> {decision.Route.ToString().ToLowerInvariant()}" + (decision.Optimistic ? " (optimistic)" : string.Empty));
        }
        else
        {
            decision = XboxInstallDecision.Decide(preflight);
            Logger.Instance.Log($"{Tag} preflight {answer.ForLog()} -> {decision.Route.ToString().ToLowerInvariant()} ({decision.Reason})");
        }

        if (decision.Route == InstallRoute.Handoff)
        {
            // ExplainOnScreen lets the decision ask for a message before the Xbox app opens.
            if (decision.ExplainOnScreen)
            {
                GamePassUnconfirmed?.Invoke(productId);
            }

            await HandoffAsync(productId).ConfigureAwait(false);
            return InstallRoute.Handoff;
        }

        var (target, cancelled) = await PickTargetAsync(owned, chooseTarget).ConfigureAwait(false);

        // User backed out of the destination screen: nothing started, so do NOT fall through to the default
        // volume and do NOT hand off to the Store App either.
        if (cancelled)
        {
            return InstallRoute.Cancelled;
        }

        // target is null for the default volume, in which case targetVolume stays null and
        // StartAsync leaves TargetVolume unset.
        Windows.Management.Deployment.PackageVolume? targetVolume = target?.Volume;

        // The chosen volume is eligible yet has no backing PackageVolume yet: create it. A volume that still
        // won't back degrades to the handoff for THAT reason.
        if (target != default && InstallTargetRules.Classify(target.Facts).State == InstallTargetState.NeedsSetup)
        {
            // A NeedsSetup volume is eligible but has no PackageVolume yet; if it cannot be
            // created the install falls back with the reason given, or "volume-unsupported" when
            // none is.
            var ensured = await XboxInstallVolumes.EnsurePackageVolumeAsync(target.Facts.Mount).ConfigureAwait(false);
            if (ensured.Volume == null)
            {
                return await FallBackForReasonAsync(productId, ensured.Reason ?? "volume-unsupported", decision.Optimistic).ConfigureAwait(false);
            }
            targetVolume = ensured.Volume;
        }

        // decision.Optimistic is carried through so a later refusal is explained on screen rather
        // than silently handed off.
        return await StartAsync(owned, productId, targetVolume, decision.Optimistic).ConfigureAwait(false);
    }

    /// Raised with the product id when a Game Pass install could not be confirmed and the user should be told why.
    public static event Action<string>? GamePassUnconfirmed;

    /// Raised with the product id and the reason just before an install falls back to the Xbox app.
    public static event Action<string, string>? FallingBackToXboxApp;

    /// Offers the install destination when there is more than one to choose from, remembering the pick. Returns the
    /// chosen target and whether the user backed out (nothing must then proceed). Exactly one eligible volume =>
    /// silent automatic; an unreadable snapshot => default volume.
    private static async Task<(InstallTargetReader.Target? target, bool cancelled)> PickTargetAsync(OwnedGame owned,
        Func<InstallTargetChoice, Task<InstallTargetReader.Target?>>? chooseTarget)
    {
        List<InstallTargetReader.Target> all;
        string systemMount;
        try
        {
            (all, systemMount) = await InstallTargetReader.ReadAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Can't read the targets: degrade to the default-volume install rather than block it.
            Logger.Instance.LogError($"[XboxInstall] install targets unreadable ({ex.Message}); default volume");
            // An unreadable target list is not a cancellation: (null, false) lets the install go
            // on to the default volume.
            return (null, false);
        }

        // Candidates are filtered by Classify, and each surviving fact is mapped back to its
        // Target by reference, not by equality, so two volumes with equal facts still map to their
        // own Target.
        var candidates = InstallTargetRules.Candidates(all.Select(t => t.Facts));
        var eligible = candidates.Where(f => InstallTargetRules.Classify(f).State != InstallTargetState.Unsupported)
            .Select(f => all.First(t => ReferenceEquals(t.Facts, f))).ToList();
        var offered = InstallTargetRules.OfferedForLog(candidates);

        // True only when the user actually picked from the chooser; it feeds the logged reason so
        // a silent single-volume or default pick is told apart from a user choice.
        var chose = false;
        InstallTargetReader.Target? target = null;
        if (eligible.Count > 1 && chooseTarget != null)
        {
            // The previous pick is only a hint for the chooser; it is never applied on its own
            // when several volumes are eligible.
            var lastUsed = SettingsManager.Settings?.LastXboxInstallVolume;
            target = await chooseTarget(new InstallTargetChoice(eligible, lastUsed, systemMount,
                owned.DownloadSizeBytes)).ConfigureAwait(false);
            // A null from the chooser means the user backed out, so cancelled is true and the
            // caller must start nothing, not even a default-volume install or a handoff.
            if (target == null)
            {
                Logger.Instance.Log($"{Tag} target choice offered={offered} chosen=none"
                    + $" reason=user (backed out; nothing started)");
                return (null, true);
            }
            chose = true;
            var settings = SettingsManager.Settings;
            // The pick is remembered only after a real choice, and only when settings loaded; a
            // missing settings object skips saving without failing the install.
            if (settings != null) { settings.LastXboxInstallVolume = target.Facts.Mount; SettingsManager.Save(); }
        }
        else
        {
            // With no chooser, or zero or several eligible volumes, null is returned and the
            // install goes to the default Store volume.
            target = eligible.Count == 1 ? eligible[0] : null;
        }

        Logger.Instance.Log($"{Tag} target choice offered={offered} chosen={target?.Facts.Mount ?? "default"} "
            + $"reason={InstallTargetRules.Reason(eligible.Count, chose)}");
        return (target, false);
    }

    /// <summary>
    /// Asks the Store, within <see cref="PreflightBudget"/>, whether the signed-in account owns the product and
    /// records the answer. A timeout, a failure or a missing answer reads as <see cref="PreflightResult.Unavailable"/>,
    /// never as a refusal.
    /// </summary>
    private static async Task<(PreflightResult Preflight, StoreEntitlement Answer)> PreflightAsync(OwnedGame owned,
        string productId)
    {
        StoreEntitlement? resolved = null;
        try
        {
            // The probe seam replaces the Store call in tests; TaskTimeout bounds it by
            // PreflightBudget (8 s), and an expired wait reports completed=false instead of
            // throwing.
            var (completed, answer) = await TaskTimeout.WaitAsync(
                (EntitlementProbe ?? AskTheStoreAsync)(productId), PreflightBudget).ConfigureAwait(false);
            if (!completed)
            {
                Logger.Instance.Log($"{Tag} entitlement check timed out after {PreflightBudget.TotalSeconds:0}s for productId={productId}");
                // A timeout reads as Unavailable with an unknown kind, so a slow Store never
                // counts as the user not owning the game.
                return (PreflightResult.Unavailable, new StoreEntitlement(productId, false, EntitlementKind.Unknown));
            }
            resolved = answer;
        }
        catch (Exception ex)
        {
            // A COM failure is an unanswered question, not a definite refusal.
            Logger.Instance.LogError($"{Tag} entitlement check failed for productId={productId}: "
                + StoreLogRedaction.Scrub($"{ex.GetType().Name} {ex.Message}"));
            return (PreflightResult.Unavailable, new StoreEntitlement(productId, false, EntitlementKind.Unknown));
        }

        // A null answer means the Store said nothing about this id; it is also Unavailable and is
        // not written to the database.
        if (resolved is not { } entitlement)
        {
            return (PreflightResult.Unavailable, new StoreEntitlement(productId, false, EntitlementKind.Unknown));
        }

        // Only a real answer, yes or no, is stored, stamped in UTC, so cached entitlement reflects
        // what the Store last said and never a timeout or failure.
        DatabaseHelper.UpdateOwnedEntitlement(owned.Provider, owned.ProviderGameId, entitlement.IsEntitled,
            XboxEntitlement.ToStorage(entitlement.Kind), DateTime.UtcNow);

        return (entitlement.IsEntitled ? PreflightResult.Entitled : PreflightResult.NotEntitled, entitlement);
    }

    /// <summary>
    /// Public seam: asks the Store whether the signed-in user owns <paramref name="productId"/>
    /// (collection or subscription). It only asks - callers decide what to show.
    /// </summary>
    public static Task<StoreEntitlement?> AskEntitlementAsync(string productId)
        => (EntitlementProbe ?? AskTheStoreAsync)(productId);

    /// <summary>
    /// Public seam for the batch ask: a <see cref="StoreBatchAnswer"/> speaks for ONLY the products actually asked.
    /// <para><paramref name="logTag"/> keeps the caller's tag on its diagnostics; the default is this class's
    /// install-preflight <c>[XboxInstall]</c> tag.</para></summary>
    public static Task<StoreBatchAnswer> AskEntitlementsAsync(IReadOnlyList<string> productIds,
        string logTag = Tag)
        => BatchProbe != null ? BatchProbe(productIds) : AskTheStoreBatchAsync(productIds, logTag);

    /// The single-product production wrapper: one batch-shaped Store call, read back for its own product.
    private static async Task<StoreEntitlement?> AskTheStoreAsync(string productId)
    {
        // The single ask goes through the batch path with one id and picks its own product back
        // out case-insensitively; a failed batch has no entitlements and yields null.
        var answer = await AskTheStoreBatchAsync(new[] { productId }, Tag).ConfigureAwait(false);
        foreach (var entitlement in answer.Entitlements ?? Array.Empty<StoreEntitlement>())
        {
            if (string.Equals(entitlement.ProductId, productId, StringComparison.OrdinalIgnoreCase))
                return entitlement;
        }
        return null;
    }

    /// The production batch path: one Store query for all products. An extended error fails the whole batch;
    /// an id the Store says nothing about is skipped.
    private static async Task<StoreBatchAnswer> AskTheStoreBatchAsync(IReadOnlyList<string> productIds,
        string logTag)
    {
        var context = StoreContext.GetDefault();

        // Store dialogs need an owner window; with neither OwnerWindow nor a console window the
        // context is left uninitialised.
        var windowHandle = OwnerWindow != nint.Zero ? OwnerWindow : GetConsoleWindow();
        if (windowHandle != nint.Zero)
        {
            WinRT.Interop.InitializeWithWindow.Initialize(context, windowHandle);
        }

        var result = await context.GetStoreProductsAsync(
            new[] { "Application", "Game", "Durable" }, productIds.ToArray());
        // An extended error fails the whole batch: no product is answered, even ones the Store may
        // have returned.
        if (result.ExtendedError != null)
        {
            var hr = result.ExtendedError.HResult;
            Logger.Instance.Log($"{logTag} store answered with an error for productId={string.Join(",", productIds)}: "
                + StoreLogRedaction.Scrub(result.ExtendedError.Message));
            foreach (var id in productIds)
            {
                Logger.Instance.LogDebug($"{logTag} probe " + XboxEntitlement.ProbeLine(id, false, null, hr));
            }
            return StoreBatchAnswer.Failed("extended_error", hr);
        }

        var entitlements = new List<StoreEntitlement>();
        foreach (var productId in productIds)
        {
            // Store ids are matched case-insensitively; an id absent from the result is skipped,
            // so the batch answer speaks only for ids the Store returned.
            var product = result.Products.Values.FirstOrDefault(p =>
                string.Equals(p.StoreId, productId, StringComparison.OrdinalIgnoreCase));
            if (product == null)
            {
                Logger.Instance.LogDebug($"{logTag} probe productId={productId}: the Store said nothing about this id");
                continue;
            }
            // The product counts as owned when either the product or one of its SKUs is in the user's collection.
            var sku = product.Skus.FirstOrDefault(s => s.IsInUserCollection) ?? product.Skus.FirstOrDefault();
            var owned = product.IsInUserCollection || (sku?.IsInUserCollection ?? false);
            var subscriptionState = sku?.CollectionData?.ExtendedJsonData;
            Logger.Instance.LogDebug($"{logTag} probe {XboxEntitlement.ProbeLine(productId, owned, subscriptionState, null)}");
            entitlements.Add(XboxEntitlement.From(productId, owned, subscriptionState));
        }
        return StoreBatchAnswer.Of(entitlements);
    }

    /// <summary>
    /// Submits the install and reports what Windows did with it. Only a start whose item has neither failed nor
    /// been cancelled is Headless; the progress service then takes the install over. No item, a failed item or a
    /// throw falls back to the handoff.
    /// </summary>
    private static async Task<InstallRoute> StartAsync(OwnedGame owned, string productId,
        Windows.Management.Deployment.PackageVolume? targetVolume, bool optimistic = false)
    {
        try
        {
            var manager = XboxInstallProgressService.Manager;

            // A terminal item from a prior attempt must not own this product id.
            XboxInstallProgressService.ReleaseFailedItem(productId);

            // The expected start is registered before the call, and every exit that does not
            // attach an item undoes it with ForgetExpectedStart.
            XboxInstallProgressService.ExpectStart(productId);

            var options = new AppInstallOptions
            {
                Repair = false,
                ForceUseOfNonRemovableStorage = false,
            };
            // Null = default Store volume.
            if (targetVolume != null) options.TargetVolume = targetVolume;

            var items = await manager.StartProductInstallAsync(productId, null, "ObdaVel", null, options);

            // The item for this product id is preferred; otherwise the first returned item stands
            // in, since Windows may return related items.
            var match = items.FirstOrDefault(i =>
                       string.Equals(i.ProductId, productId, StringComparison.OrdinalIgnoreCase))
                   ?? items.FirstOrDefault();
            if (match == null)
            {
                XboxInstallProgressService.ForgetExpectedStart(productId);
                var noItemDecision = XboxInstallDecision.AfterStart(
                    false, 0, true, "no item returned");
                Logger.Instance.Log($"{Tag} handoff: {noItemDecision.Reason} (productId={productId} targetVolume={VolumeForLog(targetVolume)})");
                return await FallBackAsync(productId, noItemDecision, optimistic, "no-item").ConfigureAwait(false);
            }

            var status = match.GetCurrentStatus();
            var startErrorCode = status.ErrorCode?.HResult ?? 0;
            // Only Canceled and Error count as a failed item; any other state, queued or pending,
            // reads as a start.
            var itemFailed = status.InstallState is AppInstallState.Canceled or AppInstallState.Error;
            var decision = XboxInstallDecision.AfterStart(
                false, startErrorCode, itemFailed,
                $"state={status.InstallState}");
            Logger.Instance.Log($"{Tag} started productId={productId} pfn='{match.PackageFamilyName}' "
                + $"state={status.InstallState} err=0x{startErrorCode:X8} -> {decision.Route.ToString().ToLowerInvariant()}"
                + (targetVolume != null ? $" targetVolume={VolumeForLog(targetVolume)}" : string.Empty));

            if (decision.Route == InstallRoute.Handoff)
            {
                XboxInstallProgressService.ForgetExpectedStart(productId);
                return await FallBackAsync(productId, decision, optimistic, $"item-failed:0x{startErrorCode:X8}").ConfigureAwait(false);
            }

            // Only a confirmed start is an independent install - and exactly then does the
            // progress service take the whole install over.
            XboxInstallProgressService.AttachStartedItem(match, owned);

            return InstallRoute.Headless;
        }
        catch (Exception ex)
        {
            // A throw is never read as a failure here - it is the protocol handoff.
            XboxInstallProgressService.ForgetExpectedStart(productId);
            var decision = XboxInstallDecision.AfterStart(
                true, ex.HResult, false, $"{ex.GetType().Name} hr=0x{ex.HResult:X8}");
            Logger.Instance.LogError($"{Tag} handoff: {decision.Reason} (productId={productId} targetVolume={VolumeForLog(targetVolume)})");
            return await FallBackAsync(productId, decision, optimistic, $"start-threw:0x{ex.HResult:X8}").ConfigureAwait(false);
        }
    }

    /// The protocol-handoff exit. A deliberate install announces the fallback and hands off to the Xbox app.
    /// For an OPTIMISTIC Game Pass install the refusal is explained on screen instead, and the route comes from
    /// <see cref="XboxInstallDecision.AfterOptimisticStart"/>.
    private static async Task<InstallRoute> FallBackAsync(string productId, InstallDecision failedStart,
        bool optimistic, string reason)
    {
        // A non-optimistic start announces the fallback before the Xbox app opens; an optimistic
        // Game Pass start shows the message instead and takes its route from AfterOptimisticStart.
        if (!optimistic)
        {
            Logger.Instance.Log($"{Tag} fallback to msxbox reason={reason} (productId={productId})");
            // Announce the handoff before it happens, so the user knows why the Xbox app opens.
            FallingBackToXboxApp?.Invoke(productId, reason);
            await HandoffAsync(productId).ConfigureAwait(false);
            return InstallRoute.Handoff;
        }

        var confirmation = XboxInstallDecision.AfterOptimisticStart(failedStart);
        Logger.Instance.Log($"{Tag} headless refused by Gaming Services: {confirmation.Reason} reason={reason} -> message shown, handoff offered");
        GamePassUnconfirmed?.Invoke(productId);
        return confirmation.Route;
    }

    /// Target setup failed before the chosen volume could be used; falls back the same way a failed start does.
    private static Task<InstallRoute> FallBackForReasonAsync(string productId, string reason, bool optimistic)
        => FallBackAsync(productId, new InstallDecision(
            InstallRoute.Handoff, $"target setup failed ({reason})", false, false), optimistic, reason);

    /// Renders the chosen package volume for the log.
    private static string VolumeForLog(Windows.Management.Deployment.PackageVolume? v)
    {
        if (v == null) return "default";
        // Reading volume properties can throw; the log then keeps the mount point and the error
        // code rather than losing the line.
        try { return $"{v.MountPoint} name={v.Name} offline={v.IsOffline} ({v.PackageStorePath})"; }
        catch (Exception ex) { return $"{v.MountPoint} (unreadable: {ex.GetType().Name} hr=0x{ex.HResult:X8})"; }
    }

    /// Raised after <see cref="HandoffAsync"/> could NOT get the user to the Xbox app by any candidate scheme -
    /// the product id is passed, so the caller can show a banner.
    public static event Action<string>? HandoffFailed;

    public static async Task HandoffAsync(string? productId)
    {
        // No id means nothing to name in the Xbox app, so nothing is launched and HandoffFailed is
        // not raised.
        if (string.IsNullOrWhiteSpace(productId))
        {
            return;
        }

        if (!await ProtocolHandoff.LaunchAsync(
                Tag,
                "install handoff",
                ProtocolHandoffCandidates.Xbox(productId),
                false).ConfigureAwait(false))
        {
            // Raised only when every candidate scheme failed to launch, so the caller can show a
            // banner.
            HandoffFailed?.Invoke(productId);
        }
    }
}

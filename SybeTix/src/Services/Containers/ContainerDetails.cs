using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Services.ApiServices;
using SybeTix.Util;

namespace SybeTix.Services.Containers;

/// <summary>
/// A title row's own details from the server. Fetched at most once per row per process.
/// </summary>
public static class ContainerDetails
{
    private const string Tag = "[Containers]";

    // Rows already fetched this process. Bounded by a library, emptied on exit.
    private static readonly object Gate = new();
    /// <summary>
    /// Holds dbIds, so two rows sharing a server id are each fetched once.
    /// </summary>
    private static readonly HashSet<int> Attempted = new();

    public static bool ShouldRefresh(Game? game)
    {
        if (game == null) return false;
        // One fetch per row per process: memory only, so a restart gets everyone again.
        lock (Gate)
        {
            // Only the read is locked; RefreshAsync re-checks with Add, so a row that passes here
            // can still be refused there.
            if (Attempted.Contains(game.dbId)) return false;
        }
        return ContainerDetailsRule.NeedsRefresh(
            game.IsContainerChild, game.whId, game.Description,
            game.MetadataSyncedAt, GameContainerService.MapVersion);
    }

    // One server call for the row's server id.
    public static async Task<bool> RefreshAsync(Game child, string reason)
    {
        if (!child.IsContainerChild || child.whId <= 0) return false;
        lock (Gate)
        {
            // Marked before the call, so a failed or empty answer is not retried until restart.
            if (!Attempted.Add(child.dbId)) return false;
        }
        try
        {
            // UpdatedAt 0 asks for the full details regardless of what the server last sent.
            var response = await SybeTixWebAPI.GetGamesBatchStatus(new()
            {
                new BatchStatusGameRef { Whid = child.whId, UpdatedAt = 0 }
            });
            var details = response?.Games?.FirstOrDefault(g => g.Id == child.whId);
            if (details == null)
            {
                Logger.Instance.Log($"{Tag} no server details for '{child.Title}' ({child.whId}) ({reason})");
                return false;
            }
            // The server says this is not a game: remembered like any other answer, never retried.
            if (details.Add == 0)
            {
                Logger.Instance.Log($"{Tag} server says {child.whId} is not a game; '{child.Title}' kept as it is");
                return false;
            }
            var scanner = new GameScanner(false);
            await scanner.ApplyServerMetadataAsync(child, details);
            // Stamped after applying, so a throw in ApplyServerMetadataAsync leaves the row
            // unsynced for the next process.
            child.MetadataSyncedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            DatabaseHelper.UpdateGameMetadata(child);
            Logger.Instance.Log(ContainerDetailsRule.RefreshedLine(child.Title, child.whId,
                !string.IsNullOrWhiteSpace(child.Description),
                ContainerDetailsRule.HasHltb(child.PlaytimeMain, child.PlaytimeExtra, child.PlaytimeCompletionist)));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} details refresh for '{child.Title}' ({child.whId}): {ex.Message}");
            return false;
        }
    }

    // Clears the sync stamp of every container title so the next pass asks again.
    // Once, recorded in the settings, so a user's own clears of the stamp are never undone.
    private const string NudgeKey = "ContainerDetailsNudgedBuild";

    public static void NudgeOnce()
    {
        try
        {
            // Any non-empty stored value means done; the version stored is only for the log.
            if (!string.IsNullOrEmpty(DatabaseHelper.GetAppSettingText(NudgeKey))) return;
            var count = DatabaseHelper.ClearContainerChildrenMetadataSyncedAt();
            // Written after the clear, so a failed clear throws first and the nudge runs again
            // next start.
            DatabaseHelper.SetAppSettingText(NudgeKey, App.AppVersion);
            Logger.Instance.Log($"{Tag} details refresh requested for {count} container title(s) (one-time, {App.AppVersion})");
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} details nudge failed: {ex.Message}");
        }
    }
}

/*
 * Turns the JSON text of one Store install checkpoint into an XboxInstallSnapshot. It returns
 * false instead of throwing when the input is blank, not an object, not an install, unreadable, or
 * has neither a store id nor byte progress. TryParse reads the store id, queue position, state and
 * operation, and takes byte counts from the first progress block that has a positive total.
 * MapState then merges state and operation into one XboxInstallState. Number and Text give 0 or an
 * empty string for missing or mistyped fields, so optional fields can be absent.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace SybeTix.Services.StoreAccounts.Xbox
{
    /// <summary>
    /// An install read off the engine's own on-disk checkpoint.
    /// </summary>
    public readonly record struct XboxInstallSnapshot(
        string InstanceId,
        string StoreId,
        XboxInstallState State,
        long StreamedBytes,
        long TotalBytes,
        double DataRate,
        bool HasProgress,
        int? QueueOrder = null)
    {
        /// <summary>
        /// Percent is 0 unless progress is known and the total is positive; for example, 250 of
        /// 1000 bytes gives 25, and the clamp keeps the result within 0–100.
        /// </summary>
        public double Percent
            => HasProgress && TotalBytes > 0
                ? Math.Clamp(StreamedBytes * 100.0 / TotalBytes, 0, 100)
                : 0;
    }

    /// <summary>
    /// Reads the Store's per-product install checkpoint.
    /// </summary>
    public static class XboxInstallCheckpoint
    {
        /// <summary>
        /// The layout read here:
        ///
        /// { "Request": { "StoreId": "..." },
        ///   "QueueOrder": 3,
        ///   "State": "Queued",
        ///   "Status": {
        ///     "Operation":  "Streaming",          // or "Completed"
        ///     "Progress": {
        ///       "DataRate": 0,
        ///       "Network":   { "TotalBytes": N, "StreamedBytes": X },
        ///       "Install":   { "TotalBytes": N, "StreamedBytes": X },
        ///       "Package":   { "TotalBytes": N, "StreamedBytes": X }
        ///     } },
        ///   "Type": "Install" }
        ///
        /// Network, Install and Package are tried in that order; the first
        /// with a positive total supplies the bytes. A "Queued" state with
        /// "Operation": "Streaming" counts as downloading.
        /// </summary>
        public static bool TryParse(string json, string instanceId, out XboxInstallSnapshot snapshot)
        {
            // The out value is set before any early return, so every false result leaves a default
            // snapshot.
            snapshot = default;
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(instanceId))
                return false;

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return false;

                // Installs only; other record types are skipped.
                var type = Text(root, "Type");
                // Text gives an empty string when Type is missing, so such records are accepted;
                // only a present type other than Install, compared case-insensitively, is
                // rejected.
                if (!string.IsNullOrEmpty(type) && !type.Equals("Install", StringComparison.OrdinalIgnoreCase))
                    return false;

                var storeId = root.TryGetProperty("Request", out var req)
                    ? Text(req, "StoreId")
                    : null;
                // A blank store id becomes null, so the check before the snapshot treats it as
                // absent.
                if (string.IsNullOrWhiteSpace(storeId)) storeId = null;

                // A QueueOrder that is not a number or does not fit in an Int32 leaves the order
                // null.
                int? queueOrder = root.TryGetProperty("QueueOrder", out var qo)
                    && qo.ValueKind == JsonValueKind.Number
                    && qo.TryGetInt32(out var oInt)
                        ? oInt
                        : null;

                var state = Text(root, "State");

                // Without Status, status stays a default element whose kind is not Object, so the
                // Progress lookup below is skipped.
                var operation = root.TryGetProperty("Status", out var status)
                    ? Text(status, "Operation")
                    : string.Empty;

                long streamed = 0, total = 0;
                double rate = 0;
                var has = false;

                if (status.ValueKind == JsonValueKind.Object
                    && status.TryGetProperty("Progress", out var progress))
                {
                    // Evaluation stops at the first block that succeeds, and each failed TryBytes
                    // resets streamed and total to 0. A Progress value that is not an object makes
                    // TryGetProperty throw, which the catch turns into false.
                    if (TryBytes(progress, "Network", out streamed, out total)
                        || TryBytes(progress, "Install", out streamed, out total)
                        || TryBytes(progress, "Package", out streamed, out total))
                    {
                        has = total > 0;
                        // DataRate is read only when a byte block was found; otherwise the rate
                        // stays 0.
                        rate = Number(progress, "DataRate");
                    }
                }

                // A record needs a store id or byte progress; one with no Request and no usable
                // progress is rejected.
                if (storeId == null && !has) return false;

                snapshot = new XboxInstallSnapshot(
                    instanceId,
                    storeId,
                    MapState(state, operation),
                    streamed,
                    total,
                    rate,
                    has,
                    queueOrder);
                return true;
            }
            catch
            {
                // A half-written or unreadable file is skipped.
                return false;
            }
        }

        /// <summary>
        /// Maps the Store's state and operation to ours. "Queued" with
        /// "Operation": "Streaming" is treated as downloading.
        /// </summary>
        private static XboxInstallState MapState(string state, string operation)
        {
            // The order of checks decides ties: a Completed operation beats any state, and Paused
            // beats Streaming. Anything unmatched, including empty strings, falls through to
            // Queued.
            if (operation.Equals("Completed", StringComparison.OrdinalIgnoreCase))
                return XboxInstallState.Completed;

            if (state.Equals("Paused", StringComparison.OrdinalIgnoreCase)
                || operation.Equals("Stopped", StringComparison.OrdinalIgnoreCase))
                return XboxInstallState.Paused;

            if (state.Equals("Running", StringComparison.OrdinalIgnoreCase)
                || operation.Equals("Streaming", StringComparison.OrdinalIgnoreCase))
                return XboxInstallState.Downloading;

            return XboxInstallState.Queued;
        }

        private static bool TryBytes(JsonElement progress, string name, out long streamed, out long total)
        {
            streamed = total = 0;
            if (!progress.TryGetProperty(name, out var b) || b.ValueKind != JsonValueKind.Object)
                return false;

            // Number returns a double, so the cast drops any fractional part.
            total = (long)Number(b, "TotalBytes");
            streamed = (long)Number(b, "StreamedBytes");
            // A zero or negative total rejects this block, so the caller tries the next name.
            if (total <= 0) return false;

            // For example, 1200 streamed of 1000 total becomes 1000, and a negative count becomes
            // 0.
            streamed = Math.Clamp(streamed, 0, total);
            return true;
        }

        /// <summary>
        /// Accepts JSON numbers or numeric strings parsed with the invariant culture; any other
        /// kind, or a missing property, gives 0.
        /// </summary>
        private static double Number(JsonElement parent, string name)
        {
            if (!parent.TryGetProperty(name, out var el)) return 0;
            return el.ValueKind switch
            {
                JsonValueKind.Number => el.TryGetDouble(out var d) ? d : 0,
                JsonValueKind.String => double.TryParse(el.GetString(),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0,
                _ => 0,
            };
        }

        /// <summary>
        /// Never returns null, which keeps the Equals calls in MapState and TryParse from failing
        /// on missing fields.
        /// </summary>
        private static string Text(JsonElement parent, string name)
            => parent.ValueKind == JsonValueKind.Object
               && parent.TryGetProperty(name, out var el)
               && el.ValueKind == JsonValueKind.String
                ? el.GetString() ?? string.Empty
                : string.Empty;
    }
}

/*
 * Records a set of named task entries and at most one service entry, stamped with a capture time,
 * and converts them to and from JSON with System.Text.Json. TryAddTask and TryAddService refuse
 * duplicates, so the first entry recorded for a task name, or the first service, is the one kept.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SybeTix.Devices
{
    public sealed class MsiOemSnapshot
    {
        public System.DateTime CapturedUtc { get; set; }
        public List<MsiTaskOriginal> Tasks { get; set; } = new();
        public MsiServiceOriginal? Service { get; set; }

        /// <summary>
        /// Only recorded entries count here, so a snapshot with nothing but a CapturedUtc is still
        /// empty.
        /// </summary>
        public bool IsEmpty => Tasks.Count == 0 && Service is null;

        /// <summary>
        /// Names are compared case-insensitively, so "Foo" and "FOO" are the same task for lookup
        /// and for TryAddTask.
        /// </summary>
        public MsiTaskOriginal? FindTask(string name) =>
            Tasks.FirstOrDefault(t => string.Equals(t.Name, name, System.StringComparison.OrdinalIgnoreCase));

        public bool TryAddTask(MsiTaskOriginal task)
        {
            if (FindTask(task.Name) is not null)
                return false;
            Tasks.Add(task);
            return true;
        }

        public bool TryAddService(MsiServiceOriginal service)
        {
            if (Service is not null)
                return false;
            Service = service;
            return true;
        }

        public string ToJson() => JsonSerializer.Serialize(this);

        /// <summary>
        /// Returns false for malformed JSON (JsonException) and for the JSON literal null, which
        /// deserializes to null; any other exception propagates. On true, snapshot is non-null.
        /// </summary>
        public static bool TryParse(string json, out MsiOemSnapshot? snapshot)
        {
            snapshot = null;
            try
            {
                snapshot = JsonSerializer.Deserialize<MsiOemSnapshot>(json);
                return snapshot is not null;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }

    public sealed class MsiTaskOriginal
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public bool Enabled { get; set; }
    }

    public sealed class MsiServiceOriginal
    {
        public string ServiceName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string StartType { get; set; } = "";
        public bool WasRunning { get; set; }
        public string? ImagePath { get; set; }
    }
}

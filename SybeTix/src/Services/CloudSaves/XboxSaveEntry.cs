using System;

namespace SybeTix.Services.CloudSaves;

/// <summary>One save container entry of an Xbox save index.</summary>
public sealed record XboxSaveEntry(string Name, int State, DateTime LocalWriteUtc, string ETag, DateTime? ServerWriteUtc);

using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// A library title, identified by its Package Family Name.
/// </summary>
internal sealed record XboxTitle(
    string Pfn,
    string? TitleId,
    string? Name,
    string? IconUrl,
    DateTime? LastPlayed,
    string? StoreProductId,
    bool SupportsAchievements,
    bool? SupportsCloudSaves,
    DateTime? ReleaseDate);

/*
 * Defines the JSON shape of a ZD card manifest (its cardId, creation time, writing device, label
 * and game entries) and this machine's id, against which a manifest's deviceId is compared.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace SybeTix.ZDCard;

public class ZDCardManifest
{
    /// <summary>Stable identity of this machine's install (<c>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid</c>),
    /// compared against every ZD card's <see cref="DeviceId"/> to decide local-versus-foreign. Resolved once
    /// per process. Falls back to the machine name when the key is unreadable.</summary>
    public static readonly string LocalDeviceId = ResolveLocalDeviceId();

    /// <summary>
    /// A missing key, a blank value and a registry exception all end at the machine name.
    /// </summary>
    private static string ResolveLocalDeviceId()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var v = k?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(v))
                return v;
        }
        catch { }
        return System.Environment.MachineName;
    }

    /// <summary>
    /// With System.Text.Json, a property absent from the JSON keeps its empty-string initializer.
    /// </summary>
    [JsonPropertyName("cardId")]
    public string CardId { get; set; } = string.Empty;

    [JsonPropertyName("createdAt")]
    public string CreatedAt { get; set; } = string.Empty;

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("deviceLabel")]
    public string DeviceLabel { get; set; } = string.Empty;

    /// <summary>
    /// A manifest without "games" yields an empty list rather than null.
    /// </summary>
    [JsonPropertyName("games")]
    public List<ZDCardGame> Games { get; set; } = new();
}

/// <summary>
/// One game entry in a manifest; every field, lastScanned included, stays unparsed text.
/// </summary>
public class ZDCardGame
{
    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = string.Empty;

    [JsonPropertyName("installPath")]
    public string InstallPath { get; set; } = string.Empty;

    [JsonPropertyName("lastScanned")]
    public string LastScanned { get; set; } = string.Empty;
}

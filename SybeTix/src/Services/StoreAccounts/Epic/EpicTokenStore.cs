using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SybeTix.Util;
using static System.Text.Encoding;

namespace SybeTix.Services.StoreAccounts.Epic;

/// <summary>
/// The one place the Epic tokens exist at rest: a dedicated file in the given
/// data directory, DPAPI-protected under a label of its own.
/// </summary>
/// <remarks>
/// The payload is JSON, protected for the current user, and written through a
/// temp file that then replaces the real one.
/// </remarks>
[SupportedOSPlatform("windows")]
internal sealed class EpicTokenStore
{
    private const string Tag = "[EpicTokenStore]";
    private const string FileName = "epic.tokens";

    /// <summary>
    /// The DPAPI entropy that pins the blob to THIS purpose, used with
    /// DataProtectionScope.CurrentUser. Changing it orphans every stored token
    /// set and forces a sign-in again.
    /// </summary>
    private static readonly byte[] Entropy = UTF8.GetBytes("ObdaVel.StoreAccounts.Epic.Tokens.v1");

    private readonly string _directory;
    private readonly object _gate = new();

    public EpicTokenStore(string directory)
    {
        // The directory need not exist yet, because Save creates it.
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
    }

    private string FilePath => Path.Combine(_directory, FileName);

    /// <summary>Whether anything is stored; decryption is not attempted here.</summary>
    public bool Exists => File.Exists(FilePath);

    /// <summary>
    /// The stored tokens, or null when there are none; a blob the current user
    /// cannot decrypt is treated the same: logged, then reported as "not
    /// linked", never as an exception at a caller.
    /// </summary>
    public EpicTokens? Load()
    {
        // The lock keeps a Load from reading while Save or Delete in this process is replacing the
        // file.
        lock (_gate)
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            try
            {
                var protectedBytes = File.ReadAllBytes(FilePath);
                // This only decrypts for the same Windows user and the same Entropy; anything else
                // throws and lands in the catch below.
                var plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    // A payload of JSON null also yields null, the same as "not linked".
                    return JsonSerializer.Deserialize<EpicTokens>(plain);
                }
                finally
                {
                    // Plaintext tokens never survive past the deserialize.
                    CryptographicOperations.ZeroMemory(plain);
                }
            }
            catch (Exception e)
            {
                // Only the exception type is logged, never its message or the bytes.
                Logger.Instance.LogError($"[EpicTokenStore] stored tokens unreadable ({e.GetType().Name}); treating the account as not linked");
                return null;
            }
        }
    }

    /// <summary>
    /// Encrypts and stores <paramref name="tokens"/>, replacing whatever was
    /// stored: DPAPI blob into a temp file first, then a move over the real
    /// one, so a crash mid-write leaves the previous stored set in place.
    /// </summary>
    public void Save(EpicTokens tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        lock (_gate)
        {
            // This is a no-op when the directory exists; it lets the first Save run before any
            // folder is made.
            Directory.CreateDirectory(_directory);
            var plain = JsonSerializer.SerializeToUtf8Bytes(tokens);
            try
            {
                var protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                // The temp file sits beside the real one, so the move stays on one volume.
                var tempPath = FilePath + ".tmp";
                File.WriteAllBytes(tempPath, protectedBytes);
                // The file is replaced in one step, so readers see either the old blob or the new
                // one, never a partial write.
                File.Move(tempPath, FilePath, overwrite: true);
            }
            finally
            {
                // Only the plaintext is wiped; the protected bytes are already encrypted.
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        Logger.Instance.Log($"{Tag} tokens saved (access valid until {tokens.AccessExpiresAt:u})");
    }

    /// <summary>Removes the stored tokens and any leftover temp file (called by Unlink). Swallows its own I/O faults, which are logged.</summary>
    public void Delete()
    {
        lock (_gate)
        {
            // The .tmp file is included because a crash between write and move leaves it behind.
            foreach (var path in new[] { FilePath, FilePath + ".tmp" })
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.LogError($"{Tag} could not delete {Path.GetFileName(path)} ({e.GetType().Name})");
                }
            }
        }
        Logger.Instance.Log("[EpicTokenStore] tokens deleted");
    }
}

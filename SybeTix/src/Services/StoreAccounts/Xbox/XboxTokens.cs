using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Xbox
{
	/// <summary>
	/// The one piece of Xbox account state that survives a restart: the Microsoft
	/// refresh token and the XSTS bundle minted from it.
	/// </summary>
	/// <remarks>
	/// DPAPI current-user scope. The XSTS token is stored with its own expiry
	/// (<see cref="XstsNotAfter"/>), and aging it out is the caller's job.
	/// </remarks>
	internal sealed class XboxTokens
	{
		public string RefreshToken { get; set; } = string.Empty;
		public string XstsToken { get; set; } = string.Empty;
		public string Uhs { get; set; } = string.Empty;
		public string Xuid { get; set; } = string.Empty;
		public string Gamertag { get; set; } = string.Empty;
		public DateTimeOffset XstsNotAfter { get; set; }
	}

	/// <summary>
	/// Reads and writes the encrypted Xbox token file in the user-data root.
	/// </summary>
	internal static class XboxTokenStore
	{
		/// <summary>Binds the encrypted blob to this app.</summary>
		private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ObdaVel.StoreAccounts.Xbox.Tokens.v1");

		private static readonly object Gate = new();
		private const string Tag = "[XboxTokenStore]";

		private static string TokenDirectory => Path.Combine(AppPaths.UserDataRoot, "accounts");

		private static string FilePath => Path.Combine(TokenDirectory, "xbox.tokens");

		public static bool Exists => File.Exists(FilePath);

		/// <summary>Null when absent or unreadable.</summary>
		public static XboxTokens? Load()
		{
			lock (Gate)
			{
				if (!File.Exists(FilePath))
					return null;

				try
				{
					byte[] encrypted = File.ReadAllBytes(FilePath);
					// Only the same Windows user, with the same entropy, can decrypt.
					byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
					try
					{
						return JsonSerializer.Deserialize<XboxTokens>(plain);
					}
					finally
					{
						// The plaintext holds the refresh token, so it is zeroed even when
						// deserializing throws.
						CryptographicOperations.ZeroMemory(plain);
					}
				}
				catch (Exception ex)
				{
					// Only the exception type is logged, keeping token text out of the log.
					Logger.Instance.LogError($"{Tag} stored tokens unreadable ({ex.GetType().Name}); treating the account as not linked");
					return null;
				}
			}
		}

		public static void Save(XboxTokens tokens)
		{
			ArgumentNullException.ThrowIfNull(tokens);
			lock (Gate)
			{
				Directory.CreateDirectory(TokenDirectory);
				byte[] plainBytes = JsonSerializer.SerializeToUtf8Bytes(tokens);
				try
				{
					byte[] encrypted = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
					string tempPath = FilePath + ".tmp";
					// Written to a temp file then moved over, so a crash mid-write leaves the old
					// file whole.
					File.WriteAllBytes(tempPath, encrypted);
					File.Move(tempPath, FilePath, overwrite: true);
				}
				finally
				{
					CryptographicOperations.ZeroMemory(plainBytes);
				}
			}
			Logger.Instance.Log($"{Tag} tokens saved (xsts valid until {tokens.XstsNotAfter:u})");
		}

		public static void Delete()
		{
			lock (Gate)
			{
				// The temp file is removed too, in case a save stopped before its move.
				foreach (string path in new[] { FilePath, FilePath + ".tmp" })
				{
					try
					{
						if (File.Exists(path))
							File.Delete(path);
					}
					catch (Exception ex)
					{
						Logger.Instance.LogError($"{Tag} could not delete {Path.GetFileName(path)}: {ex.Message}");
					}
				}
			}
			Logger.Instance.Log("[XboxTokenStore] tokens deleted");
		}
	}
}

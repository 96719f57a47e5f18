/*
 * Picks the likely main executable under an install folder by scoring every .exe beneath it and
 * returning the highest scorer. ScoreExe adds or subtracts points for noise tokens, a match with
 * the folder name, depth, common binary folders and file size. TryAddFileMetadataScore then
 * adjusts the score by PE version info. The positive bonuses total at most 226 (120 + 40 + 25 + 25
 * + 16), so any exe whose path or name contains a noise token always ends below zero. A negative
 * best score yields null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObdaVel.Util
{
    public static class ExeFinder
    {
        /// <summary>
        /// Matched as case-insensitive substrings, so short tokens also hit inside longer words:
        /// "report" catches "crashreport", and "install" catches "uninstall".
        /// </summary>
        private static readonly string[] BadTokens =
    {
        "unins", "uninstall", "setup", "installer", "install",
        "vcredist", "redist", "directx", "easyanticheat", "eac_launcher", "anticheat",
        "crash", "crashreport", "report", "bugreport",
        "launcher", "updater", "patch", "helper",
        "trial", "demo", "benchmark"
    };

        /// <summary>
        /// Wrapped in backslashes so they match whole folder names in a Windows path.
        /// </summary>
        private static readonly string[] GoodPathTokens =
        {
        @"\binaries\", @"\win64\", @"\win32\", @"\bin\"
    };

        public static string? FindMainExe(string installDir)
        {
            if (!Directory.Exists(installDir))
                return null;

            // Normalized the same way as exe names, so a folder "My Game" and "my_game.exe" both
            // become "mygame" and match.
            string rootFolderNameNorm = NormalizeName(new DirectoryInfo(installDir).Name.Trim());

            IEnumerable<string> exes;
            try
            {
                // Enumeration is materialized here, so an access error partway through surfaces
                // in this try.
                exes = Directory.EnumerateFiles(installDir, "*.exe", SearchOption.AllDirectories).ToList();
            }
            catch
            {
                return null;
            }

            string? best = null;
            // Starts at int.MinValue so the first exe always becomes best. Ties keep the earlier
            // exe, because only a strictly higher score replaces it.
            int bestScore = int.MinValue;

            foreach (var exe in exes)
            {
                int score = ScoreExe(installDir, exe, rootFolderNameNorm);

                if (score > bestScore)
                {
                    bestScore = score;
                    best = exe;
                }
            }

            // ignore suspiciously low confidence
            if (bestScore < 0)
                return null;

            return best;
        }

        private static int ScoreExe(string installDir, string exePath, string rootFolderNameNorm)
        {
            int score = 0;

            string exeName = Path.GetFileNameWithoutExtension(exePath);
            string exeNameNorm = NormalizeName(exeName);
            string fullLower = exePath.ToLowerInvariant();
            string fileNameLower = Path.GetFileName(exePath).ToLowerInvariant();
            // The path below the install folder; for example, C:\Games\Foo\bin\Foo.exe under
            // C:\Games\Foo gives bin\Foo.exe.
            string relative = exePath.Substring(installDir.Length).TrimStart(Path.DirectorySeparatorChar);

            // Penalize obvious support/noise executables
            if (ContainsAny(relative, BadTokens) || ContainsAny(fileNameLower, BadTokens))
                score -= 1000;

            // Prefer exes matching the root game/install folder name
            if (!string.IsNullOrWhiteSpace(rootFolderNameNorm) && exeNameNorm == rootFolderNameNorm)
                score += 120;

            // Prefer shallower depth
            int depth = relative.Count(c => c == Path.DirectorySeparatorChar);
            // Depth counts separators in the relative path: a root exe gets 40, one level down
            // gets 32, and five or more levels get 0.
            score += Math.Max(0, 40 - (depth * 8));

            // Prefer common executable/game dirs
            foreach (var token in GoodPathTokens)
            {
                // Only the first matching token counts, so this bonus is at most 25. fullLower is
                // the whole path, so a matching folder above the install dir also earns it.
                if (fullLower.Contains(token))
                {
                    score += 25;
                    break;
                }
            }

            // Size heuristic
            try
            {
                var fi = new FileInfo(exePath);

                // For example, a 12 MB file gets +15 and a 1 MB file gets -5. If the size cannot
                // be read, the catch leaves the score unchanged.
                if (fi.Length >= 50_000_000)
                    score += 25;
                else if (fi.Length >= 10_000_000)
                    score += 15;
                else if (fi.Length >= 2_000_000)
                    score += 5;
                else
                    score -= 5;
            }
            catch
            {
            }

            // PE version info helps a lot
            TryAddFileMetadataScore(exePath, ref score);

            return score;
        }

        private static void TryAddFileMetadataScore(string exePath, ref int score)
        {
            try
            {
                // A failure here leaves the score as it was, through the empty catch.
                var info = FileVersionInfo.GetVersionInfo(exePath);

                string product = (info.ProductName ?? "").ToLowerInvariant();
                string desc = (info.FileDescription ?? "").ToLowerInvariant();

                // Reward having metadata at all
                if (!string.IsNullOrWhiteSpace(info.ProductName))
                    score += 8;

                // With both fields present the exe gains 16, before any metadata noise penalty.
                if (!string.IsNullOrWhiteSpace(info.FileDescription))
                    score += 8;

                // Penalize support/updater/launcher metadata
                if (ContainsAny(product, BadTokens) || ContainsAny(desc, BadTokens))
                    score -= 80;
            }
            catch
            {
            }
        }

        private static bool ContainsAny(string text, IEnumerable<string> tokens)
        {
            foreach (var token in tokens)
            {
                // The comparison ignores case, so inputs match whether or not the caller
                // lowercased them.
                if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string NormalizeName(string s)
        {
            s = s.Trim().ToLowerInvariant();
            // For example, "Half-Life 2" becomes "halflife2".
            s = Regex.Replace(s, @"[^a-z0-9]+", ""); // remove spaces, -, _, etc
            return s;
        }
    }
}

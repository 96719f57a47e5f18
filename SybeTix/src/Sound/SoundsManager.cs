using System.Collections.Generic;
using System.IO;
using System.Media;
using SybeTix.Util;

namespace SybeTix.Sound;

/// <summary>
/// UI cues ("select", "error", "click", "back"), played from Sounds/&lt;cue&gt;.wav beside the exe.
/// Each file is loaded once; a missing or broken file plays nothing and is logged once.
/// </summary>
public static class SoundsManager
{
    private static readonly Dictionary<string, SoundPlayer> _players = new();
    private static readonly object _lock = new();

    public static void Play(string cue)
    {
        if (string.IsNullOrEmpty(cue)) return;
        SoundPlayer player;
        lock (_lock)
        {
            if (!_players.TryGetValue(cue, out player))
            {
                string path = Path.Combine(AppContext.BaseDirectory, "Sounds", cue + ".wav");
                try
                {
                    if (File.Exists(path))
                    {
                        player = new SoundPlayer(path);
                        player.Load();
                    }
                    else Logger.Instance.LogError($"[SoundsManager] missing sound '{path}'");
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"[SoundsManager] cannot load '{path}': {ex.Message}");
                    player = null;
                }
                _players[cue] = player;
            }
        }
        try { player?.Play(); }
        catch (Exception ex) { Logger.Instance.LogError($"[SoundsManager] Play '{cue}': {ex.Message}"); }
    }
}

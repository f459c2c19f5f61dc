using System;
using System.IO;
using UnityEngine;

namespace ValheimSeasons
{
    /// <summary>
    /// Recarrega a config quando o arquivo .cfg é salvo (à mão ou por um config manager
    /// no jogo): confere a data do arquivo a cada 3 s e recarrega um segundo depois da mudança.
    /// </summary>
    internal static class ConfigWatcher
    {
        static DateTime _lastWrite;
        /// <summary>
        /// _changedAt is -1 while no change is pending.
        /// </summary>
        static float _timer, _changedAt = -1f;

        internal static void Init()
        {
            // Taken as the baseline so only later saves trigger a reload.
            try { _lastWrite = File.GetLastWriteTimeUtc(Plugin.Cfg.ConfigFilePath); }
            catch { }
        }

        internal static void Tick(float dt)
        {
            if (Plugin.Cfg == null) return;
            _timer += dt;
            // Reload runs once the change is over 1 s old, giving the writer time to finish; it is
            // checked every tick, not only every 3 s.
            if (_changedAt >= 0f && Time.realtimeSinceStartup - _changedAt > 1f)
            {
                _changedAt = -1f;
                Reload();                // um segundo depois da mudança, com o arquivo já gravado
                return;
            }
            if (_timer < 3f) return;           // confere o arquivo a cada 3 s
            _timer = 0f;
            try
            {
                string path = Plugin.Cfg.ConfigFilePath;
                DateTime w = File.GetLastWriteTimeUtc(path);
                // Any difference counts, so a write time moving backwards also reloads.
                if (w == _lastWrite) return;
                _lastWrite = w;
                _changedAt = Time.realtimeSinceStartup;
            }
            catch { }
        }

        private static void Reload()
        {
            try
            {
                Plugin.Cfg.Reload();
                // Re-read after Reload because the reload itself may rewrite the file.
                _lastWrite = File.GetLastWriteTimeUtc(Plugin.Cfg.ConfigFilePath);
                // Forces the next Validate to check the new values even if it sees the same
                // signature.
                ConfigValidator.Reset();
                Plugin.Log.LogInfo("Config recarregada (arquivo salvo). No servidor, as regras novas vão pros jogadores em alguns segundos.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Não consegui recarregar a config: " + e.Message); }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SoDCitizenSearch
{
    // The config screen's sliders write this file, but BepInEx only reads it
    // at startup, so nothing changes until the game is restarted. Check the
    // file's date a second at a time, while the game is running, and re-read
    // the rows when it moves.
    internal static class ConfigWatch
    {
        private static ConfigFile file;
        private static ManualLogSource log;
        private static DateTime seen;
        private static DateTime pending;
        private static float next;
        private static readonly List<string> changed = new List<string>();

        // Set while we read the file ourselves, so BepInEx does not fire a
        // setting change for every row (which would write the file back).
        private static bool reading;

        internal static void Start(BasePlugin plugin)
        {
            if (file != null) return;
            try
            {
                file = plugin.Config;
                log = plugin.Log;
                seen = Stamp();
                file.SettingChanged += (_, e) => { if (reading) changed.Add(e.ChangedSetting.Definition.Section + "/" + e.ChangedSetting.Definition.Key); };
                // The pump calls Tick every frame. Tick itself only checks once a second.
                plugin.AddComponent<ConfigWatchPump>();
            }
            catch (Exception ex) { plugin.Log.LogWarning($"[CONFIG] live settings off: {ex.Message}"); }
        }

        private static DateTime Stamp()
        {
            try
            {
                if (file == null) return default;
                DateTime t = File.GetLastWriteTimeUtc(file.ConfigFilePath);
                // A missing file reports a placeholder year far before 1700, so any older date
                // counts as no date.
                return t.Year >= 1700 ? t : default;
            }
            catch { return default; }
        }

        internal static void Tick()
        {
            if (file == null) return;
            // The first check lands between 1 and just under 2 seconds after the first frame,
            // shifted by the path's hash: a hash ending in 128 gives 1.5 seconds. Zero means not
            // yet scheduled.
            if (next == 0f) next = Time.unscaledTime + 1f + (file.ConfigFilePath.GetHashCode() & 255) / 256f;
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;

            DateTime stamp = Stamp();
            // A new date must be seen unchanged on two checks in a row before the file is read, so
            // it is read only once it has stopped moving.
            if (stamp == default || stamp == seen) { pending = default; return; }
            if (stamp != pending) { pending = stamp; return; }

            pending = default;
            bool save = file.SaveOnConfigSet;
            reading = true;
            changed.Clear();
            try
            {
                // Saving stays off during the reload so it does not write the file, move its date
                // and set off another read.
                file.SaveOnConfigSet = false;
                file.Reload();
                seen = stamp; // only once we have read it, so a locked file is retried
            }
            catch (Exception ex) { log?.LogWarning($"[CONFIG] could not read the settings: {ex.Message}"); }
            finally
            {
                reading = false;
                file.SaveOnConfigSet = save;
            }
            if (changed.Count > 0) log?.LogInfo($"[CONFIG] settings changed while playing: {string.Join(", ", changed)}");
        }
    }

    public sealed class ConfigWatchPump : MonoBehaviour
    {
        public ConfigWatchPump(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// Errors are swallowed so a failed check never breaks the frame.
        /// </summary>
        private void Update() { try { ConfigWatch.Tick(); } catch { } }
    }
}

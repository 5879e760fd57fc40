using System;
using HarmonyLib;
using UnityEngine;

namespace SoDCitizenSearch
{
    // With Rework installed nothing is patched, so the panel and filter run
    // here on a timer for every DatabaseApp instead.
    public class Poller : MonoBehaviour
    {
        private float next;
        public Poller(IntPtr ptr) : base(ptr) { }
        private void Update()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            try
            {
                // Nothing runs before a game has started, since the city and apps may not exist
                // yet.
                if (SessionData.Instance == null || !SessionData.Instance.startedGame) return;
                // If Rework's types cannot be found the poller disables itself for the rest of the
                // session.
                if (!Rework.Find()) { enabled = false; return; }
                foreach (var db in UnityEngine.Object.FindObjectsOfType<DatabaseApp>())
                {
                    Panel.Attach(db);
                    Rework.Filter(db);
                }
            }
            catch (Exception e)
            {
                // Only the message is logged to keep the repeating warning short.
                Plugin.L.LogWarning($"[SEARCH] poll failed: {e.Message}");
                next = Time.unscaledTime + 10f; // back off a known failure
            }
        }
    }
}

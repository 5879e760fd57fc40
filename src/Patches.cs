using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SoDCitizenSearch;

// Left-click routing for OUR search buttons: each registered component
// pointer maps to the action it runs.
[HarmonyPatch(typeof(ComputerOSUIComponent), nameof(ComputerOSUIComponent.OnLeftClick))]
internal static class ClickPatch
{
    internal static readonly Dictionary<nint, Action> Actions = new();

    // Entry point for Rework, which forwards the click here.
    internal static void FromRework(ComputerOSUIComponent __0) => Postfix(__0);

    private static void Postfix(ComputerOSUIComponent __instance)
    {
        // A failing action is logged here and never reaches the game's own click handling.
        try
        {
            // Components with no registered action are ignored.
            if (Actions.TryGetValue(__instance.Pointer, out var action))
                action();
        }
        catch (Exception e) { Plugin.L.LogWarning($"[SEARCH] button failed: {e}"); }
    }
}

[HarmonyPatch(typeof(DatabaseApp), nameof(DatabaseApp.Update))]
internal static class AttachPatch
{
    private static float next;

    internal static void FromRework(DatabaseApp __0) => Postfix(__0);

    private static void Postfix(DatabaseApp __instance)
    {
        // Unscaled time keeps the quarter-second throttle running while the game is paused or
        // slowed. The field is static, so all database apps share one window.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.25f;
        try
        {
            Panel.Attach(__instance);
            Prints.Check(__instance);
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[SEARCH] panel failed: {e}");
            // After a failure, wait ten seconds rather than retrying and logging four times a
            // second.
            next = Time.unscaledTime + 10f;
        }
    }
}

// Tying the FILE and the PRINTS together: selecting a citizen in the database
// gives them a print letter if they have none yet, and merges the name and
// fingerprint keys of their evidence entry. We only SET the letter when it's
// unset (negative = not rolled yet), so if anything else assigned one we keep it.
internal static class Prints
{
    private static IntPtr last;

    internal static void Check(DatabaseApp app)
    {
        if (!Plugin.LinkPrints.Value) return;
        Human? h = null;
        // A failed read counts as no selection.
        try { h = app.selectedHuman; } catch { }
        if (h == null || h.Pointer == last) return;
        // Set before the work below, so a citizen whose linking throws is not retried until
        // someone else is selected, and reselecting the same citizen does nothing.
        last = h.Pointer;
        try
        {
            var gc = GameplayController.Instance;
            // Takes the shared counter, then advances it, so letters stay distinct: with the
            // counter at 3, this citizen gets 3 and the next unlettered one gets 4.
            if (h.fingerprintLoop < 0 && gc != null)
            {
                h.fingerprintLoop = gc.printsLetterLoop;
                gc.printsLetterLoop++;
            }
            var e = h.evidenceEntry;
            if (e == null) return;
            // One record, two ways in - qualities point both file and prints
            // at whichever key they have found the record under.
            e.MergeDataKeys(Evidence.DataKey.name, Evidence.DataKey.fingerprints);
            Plugin.L.LogInfo($"[SEARCH] record opened: {h.GetCitizenName()}'s prints (letter {h.fingerprintLoop}) tied to their file");
        }
        catch (Exception e) { Plugin.L.LogWarning($"[SEARCH] prints: {e.Message}"); }
    }
}

// Periodically finds every open database app once a game has started and
// attaches the panel, filter and print link to it.
public class Poller : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this pointer constructor for an injected MonoBehaviour.
    /// </summary>
    public Poller(IntPtr ptr) : base(ptr) { }

    private float next;

    private void Update()
    {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.5f;
        try
        {
            var data = SessionData.Instance;
            if (data == null || !data.startedGame) return;
            // Rework not found: stop polling for good.
            if (!Rework.Find()) { enabled = false; return; }
            var player = Player.Instance;
            if (player == null || player.computerInteractable == null) return;
            foreach (var app in FindObjectsOfType<DatabaseApp>())
            {
                Panel.Attach(app);
                Rework.Filter(app);
                Prints.Check(app);
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[SEARCH] poll failed: {e.Message}");
            next = Time.unscaledTime + 10f;
        }
    }
}

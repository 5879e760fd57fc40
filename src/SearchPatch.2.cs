/*
 * Narrows the Citizen Database results to citizens matching every chosen trait, and runs the
 * actions registered for clicked buttons. The UpdateSearch postfix attaches the panel and then
 * either rebuilds or prunes the list. The NextPage postfix prunes again after paging, and a
 * throttled Update postfix keeps the panel attached. Rework reaches the click and attach postfixes
 * through their FromRework methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace SoDCitizenSearch
{
    // Filters DatabaseApp's citizen list when it is built and after browsing
    // pages.
    [HarmonyPatch]
    internal static class SearchPatch
    {
        [HarmonyPostfix, HarmonyPatch(typeof(DatabaseApp), nameof(DatabaseApp.UpdateSearch))]
        private static void AfterSearch(DatabaseApp __instance)
        {
            // Panel and filter sit in separate try blocks, so a failure while attaching the panel
            // still lets the list be filtered.
            try { Panel.Attach(__instance); }
            catch (Exception e) { Plugin.L.LogWarning($"[SEARCH] panel failed: {e}"); }
            try { Vanilla(__instance); }
            catch (Exception e) { Plugin.L.LogWarning($"[SEARCH] filter failed: {e}"); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ComputerOSMultiSelect), nameof(ComputerOSMultiSelect.NextPage))]
        private static void AfterPage(ComputerOSMultiSelect __instance)
        {
            // There is nothing to do when no traits are chosen, and lists for which Rework.Owns is
            // true are left alone.
            if (!Traits.Any || Rework.Owns(__instance)) return;
            try
            {
                // SpawnList is called only when Remove dropped something, so an unchanged list
                // isn't respawned.
                if (__instance.GetComponentInParent<DatabaseApp>() != null && Remove(__instance))
                    __instance.SpawnList();
            }
            catch (Exception e) { Plugin.L.LogWarning($"[SEARCH] page filter failed: {e}"); }
        }

        internal static void Vanilla(DatabaseApp db)
        {
            var list = db.list;
            if (list == null || !Traits.Any) return;
            // With no real name search (fewer than 2 characters) over everyone, the list is
            // rebuilt from the whole citizen directory; otherwise the existing results are pruned.
            // For example, "a" with pool Everyone rebuilds, while "ab" prunes.
            if ((db.searchString?.Length ?? 0) < 2 && db.citizenPool == DatabaseApp.CitizenPool.Everyone)
            {
                // trait search alone: everyone matching, ordered like a name search
                var match = new List<Citizen>();
                foreach (var c in CityData.Instance.citizenDirectory)
                    if (c != null && Traits.Match(c)) match.Add(c);
                var opts = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
                foreach (var c in match.OrderBy(c => c.surName).ThenBy(c => c.firstName))
                    opts.Add(new ComputerOSMultiSelect.OSMultiOption(c.surName + ", " + c.firstName, c));
                list.allOptions = opts;
                // The page goes back to 0 because the rebuilt list can be shorter than the old
                // page index reaches.
                list.page = 0;
                list.SpawnList();
                Plugin.L.LogInfo($"[SEARCH] traits {Traits.Describe()}: {opts.Count} citizens");
            }
            else if (Remove(list)) { list.page = 0; list.SpawnList(); }
        }

        private static bool Remove(ComputerOSMultiSelect list)
        {
            var opts = list.allOptions;
            if (opts == null) return false;
            int before = opts.Count;
            // Walks backwards so RemoveAt doesn't shift entries still to be visited. Entries with
            // no human are dropped as well as non-matching ones.
            for (int i = opts.Count - 1; i >= 0; i--)
                if (opts[i]?.human == null || !Traits.Match(opts[i].human)) opts.RemoveAt(i);
            if (opts.Count != before)
                Plugin.L.LogInfo($"[SEARCH] traits {Traits.Describe()}: {opts.Count} of {before}");
            return opts.Count != before;
        }
    }

    // Runs the action registered for a clicked button.
    [HarmonyPatch(typeof(ComputerOSUIComponent), nameof(ComputerOSUIComponent.OnLeftClick))]
    internal static class ClickPatch
    {
        // called from Rework's ClickPatch instead of relying on method patching
        internal static void FromRework(ComputerOSUIComponent __0) => Postfix(__0);

        private static void Postfix(ComputerOSUIComponent __instance)
        {
            try
            {
                // Actions are keyed by the component's native pointer, and a component with no
                // registered action is ignored.
                if (Actions.TryGetValue(__instance.Pointer, out var a)) a();
            }
            catch (Exception e) { Plugin.L.LogWarning($"[SEARCH] button failed: {e}"); }
        }
        internal static readonly Dictionary<nint, Action> Actions = new Dictionary<nint, Action>();
    }

    // Attaches the panel from DatabaseApp.Update, at most every 0.25s.
    [HarmonyPatch(typeof(DatabaseApp), nameof(DatabaseApp.Update))]
    internal static class AttachPatch
    {
        /// <summary>
        /// Static, so the 0.25s throttle is shared by every DatabaseApp rather than kept per
        /// instance.
        /// </summary>
        private static float next;
        // called from Rework's AttachPatch
        internal static void FromRework(DatabaseApp __0) => Postfix(__0);

        private static void Postfix(DatabaseApp __instance)
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;
            try { Panel.Attach(__instance); }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"[SEARCH] panel failed: {e}");
                next = Time.unscaledTime + 10f; // back off a known failure
            }
        }
    }
}
